// Stand-in for the Unity engine: audio as plain data. Nothing is heard: an AudioSource keeps its
// clip and settings and plays for the clip's length (a placeholder clip lasts one second) of
// unscaled time, divided by its pitch. Nothing here is Unity's own code.
namespace UnityEngine
{
    public enum AudioSpeakerMode { Mono = 1, Stereo = 2, Quad = 3, Surround = 4, Mode5point1 = 5, Mode7point1 = 6, Prologic = 7 }

    public sealed class AudioClip : Object
    {
        public float length { get; internal set; } = 1f;
    }

    public static class AudioListener
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }

    public struct AudioConfiguration
    {
        public AudioSpeakerMode speakerMode;
    }

    /// <summary>The audio output: a plain 7.1 device whose configuration keeps what it is given.</summary>
    public static class AudioSettings
    {
        static AudioConfiguration configuration = new AudioConfiguration { speakerMode = AudioSpeakerMode.Stereo };

        public static AudioSpeakerMode driverCapabilities => AudioSpeakerMode.Mode7point1;
        public static AudioConfiguration GetConfiguration() => configuration;

        public static bool Reset(AudioConfiguration config)
        {
            configuration = config;
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        [SerializeField] AudioClip m_Clip;
        [SerializeField] float m_Volume = 1f;
        [SerializeField] float m_Pitch = 1f;
        [SerializeField] bool m_Loop;
        [SerializeField] bool m_Mute;
        [SerializeField] bool m_PlayOnAwake = true;
        [SerializeField] float m_SpatialBlend;
        [SerializeField] int m_Priority = 128;

        float startedAt = -1f, pausedAt = -1f, playLength;

        [SerializeField] Audio.AudioMixerGroup m_Output;

        public AudioClip clip { get => m_Clip; set => m_Clip = value; }
        public float volume { get => m_Volume; set => m_Volume = Mathf.Clamp01(value); }
        public float pitch { get => m_Pitch; set => m_Pitch = value; }
        public bool loop { get => m_Loop; set => m_Loop = value; }
        public bool mute { get => m_Mute; set => m_Mute = value; }
        public bool playOnAwake { get => m_PlayOnAwake; set => m_PlayOnAwake = value; }
        public float spatialBlend { get => m_SpatialBlend; set => m_SpatialBlend = value; }
        public int priority { get => m_Priority; set => m_Priority = value; }

        float Elapsed => (pausedAt >= 0f ? pausedAt : Time.unscaledTime) - startedAt;

        public bool isPlaying => startedAt >= 0f && pausedAt < 0f && isActiveAndEnabled && (m_Loop || Elapsed < playLength);

        /// <summary>The playing position in seconds.</summary>
        public float time
        {
            get
            {
                if (startedAt < 0f || m_Clip == null) return 0f;
                float t = Elapsed * Mathf.Abs(m_Pitch);
                return m_Loop ? Mathf.Repeat(t, m_Clip.length) : Mathf.Min(t, m_Clip.length);
            }
            set
            {
                if (startedAt >= 0f) startedAt = (pausedAt >= 0f ? pausedAt : Time.unscaledTime) - value / Mathf.Max(0.0001f, Mathf.Abs(m_Pitch));
            }
        }

        void Awake()
        {
            if (m_PlayOnAwake && m_Clip != null) Play();
        }

        public void Play()
        {
            if (m_Clip == null) return;
            Begin(m_Clip.length);
        }

        /// <summary>Starts after a delay given in samples of 44.1 kHz.</summary>
        public void Play(ulong delay)
        {
            Play();
            if (startedAt >= 0f) startedAt += delay / 44100f;
        }

        public Audio.AudioMixerGroup outputAudioMixerGroup { get => m_Output; set => m_Output = value; }

        void Begin(float clipLength)
        {
            startedAt = Time.unscaledTime;
            pausedAt = -1f;
            playLength = clipLength / Mathf.Max(0.0001f, Mathf.Abs(m_Pitch));
        }

        /// <summary>Plays the clip over what plays (a one-shot keeps the source busy for its length).</summary>
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            if (!isPlaying || Elapsed + clip.length / Mathf.Max(0.0001f, Mathf.Abs(m_Pitch)) > playLength)
                Begin(clip.length);
        }

        public void Stop() => startedAt = pausedAt = -1f;

        public void Pause()
        {
            if (startedAt >= 0f && pausedAt < 0f) pausedAt = Time.unscaledTime;
        }

        public void UnPause()
        {
            if (pausedAt < 0f) return;
            startedAt += Time.unscaledTime - pausedAt;
            pausedAt = -1f;
        }
    }
}

namespace UnityEngine.Audio
{
    /// <summary>A mixer group an AudioSource routes to (kept, nothing is mixed).</summary>
    public class AudioMixerGroup : Object { }
}
