// The stand-in for Unity, not Unity: an AudioSource keeps its settings; no sound is made.
namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float time { get; set; }

        public void Play() { }

        public void Stop() { time = 0f; }

        public void Pause() { }

        /// <summary>Plays nothing.</summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }
}
