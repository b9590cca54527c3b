using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Сборка сцены при запуске — то, что заполняло меню «Вайбкот/1. Собрать сцену»: камера, кот, трасса,
/// эффекты и менеджеры со всеми ссылками. Материалы, шрифты и шейдеры — арт: их слоты остаются пустыми,
/// код с этим справляется.
/// </summary>
public static class SceneBuilder
{
    [RuntimeInitializeOnLoadMethod]
    static void Build()
    {
        // Кот собирается неактивным: PlayerController.Awake должен увидеть заполненные части.
        var cat = new GameObject("Vibecat");
        cat.SetActive(false);
        // Бокс от лап до макушки: стену CONFLICT (0.8) задевает, пока кот не прыгнул (кот парит на 0.6),
        // BUG (2.8) не перепрыгнуть, токены на 0.9 берутся бегом, верх дуги (1.95) — только в прыжке.
        var box = cat.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 0.1f, 0f);
        box.size = new Vector3(1f, 0.9f, 1.2f);
        var player = cat.AddComponent<PlayerController>();
        var renderers = new List<Renderer>();
        var visual = new GameObject("Visual").transform;
        visual.SetParent(cat.transform, false);
        Part(visual, "Body", new Vector3(0f, 0.1f, 0f));
        var head = Part(visual, "Head", new Vector3(0f, 0.4f, 0.5f));
        var tail0 = Part(visual, "Tail0", new Vector3(0f, 0.25f, -0.5f));
        var tail1 = Part(tail0, "Tail1", new Vector3(0f, 0.1f, -0.2f));
        var tail2 = Part(tail1, "Tail2", new Vector3(0f, 0.1f, -0.2f));
        // Передние лапы — первые две.
        var paws = new[]
        {
            Part(visual, "PawFL", new Vector3(-0.2f, -0.3f, 0.3f)), Part(visual, "PawFR", new Vector3(0.2f, -0.3f, 0.3f)),
            Part(visual, "PawBL", new Vector3(-0.2f, -0.3f, -0.3f)), Part(visual, "PawBR", new Vector3(0.2f, -0.3f, -0.3f)),
        };
        player.visual = visual;
        player.head = head;
        player.tailSegments = new[] { tail0, tail1, tail2 };
        player.paws = paws;
        player.renderers = renderers.ToArray();
        cat.SetActive(true);

        var camGo = new GameObject("Main Camera");
        camGo.tag = "MainCamera";
        var cameraRig = camGo.AddComponent<CameraFollow>();
        camGo.AddComponent<AudioListener>(); // без слушателя Unity не даёт услышать ни звука
        cameraRig.target = cat.transform;
        var speedLines = new GameObject("SpeedLines");
        speedLines.transform.SetParent(camGo.transform, false);

        var trackGo = new GameObject("Track");
        trackGo.SetActive(false);
        var track = trackGo.AddComponent<TrackSpawner>();
        track.player = cat.transform;
        track.sky = new GameObject("Sky").transform;
        trackGo.SetActive(true);

        var fx = new GameObject("Fx").AddComponent<Fx>();
        fx.sparks = new GameObject("Sparks").AddComponent<ParticleSystem>();
        fx.dust = new GameObject("Dust").AddComponent<ParticleSystem>();
        fx.speedLines = speedLines.AddComponent<ParticleSystem>();
        fx.hitVolume = new GameObject("HitVolume").AddComponent<Volume>();

        var game = new GameObject("Game");
        var gm = game.AddComponent<GameManager>();
        gm.player = player;
        gm.track = track;
        gm.cameraRig = cameraRig;
        gm.fx = fx;
        game.AddComponent<UIManager>();
        game.AddComponent<AudioFx>();

        // Пустая заготовка части кота с MeshRenderer (мигает при неуязвимости).
        Transform Part(Transform parent, string name, Vector3 localPosition)
        {
            var go = new GameObject(name);
            renderers.Add(go.AddComponent<MeshRenderer>());
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            return go.transform;
        }
    }
}
