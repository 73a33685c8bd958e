// Stand-in for Unity's engine: AudioClip and AudioSource (playback is timed by the frame clock; nothing is heard).
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        AudioClip(string name, float length) { this.name = name; this.length = length; }
        public float length { get; }

        /// <summary>The placeholder for a sound the build does not carry: a few seconds of silence.</summary>
        internal static AudioClip Silence(string name) => new AudioClip(name, 3f);
    }

    public sealed class AudioSource : Behaviour
    {
        bool playing, paused;
        float position, mark;
        float pitchValue = 1f;

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float pitch { get => pitchValue; set { Advance(); pitchValue = value; } }
        public bool isPlaying { get { Advance(); return playing && !paused; } }
        public float time { get { Advance(); return position; } }

        public void Play()
        {
            if (clip == null) return;
            playing = true; paused = false; position = 0f; mark = Time.time;
        }

        public void Stop() { playing = paused = false; position = 0f; }
        public void Pause() { Advance(); paused = playing; }
        public void UnPause() { if (paused) { paused = false; mark = Time.time; } }

        /// <summary>Moves the play position on by the frame time since it was last read, at the pitch's speed;
        /// a clip that is not looped stops at its end and goes back to the start, as in Unity.</summary>
        void Advance()
        {
            if (!playing || paused) return;
            position += (Time.time - mark) * pitchValue;
            mark = Time.time;
            if (clip == null || position < clip.length) return;
            if (loop && clip.length > 0f) position %= clip.length;
            else Stop();
        }
    }
}
