// Stand-in for Unity's AudioSource (what 003 uses): it holds its values and plays nothing.
namespace UnityEngine
{
    public partial class AudioSource : Behaviour
    {
        public bool mute { get; set; }
        public float volume { get; set; } = 1f;
        /// <summary>Beyond this distance from the listener the sound is not heard.</summary>
        public float maxDistance { get; set; } = 500f;
        public bool loop { get; set; }
        public bool isPlaying { get; private set; }

        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }
}
