// Stand-in for the engine's audio API (AudioClip, AudioSource, AudioListener, AudioSettings): settings
// are kept, nothing is played, so a source is never busy.
namespace UnityEngine
{
    /// <summary>How a 3D sound fades with distance.</summary>
    public enum AudioRolloffMode { Logarithmic }

    /// <summary>Sound data; samples are not kept.</summary>
    public sealed class AudioClip : Object
    {
        /// <summary>A clip of the given length and layout.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new AudioClip { name = name };

        /// <summary>Nothing is played, so the samples are dropped; true.</summary>
        public bool SetData(float[] data, int offsetSamples) => true;
    }

    /// <summary>Mixer output settings.</summary>
    public sealed class AudioSettings
    {
        /// <summary>Output sample rate, in Hz.</summary>
        public static int outputSampleRate => 48000;
    }

    /// <summary>The ears of the scene.</summary>
    public sealed class AudioListener : Behaviour
    {
        /// <summary>Master volume; kept only.</summary>
        public static float volume { get; set; } = 1f;
    }

    /// <summary>A sound emitter; settings are kept, nothing plays.</summary>
    public sealed class AudioSource : Behaviour
    {
        /// <summary>The clip.</summary>
        public AudioClip clip { get; set; }
        /// <summary>Doppler amount.</summary>
        public float dopplerLevel { get; set; } = 1f;
        /// <summary>Always false: nothing plays here.</summary>
        public bool isPlaying => false;
        /// <summary>Whether it loops.</summary>
        public bool loop { get; set; }
        /// <summary>Distance where fading stops.</summary>
        public float maxDistance { get; set; } = 500f;
        /// <summary>Distance where fading starts.</summary>
        public float minDistance { get; set; } = 1f;
        /// <summary>Pitch.</summary>
        public float pitch { get; set; } = 1f;
        /// <summary>Whether it starts on its own.</summary>
        public bool playOnAwake { get; set; } = true;
        /// <summary>Fade curve.</summary>
        public AudioRolloffMode rolloffMode { get; set; }
        /// <summary>0 for 2D, 1 for 3D.</summary>
        public float spatialBlend { get; set; }
        /// <summary>Volume.</summary>
        public float volume { get; set; } = 1f;

        /// <summary>No-op.</summary>
        public void Play() { }

        /// <summary>No-op.</summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) { }
    }
}

namespace UnityEngine.Audio
{
    /// <summary>An audio mixer asset; the client imports this namespace but uses nothing from it.</summary>
    public class AudioMixer : Object { }
}
