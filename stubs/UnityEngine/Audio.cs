// The stand-in for Unity, not Unity: an AudioSource keeps its settings and play state; no sound is made.
namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
        private bool m_Playing;
        private float m_StartedAt;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool mute { get; set; }
        public float spatialBlend { get; set; }
        public int priority { get; set; } = 128;
        public float time { get; set; }

        /// <summary>True from Play() until Stop()/Pause(), or until the clip's length has passed when not looping.</summary>
        public bool isPlaying =>
            m_Playing && clip != null && (loop || Time.unscaledTime - m_StartedAt < clip.length / Mathf.Max(0.01f, Mathf.Abs(pitch)));

        public void Play()
        {
            if (clip == null) return;
            m_Playing = true;
            m_StartedAt = Time.unscaledTime;
        }

        public void Stop() { m_Playing = false; time = 0f; }

        public void Pause() => m_Playing = false;

        /// <summary>Plays nothing and leaves isPlaying as it is, as a one-shot does not touch the source's own clip.</summary>
        public void PlayOneShot(AudioClip clip) { }

        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }
}
