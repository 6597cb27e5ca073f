// Part of the plain Unity stand-in, written from the game's calls: no sound is heard. Clips are blank,
// an audio source holds its settings and plays from Play until Stop when it has a clip.
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioType { MPEG = 13 }
    public enum AudioDataLoadState { Loaded = 2, Failed = 3 }
    public enum AudioRolloffMode { Custom = 2 }
    public enum AudioSourceCurveType { CustomRolloff = 0 }

    public sealed class AudioClip : Object
    {
        public AudioDataLoadState loadState { get; private set; }

        // A blank clip of that name, as the web request's audio download handler makes one.
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, loadState = AudioDataLoadState.Loaded };
    }

    public sealed class AudioListener : Behaviour { }

    public sealed class AudioSource : Behaviour
    {
        private bool _playing;

        public AudioClip clip { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }

        public bool isPlaying => _playing;

        public void Play() => _playing = clip != null;
        public void Stop() => _playing = false;
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) { }
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object { }

    public sealed class AudioMixer : Object
    {
        // No mixer asset exists, so no parameter is exposed.
        public bool SetFloat(string name, float value) => false;
    }
}
