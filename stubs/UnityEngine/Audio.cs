// Stand-in for Unity (UnityEngine): audio. Clips keep their samples; nothing is heard, each play is recorded.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        float[] data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] source, int offsetSamples)
        {
            System.Array.Copy(source, 0, data, offsetSamples * channels, System.Math.Min(source.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        /// What played since the host last looked: the clip's name, in order.
        internal static readonly List<string> played = new List<string>();

        public AudioClip clip { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool isPlaying { get; private set; }

        public void Play()
        {
            if (clip == null) return;
            isPlaying = true;
            played.Add(clip.name);
        }

        public void PlayOneShot(AudioClip shot, float volumeScale = 1f)
        {
            if (shot != null) played.Add(shot.name);
        }
    }

    /// Sounds are heard only while an enabled listener is in the scene (the host marks the rest muted).
    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }
}
