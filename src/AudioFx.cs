/*
 * Builds every sound effect and two looping music layers in code at startup, writing mono 22050 Hz
 * samples into AudioClips, and plays them through one live instance. Awake makes four AudioSources
 * before building clips, because BuildMusic assigns clips to the two music sources and starts
 * them. Effects go into a name-keyed dictionary that the static Play and PlayCoin read, and they
 * do nothing when no instance exists. Update fades the two music layers toward volumes chosen from
 * the GameManager state and speed. The noise generator and the filter memories lp, hp and prev are
 * shared instance state, reset at the start of each clip or drum hit.
 */
using System.Collections.Generic;
using UnityEngine;

public class AudioFx : MonoBehaviour
{
    /// <summary>
    /// Set by the latest Awake and cleared in OnDestroy only if it still points here, so a newer
    /// instance is never cleared by an older one.
    /// </summary>
    private static AudioFx instance;
    /// <summary>
    /// SetMuted writes only 0 or 1, so the 0.5 threshold separates the two cleanly.
    /// </summary>
    public static bool Muted => AudioListener.volume < 0.5f;

    const int Rate = 22050;
    const float Tau = Mathf.PI * 2f;
    /// <summary>
    /// Semitone offsets added to the coin pitch by combo, for example combo 1 gives 0 and any combo
    /// of 13 or more gives 28 semitones, about 5.04 times the base pitch.
    /// </summary>
    static readonly int[] Penta = { 0, 2, 4, 7, 9, 12, 14, 16, 19, 21, 24, 26, 28 };
    /// <summary>
    /// MIDI note numbers fed to Arp through Midi, where 69 maps to 440 Hz.
    /// </summary>
    static readonly int[] PerfectNotes = { 76, 83, 88, 95 };
    static readonly int[] MilestoneNotes = { 72, 76, 79, 84, 88 };
    static readonly int[] StartNotes = { 69, 72, 76, 81 };
    static readonly int[] ReviveNotes = { 64, 69, 72, 76, 81 };

    /// <summary>
    /// Receives the time in seconds from the start of the clip and the sample index.
    /// </summary>
    delegate float SampleFn(float t, int i);

    readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
    AudioSource sfx, coinSrc, musicBase, musicDrive;
    /// <summary>
    /// Xorshift state, which must stay nonzero because a zero state would only ever produce zero.
    /// It is never reset, so the noise in each clip depends on the order clips are built.
    /// </summary>
    uint noiseState = 2654435769u;
    /// <summary>
    /// One-pole filter memories: lp for LowNoise, hp for BandNoise, and prev for the
    /// first-difference highpass in AddSnare and AddHat.
    /// </summary>
    float lp, hp, prev;

    void Awake()
    {
        instance = this;
        sfx = NewSource(false);
        coinSrc = NewSource(false);
        musicBase = NewSource(true);
        musicDrive = NewSource(true);
        BuildSfx();
        BuildMusic();
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    AudioSource NewSource(bool loop)
    {
        var a = gameObject.AddComponent<AudioSource>();
        a.playOnAwake = false;
        a.loop = loop;
        a.spatialBlend = 0f;
        // Looping music sources start silent and Update fades them in.
        a.volume = loop ? 0f : 1f;
        return a;
    }

    public static void Play(string name, float volume = 0.55f)
    {
        if (instance == null) return;
        if (instance.clips.TryGetValue(name, out var clip))
            instance.sfx.PlayOneShot(clip, volume);
    }

    public static void PlayCoin(int combo)
    {
        if (instance == null || !instance.clips.TryGetValue("coin", out var clip)) return;
        // Combo 5 gives i = 4, Penta 9 and pitch 2^(9/12), about 1.68. A combo of 0 or below
        // clamps to the base pitch.
        var i = Mathf.Clamp(combo - 1, 0, Penta.Length - 1);
        // Pitch is set on the dedicated coinSrc, so it does not change effects played on the
        // shared sfx source.
        instance.coinSrc.pitch = Mathf.Pow(2f, Penta[i] / 12f);
        instance.coinSrc.PlayOneShot(clip, 0.42f);
    }

    public static void SetMuted(bool muted)
    {
        AudioListener.volume = muted ? 0f : 1f;
    }

    void Update()
    {
        var gm = GameManager.I;
        var vBase = 0.30f;
        var vDrive = 0f;
        if (gm != null)
        {
            switch (gm.State)
            {
                case GameState.Playing:
                    vBase = 0.34f;
                    // Drive volume is 0 until Speed01 passes 0.08 and reaches its 0.30 cap at
                    // about 0.75. For example, Speed01 0.5 gives (0.42 × 1.5) × 0.30, about 0.19.
                    vDrive = Mathf.Clamp01((gm.Speed01 - 0.08f) * 1.5f) * 0.30f;
                    break;
                case GameState.Dying:
                case GameState.Revive:
                case GameState.GameOver:
                    // States not listed here keep the 0.30 base level and a silent drive layer.
                    vBase = 0.13f;
                    break;
            }
        }
        // Unscaled time keeps the fades moving while timeScale is 0.
        var dt = Time.unscaledDeltaTime;
        // The base layer changes 0.5 volume per second, so dropping from 0.34 to 0.13 takes about
        // 0.42 s.
        musicBase.volume = Mathf.MoveTowards(musicBase.volume, vBase, dt * 0.5f);
        musicDrive.volume = Mathf.MoveTowards(musicDrive.volume, vDrive, dt * 0.35f);
    }

    // ---------------- SFX ----------------

    void BuildSfx()
    {
        clips["coin"] = Clip("coin", 0.16f, (t, i) =>
        {
            // Two notes, switching at 45 ms. The envelope time lt restarts for the second note
            // while the oscillator phase keeps using t.
            var second = t >= 0.045f;
            var f = second ? 1975.5f : 1318.5f;
            var lt = second ? t - 0.045f : t;
            return (Mathf.Sin(Tau * f * t) + 0.25f * Mathf.Sin(2 * Tau * f * t))
                   * Mathf.Exp(-lt * 26f) * Attack(lt, 0.002f);
        });

        clips["jump"] = Clip("jump", 0.16f, (t, i) =>
        {
            // The pitch glides from 320 to 760 Hz, and the amplitude reaches exactly zero at 0.16
            // s through the (1 - t/0.16)^1.5 factor.
            var s = Mathf.Sin(Sweep(320f, 760f, 0.16f, t)) * Mathf.Pow(1 - t / 0.16f, 1.5f) * Attack(t, 0.004f);
            return s + Noise() * 0.06f * Mathf.Exp(-t * 60f);
        });

        clips["land"] = Clip("land", 0.12f, (t, i) =>
        {
            var s = Mathf.Sin(Sweep(150f, 55f, 0.12f, t)) * Mathf.Exp(-t * 32f);
            return s + LowNoise(0.25f) * 0.5f * Mathf.Exp(-t * 45f);
        });

        clips["swish"] = Clip("swish", 0.13f, (t, i) =>
        {
            return BandNoise(0.35f) * Mathf.Sin(Mathf.PI * t / 0.13f) * 0.8f;
        });

        clips["bump"] = Clip("bump", 0.10f, (t, i) =>
        {
            var s = Mathf.Sin(Sweep(120f, 70f, 0.1f, t)) * Mathf.Exp(-t * 35f);
            return s + LowNoise(0.2f) * 0.3f * Mathf.Exp(-t * 50f);
        });

        clips["hit"] = Clip("hit", 0.50f, (t, i) =>
        {
            // The sign of a sine gives a square wave that glides from 240 down to 45 Hz.
            var sqr = Mathf.Sign(Mathf.Sin(Sweep(240f, 45f, 0.5f, t))) * 0.45f * Mathf.Exp(-t * 5f);
            var crash = Noise() * 0.7f * Mathf.Exp(-t * 9f);
            // Rounding to steps of 0.1 happens before Normalize, which then rescales the stepped
            // signal.
            return Mathf.Round((sqr + crash) * 10f) / 10f; // bit-crush
        });

        clips["nearmiss"] = Clip("nearmiss", 0.32f, (t, i) =>
        {
            // The noise band rises from k 0.15 to 0.6 over the clip, under a half-sine swell.
            var band = BandNoise(Mathf.Lerp(0.15f, 0.6f, t / 0.32f)) * Mathf.Sin(Mathf.PI * t / 0.32f) * 0.6f;
            // The 2093 Hz ding starts 60 ms in and decays from that point.
            var ding = t > 0.06f ? Mathf.Sin(Tau * 2093f * t) * 0.3f * Mathf.Exp(-(t - 0.06f) * 12f) : 0f;
            return band + ding;
        });

        clips["perfect"] = Clip("perfect", 0.30f, (t, i) =>
        {
            return Arp(t, 0.075f, PerfectNotes, 18f);
        });

        clips["milestone"] = Clip("milestone", 0.6f, (t, i) =>
        {
            return Arp(t, 0.11f, MilestoneNotes, 9f);
        });

        clips["start"] = Clip("start", 0.36f, (t, i) =>
        {
            return Arp(t, 0.07f, StartNotes, 14f);
        });

        clips["revive"] = Clip("revive", 0.5f, (t, i) =>
        {
            return Arp(t, 0.09f, ReviveNotes, 10f);
        });

        clips["click"] = Clip("click", 0.05f, (t, i) =>
        {
            return Mathf.Sin(Tau * 1800f * t) * Mathf.Exp(-t * 110f);
        });

        clips["lowvibe"] = Clip("lowvibe", 0.2f, (t, i) =>
        {
            // Two tones, 660 Hz then 560 Hz from 0.1 s, and the envelope restarts for each.
            var f = t < 0.1f ? 660f : 560f;
            var lt = t < 0.1f ? t : t - 0.1f;
            return Mathf.Sin(Tau * f * t) * Mathf.Exp(-lt * 30f) * Attack(lt, 0.003f);
        });

        clips["depleted"] = Clip("depleted", 0.7f, (t, i) =>
        {
            var tri = Tri(Sweep(620f, 70f, 0.7f, t));
            // Sin(t × 60) is about 9.5 Hz, so the amplitude wobbles between 0.5 and 1.0 at that
            // rate.
            var wob = 0.75f + 0.25f * Mathf.Sin(t * 60f);
            return tri * wob * Mathf.Pow(1f - t / 0.7f, 1.2f);
        });
    }

    float Arp(float t, float step, int[] notes, float decay)
    {
        // Step index clamped to the last note, which then keeps ringing. Perfect at t = 0.2 gives
        // idx 2, note 88, and local time 0.05.
        var idx = Mathf.Min((int)(t / step), notes.Length - 1);
        var local = t - idx * step;
        var f = Midi(notes[idx]);
        // The phase uses the clip time t, but Attack restarts from zero each step, so every note
        // starts from silence.
        var s = Tri(Tau * f * t) * 0.8f + Mathf.Sin(2 * Tau * f * t) * 0.2f;
        return s * Mathf.Exp(-local * decay) * Attack(local, 0.003f);
    }

    AudioClip Clip(string name, float seconds, SampleFn fn)
    {
        // For example, 0.16 s gives ceil(3528) = 3528 samples.
        var n = Mathf.CeilToInt(Rate * seconds);
        var data = new float[n];
        // Filter memories are reset so each clip's filtering starts from rest, whatever clip was
        // built before.
        lp = 0f; hp = 0f; prev = 0f;
        for (var i = 0; i < n; i++)
            data[i] = fn(i / (float)Rate, i);
        // Every effect peaks at 0.9, so loudness is set only by the volume passed to PlayOneShot.
        Normalize(data, 0.9f);
        var clip = AudioClip.Create(name, n, 1, Rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    // ---------------- Музыка ----------------

    void BuildMusic()
    {
        const float beatLength = 0.6f;   // 100 BPM
        const int beatsPerChord = 4;
        // 0.6 × 4 × 4 × 22050 = 211680 samples, a 9.6 s loop of four 2.4 s chords.
        var total = Mathf.RoundToInt(beatLength * 4 * beatsPerChord * Rate); // 4 аккорда

        var b = new float[total];
        var d = new float[total];

        // Am - F - C - G
        var chords = new[] { new[] { 57, 60, 64 }, new[] { 53, 57, 60 }, new[] { 48, 52, 55 }, new[] { 55, 59, 62 } };
        // One bass MIDI root per chord, in the same order as chords.
        var bassRoot = new[] { 45, 41, 48, 43 };

        for (var ch = 0; ch < 4; ch++)
        {
            // Start time of the chord in seconds: 0, 2.4, 4.8 and 7.2.
            var start = ch * beatLength * beatsPerChord;
            var notes = chords[ch];

            // пэд: два слегка расстроенных голоса на каждую ноту
            foreach (var n in notes)
                AddPad(b, start, beatLength * beatsPerChord, Midi(n), 0.06f);

            // бас: доли 0, 1.5, 2 и 3.5
            foreach (var beat in new[] { 0f, 1.5f, 2f, 3.5f })
                AddBass(b, start + beat * beatLength, beatLength * 0.9f, Midi(bassRoot[ch]), 0.30f);

            // кик и сноу — только в базовом слое, чтобы драйв-слой оставался мелодией
            foreach (var beat in new[] { 0f, 1.5f, 2f })
                AddKick(b, start + beat * beatLength, 0.6f);
            // Snares fall on beats 1 and 3 of each chord.
            AddSnare(b, start + 1f * beatLength, 0.26f);
            AddSnare(b, start + 3f * beatLength, 0.26f);

            // хэт: восьмые
            for (var i = 0; i < 8; i++)
                AddHat(b, start + i * beatLength * 0.5f + (i % 2 == 1 ? beatLength * 0.08f : 0f), 0.07f);

            // драйв-слой: арпеджио 16-х
            for (var i = 0; i < 16; i++)
            {
                // i % 3 walks the triad, and (i / 3) % 2 moves the octave up one or two octaves
                // every three steps. For example, on the first chord i = 4 gives 60 + 24 = 84.
                var n = notes[i % 3] + 12 + (i / 3 % 2) * 12;
                AddPluck(d, start + i * beatLength * 0.25f, beatLength * 0.22f, Midi(n), 0.15f);
                if (i % 2 == 1)
                    AddHat(d, start + i * beatLength * 0.25f, 0.045f);
            }
        }

        // Each layer is normalized on its own to 0.85, and Update then sets their mix.
        Normalize(b, 0.85f);
        Normalize(d, 0.85f);

        musicBase.clip = MakeClip("music_base", b);
        musicDrive.clip = MakeClip("music_drive", d);
        // Both clips have the same sample count, so their loop points line up when started
        // together.
        musicBase.Play();
        musicDrive.Play();
    }

    static AudioClip MakeClip(string name, float[] data)
    {
        var clip = AudioClip.Create(name, data.Length, 1, Rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    static void AddPad(float[] buf, float start, float dur, float f, float vol)
    {
        // Every Add method wraps its write index modulo the buffer length, so tails that run past
        // the end, such as the last chord's pad, continue at the start of the loop.
        var s0 = (int)(start * Rate);
        var len = (int)(dur * Rate);
        var total = buf.Length;
        for (var i = 0; i < len; i++)
        {
            var t = i / (float)Rate;
            // A linear 0.35 s fade-in and a 0.4 s fade-out, computed against the note's own
            // duration.
            var env = Mathf.Min(1f, t / 0.35f) * Mathf.Min(1f, (dur - t) / 0.4f);
            // A second voice 0.4% sharp beats against the first.
            var s = Tri(Tau * f * t) + Tri(Tau * f * 1.004f * t);
            buf[(s0 + i) % total] += s * 0.5f * env * vol;
        }
    }

    static void AddBass(float[] buf, float start, float dur, float f, float vol)
    {
        var s0 = (int)(start * Rate);
        var len = (int)(dur * Rate);
        var total = buf.Length;
        for (var i = 0; i < len; i++)
        {
            var t = i / (float)Rate;
            // A 5 ms attack, exponential decay, and a 30 ms release before the note ends.
            var env = Mathf.Min(1f, t / 0.005f) * Mathf.Exp(-t * 2.8f) * Mathf.Min(1f, (dur - t) / 0.03f);
            var s = Mathf.Sin(Tau * f * t) + 0.3f * Tri(2 * Tau * f * t);
            buf[(s0 + i) % total] += s * env * vol;
        }
    }

    static void AddKick(float[] buf, float start, float vol)
    {
        var s0 = (int)(start * Rate);
        var n = (int)(0.35f * Rate);
        var total = buf.Length;
        var phase = 0f;
        for (var i = 0; i < n; i++)
        {
            var t = i / (float)Rate;
            // The frequency falls from 120 Hz toward 45 Hz. The phase is accumulated per sample
            // because the frequency changes over time.
            var f = 45f + 75f * Mathf.Exp(-t * 35f);
            phase += Tau * f / Rate;
            buf[(s0 + i) % total] += Mathf.Sin(phase) * Mathf.Exp(-t * 12f) * vol;
        }
    }

    void AddSnare(float[] buf, float start, float vol)
    {
        var s0 = (int)(start * Rate);
        var n = (int)(0.22f * Rate);
        var total = buf.Length;
        // prev is cleared so each hit's first-difference filter starts from rest.
        prev = 0f;
        for (var i = 0; i < n; i++)
        {
            var t = i / (float)Rate;
            var noise = Noise();
            // The difference of successive noise samples works as a simple highpass, leaving the
            // hiss.
            var hpN = noise - prev;
            prev = noise;
            var body = Mathf.Sin(Tau * 185f * t) * 0.35f * Mathf.Exp(-t * 35f);
            buf[(s0 + i) % total] += (hpN * 0.6f * Mathf.Exp(-t * 20f) + body) * vol;
        }
    }

    void AddHat(float[] buf, float start, float vol)
    {
        var s0 = (int)(start * Rate);
        var n = (int)(0.05f * Rate);
        var total = buf.Length;
        prev = 0f;
        for (var i = 0; i < n; i++)
        {
            var t = i / (float)Rate;
            var noise = Noise();
            var hpN = noise - prev;
            prev = noise;
            buf[(s0 + i) % total] += hpN * Mathf.Exp(-t * 75f) * vol;
        }
    }

    static void AddPluck(float[] buf, float start, float dur, float f, float vol)
    {
        var s0 = (int)(start * Rate);
        var len = (int)(dur * Rate);
        var total = buf.Length;
        for (var i = 0; i < len; i++)
        {
            var t = i / (float)Rate;
            var s = Mathf.Sin(Tau * f * t) + 0.25f * Mathf.Sin(3 * Tau * f * t);
            var env = Mathf.Exp(-t * 16f) * Mathf.Min(1f, t / 0.003f);
            buf[(s0 + i) % total] += s * env * vol;
        }
    }

    // ---------------- Процедурные примитивы ----------------

    float Noise()
    {
        noiseState ^= noiseState << 13;
        noiseState ^= noiseState >> 17;
        noiseState ^= noiseState << 5;
        // Maps the 32-bit state to the range [-1, 1).
        return (noiseState / 4294967296f) * 2f - 1f;
    }

    float LowNoise(float k)
    {
        // One-pole lowpass: a larger k follows the noise faster, giving a brighter sound.
        lp += (Noise() - lp) * k;
        return lp;
    }

    float BandNoise(float k)
    {
        var lpNow = LowNoise(k);
        // The slow follower tracks only the lowest part of the lowpassed noise.
        hp += (lpNow - hp) * 0.08f; // тихий highpass — остаётся только полоса вокруг k
        // Subtracting the slow follower from the lowpassed noise leaves a band, doubled to make up
        // level.
        return (lpNow - hp) * 2f;
    }

    // ---------------- Утилиты ----------------

    static float Midi(int m) => 440f * Mathf.Pow(2f, (m - 69) / 12f);

    /// <summary>
    /// Linear ramp from 0 at t = 0 to 1 at t = a seconds.
    /// </summary>
    static float Attack(float t, float a) => Mathf.Min(1f, t / a);

    /// <summary>
    /// Triangle wave with period 2π in phase, the same as sin, and range -1 to 1.
    /// </summary>
    static float Tri(float ph) => Mathf.PingPong(ph / Mathf.PI, 1f) * 2f - 1f;

    // фаза свипа от f0 в начале до f1 в конце (линейное изменение частоты)
    static float Sweep(float f0, float f1, float dur, float t)
        => Tau * (f0 * t + (f1 - f0) * t * t / (2f * dur));

    /// <summary>
    /// The derivative of the phase is f0 at t = 0 and f1 at t = dur.
    /// </summary>
    static void Normalize(float[] d, float peak)
    {
        var m = 0f;
        for (var i = 0; i < d.Length; i++) m = Mathf.Max(m, Mathf.Abs(d[i]));
        // Near-silent buffers are left unchanged rather than scaled by a huge factor.
        if (m < 1e-5f) return;
        var s = peak / m;
        for (var i = 0; i < d.Length; i++) d[i] *= s;
    }
}
