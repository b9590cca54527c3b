/*
 * Places the camera in LateUpdate by blending three framings: an orbit around the target for the
 * menu, a chase view behind it while running, and a raised side view at game over. Two blend
 * factors move at fixed rates toward state-driven targets and are smoothed with smoothstep. Shake
 * comes from trauma added by AddTrauma, and the FOV from orientation, speed and kicks added by
 * KickFov. Unscaled time keeps all of this moving while the game is paused.
 */
using UnityEngine;

[RequireComponent(typeof(Camera))]
public class CameraFollow : MonoBehaviour
{
    public Transform target;
    public Vector3 offset = new Vector3(0f, 4.2f, -7.5f);
    public float lookAhead = 8f;
    public float smooth = 6f;

    [Header("Скорость")]
    [Tooltip("Насколько градусов расширяется FOV на максимальной скорости")]
    public float fovBoost = 12f;

    [Header("Меню и переходы")]
    public float menuDistance = 4.4f;
    public float menuHeight = 1f;
    [Tooltip("Угол облёта: 0 — за спиной, 180 — спереди")]
    public float menuYaw = 155f;
    public float transitionTime = 0.9f;

    Camera cam;
    /// <summary>
    /// Perlin row offset: the X, Y and roll channels sample rows seed, seed + 1 and seed + 2.
    /// </summary>
    readonly float seed = 17.3f;
    /// <summary>
    /// Kept in 0..1, decays at 1.6 per second, and is squared before use.
    /// </summary>
    float trauma;
    float kickFov;
    float runBlend, overBlend;
    float smoothX;
    float smoothY;

    void Awake()
    {
        cam = GetComponent<Camera>();
    }

    public void AddTrauma(float amount)
    {
        trauma = Mathf.Clamp01(trauma + amount);
    }

    public void KickFov(float degrees)
    {
        kickFov += degrees;
    }

    void LateUpdate()
    {
        if (target == null) return;
        var dt = Time.unscaledDeltaTime;

        // 0 — меню (облёт), 1 — бег
        var gm = GameManager.I;
        var state = gm != null ? gm.State : default(GameState);
        var toMenu = state == GameState.Menu || state == GameState.Loading;
        var toOver = state == GameState.Dying || state == GameState.GameOver;

        // 0 is the menu framing and 1 is the run framing. The full change takes transitionTime
        // seconds.
        runBlend = Mathf.MoveTowards(runBlend, toMenu ? 0f : 1f, dt / transitionTime);
        overBlend = Mathf.MoveTowards(overBlend, toOver ? 1f : 0f, dt / 1.2f);

        // Smoothstep 3x² - 2x³. For example, 0.25 becomes about 0.156 and 0.5 stays 0.5.
        var ease = runBlend * runBlend * (3f - 2f * runBlend);
        var overEase = overBlend * overBlend * (3f - 2f * overBlend);

        // Портретная ориентация: камера отходит дальше за спину
        var portrait = cam.aspect < 1f;
        var heroX = target.position.x;
        // Yaw 0 puts the camera straight behind the target at -dist on z, and 155 degrees swings
        // it around to the front side.
        var yaw = Mathf.Lerp(menuYaw, 0f, ease) * Mathf.Deg2Rad;
        // In portrait the chase distance becomes 7.5 × 1.2 = 9 with the default offset.
        var behind = portrait ? -offset.z * 1.20f : -offset.z;
        var dist = Mathf.Lerp(menuDistance, behind, ease);
        var height = Mathf.Lerp(menuHeight, offset.y, ease);

        // Игра окончена: камера встаёт чуть вбок и выше, чтобы видеть и счёт, и героя
        var overYaw = 28f * Mathf.Deg2Rad;
        var overDist = 5.2f;
        var overHeight = 2.6f;
        yaw = Mathf.Lerp(yaw, overYaw, overEase);
        dist = Mathf.Lerp(dist, overDist, overEase);
        height = Mathf.Lerp(height, overHeight, overEase);

        // Следование за героем с лидом по бегу
        smoothX = Mathf.Lerp(smoothX, heroX * Mathf.Lerp(1f, 0.6f, ease), 1f - Mathf.Exp(-smooth * dt));
        // Only 35% of the hero's height above 0.6 raises the camera.
        smoothY = Mathf.Lerp(smoothY, (target.position.y - 0.6f) * 0.35f, 1f - Mathf.Exp(-smooth * dt));

        var position = new Vector3(smoothX, 0f, target.position.z)
            + new Vector3(Mathf.Sin(yaw) * dist, height + smoothY, -Mathf.Cos(yaw) * dist);
        if (toMenu)
            position.x += Mathf.Sin(Time.unscaledTime * 0.35f) * 0.5f; // лёгкий дрейф в меню

        var centerLook = new Vector3(target.position.x * 0.4f, 1f, target.position.z + lookAhead);
        // Looks at the hero in the menu and at game over, and at a point lookAhead units ahead
        // while running.
        var lookAt = Vector3.Lerp(
            new Vector3(target.position.x, target.position.y + 0.35f, target.position.z),
            centerLook, ease * (1f - overEase));

        // Тряска: пространственный Perlin, затухание квадратичное
        trauma = Mathf.Max(0f, trauma - dt * 1.6f);
        var shake = trauma * trauma;
        var tt = Time.unscaledTime * 22f;
        var shakeOffset = new Vector3(
            Mathf.PerlinNoise(seed, tt) - 0.5f,
            Mathf.PerlinNoise(seed + 1f, tt) - 0.5f,
            0f) * (0.9f * shake);
        // At full trauma the shake moves up to ±0.45 units per axis and rolls up to ±4 degrees.
        var shakeRoll = (Mathf.PerlinNoise(seed + 2f, tt) - 0.5f) * 8f * shake;

        var rot = Quaternion.LookRotation(lookAt - position, Vector3.up);
        // The shake offset is rotated into camera space, so it always moves the camera sideways
        // and up relative to its view.
        transform.SetPositionAndRotation(position + rot * shakeOffset, rot * Quaternion.Euler(0f, 0f, shakeRoll));

        // FOV: вертикальный baseline (телефон — 74°), расширение от скорости, кик хита
        var fovBase = portrait ? 74f : 60f;
        // In landscape at full speed with the default boost, the target is 60 + 12 = 72 degrees.
        // At game over up to 6 degrees is taken away.
        var fovSpd = state == GameState.Playing && gm != null ? gm.Speed01 * fovBoost : 0f;
        // Kicks decay exponentially, losing about 10% per frame at 60 fps.
        kickFov = Mathf.Lerp(kickFov, 0f, 1f - Mathf.Exp(-6f * dt));
        var fovTarget = fovBase + fovSpd + kickFov - overEase * 6f;
        cam.fieldOfView = Mathf.Lerp(cam.fieldOfView, fovTarget, 1f - Mathf.Exp(-5f * dt));
    }
}
