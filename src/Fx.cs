/*
 * Gameplay code calls the singleton's public methods to emit one-shot particle bursts at world
 * positions. Update then runs two continuous effects. It emits speed lines at a rate tied to
 * Speed01, carrying fractional particles over between frames. It also drives the hit Volume weight
 * from a decaying flash and a pulse while energy is low. Any effect whose component is unassigned
 * is skipped.
 */
using UnityEngine;
using UnityEngine.Rendering;

// Визуальные эффекты: искры и пыль — через Emit (мгновенные вспышки),
// линии скорости — на дочернем ParticleSystem камеры,
// флэш удара и пульс при низком заряде — через Volume.weight.
public class Fx : MonoBehaviour
{
    public static Fx I { get; private set; }

    [Tooltip("Мировые искры: токены, удар, вехи (аддитивный материал)")]
    public ParticleSystem sparks;
    [Tooltip("Пыль при приземлении (полупрозрачный материал)")]
    public ParticleSystem dust;
    [Tooltip("Линии скорости — дочерний объект камеры, локальная симуляция")]
    public ParticleSystem speedLines;
    [Tooltip("Глобальный Volume с эффектом удара: его вес анимируется")]
    public Volume hitVolume;

    static readonly Color TokenColor = new Color(0.35f, 0.9f, 1f);
    static readonly Color HitColor = new Color(1f, 0.25f, 0.2f);
    static readonly Color HitColor2 = new Color(1f, 0.75f, 0.2f);
    static readonly Color NearColor = new Color(1f, 0.9f, 0.35f);
    static readonly Color BrandColor = new Color(1f, 0.6f, 0.15f);
    static readonly Color CodeColor = new Color(0.35f, 1f, 0.55f);
    static readonly Color DustColor = new Color(0.75f, 0.8f, 0.95f, 0.5f);

    float hitFlash;
    /// <summary>
    /// Fractional particle count carried between frames, so low rates still emit over time.
    /// </summary>
    float lineAccumulator;

    void Awake()
    {
        I = this;
    }

    void OnDestroy()
    {
        if (I == this) I = null;
    }

    public void TokenPop(Vector3 p, int combo)
    {
        // Combo 3 gives 11 sparks, and the count is capped at 20 from combo 12 up.
        var count = 8 + Mathf.Min(combo, 12);
        Burst(sparks, p, count, TokenColor, Color.white, 2.5f, 5.5f, 0.10f, 0.20f, 0.30f, 0.50f);
    }

    public void Hit(Vector3 p, bool fatal)
    {
        Burst(sparks, p, fatal ? 46 : 18, HitColor, HitColor2, 3f, fatal ? 9f : 5f, 0.12f, 0.26f, 0.40f, 0.80f);
        // The flash is replaced, not added to, and decays at 2.2 per second, so a fatal flash
        // fades in about 0.45 s.
        hitFlash = fatal ? 1f : 0.45f;
    }

    public void NearMiss(Vector3 p)
    {
        Burst(sparks, p, 14, NearColor, Color.white, 2f, 4.5f, 0.08f, 0.16f, 0.30f, 0.45f);
    }

    public void Milestone(Vector3 p)
    {
        Burst(sparks, p + Vector3.up * 1.2f, 28, BrandColor, CodeColor, 3f, 7f, 0.12f, 0.24f, 0.50f, 0.90f);
    }

    public void Land(Vector3 p)
    {
        if (dust == null) return;
        var ep = new ParticleSystem.EmitParams
        {
            startColor = DustColor
        };
        for (var i = 0; i < 7; i++)
        {
            var a = Random.value * Mathf.PI * 2f;
            // Puffs start on a 0.35 ring shifted 0.3 back, and their velocities lean back by 1.5.
            ep.position = p + new Vector3(Mathf.Cos(a) * 0.35f, 0f, Mathf.Sin(a) * 0.35f - 0.3f);
            ep.velocity = new Vector3(
                Mathf.Cos(a) * Random.Range(1f, 2.2f),
                Random.Range(0.4f, 1f),
                Mathf.Sin(a) * Random.Range(0.5f, 1.5f) - 1.5f);
            ep.startSize = Random.Range(0.25f, 0.45f);
            ep.startLifetime = Random.Range(0.35f, 0.6f);
            dust.Emit(ep, 1);
        }
    }

    static void Burst(ParticleSystem ps, Vector3 p, int count, Color a, Color b,
        float minSpeed, float maxSpeed, float minSize, float maxSize, float minLife, float maxLife)
    {
        if (ps == null) return;
        var ep = new ParticleSystem.EmitParams();
        for (var i = 0; i < count; i++)
        {
            var dir = Random.onUnitSphere;
            // The vertical component is forced up into 0.2..1.0, so sparks never head downward.
            // The direction is not renormalized, so speeds vary a little.
            dir.y = Mathf.Abs(dir.y) * 0.8f + 0.2f;
            ep.position = p;
            ep.velocity = dir * Random.Range(minSpeed, maxSpeed);
            // Colors go at most 60% of the way from a to b.
            ep.startColor = Color.Lerp(a, b, Random.value * 0.6f);
            ep.startSize = Random.Range(minSize, maxSize);
            ep.startLifetime = Random.Range(minLife, maxLife);
            ps.Emit(ep, 1);
        }
    }

    void Update()
    {
        var gm = GameManager.I;
        var dt = Time.unscaledDeltaTime;

        // Линии скорости: только при заметной скорости бега
        if (speedLines != null && Time.timeScale > 0f)
        {
            var spd = gm != null && gm.State == GameState.Playing ? gm.Speed01 : 0f;
            // Zero below Speed01 0.12 and 75 per second at 1. For example, 0.56 gives 37.5 per
            // second.
            var emitRate = Mathf.Lerp(0f, 75f, Mathf.InverseLerp(0.12f, 1f, spd));
            lineAccumulator += emitRate * Time.deltaTime;
            if (lineAccumulator >= 1f)
            {
                var ep = new ParticleSystem.EmitParams();
                while (lineAccumulator >= 1f)
                {
                    lineAccumulator -= 1f;
                    var a = Random.value * Mathf.PI * 2f;
                    var r = Random.Range(3.2f, 6.5f);
                    // Spawns on an ellipse wider than it is tall, 18 to 26 units ahead on z, and
                    // the lines then fly back toward the viewer.
                    ep.position = new Vector3(Mathf.Cos(a) * r * 1.3f, Mathf.Sin(a) * r * 0.75f, Random.Range(18f, 26f));
                    ep.velocity = new Vector3(0f, 0f, -Mathf.Lerp(45f, 75f, spd));
                    ep.startColor = new Color(0.8f, 0.95f, 1f, Random.Range(0.18f, 0.4f));
                    ep.startSize = Random.Range(0.03f, 0.06f);
                    ep.startLifetime = 0.45f;
                    speedLines.Emit(ep, 1);
                }
            }
        }

        // Вес Volume: пик при ударе плюс пульс при низком заряде
        if (hitVolume != null)
        {
            hitFlash = Mathf.MoveTowards(hitFlash, 0f, dt * 2.2f);
            // The pulse swings between 0.08 and 0.36 at 6 rad/s, and the stronger of pulse and
            // flash wins.
            var low = gm != null && gm.LowEnergy
                ? 0.22f + 0.14f * Mathf.Sin(Time.unscaledTime * 6f)
                : 0f;
            var weight = Mathf.Max(hitFlash, low);
            // Writes the weight only when it has changed.
            if (!Mathf.Approximately(hitVolume.weight, weight))
                hitVolume.weight = weight;
        }
    }
}
