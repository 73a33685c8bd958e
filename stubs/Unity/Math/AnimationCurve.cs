// Part of the stand-in for Unity's engine: AnimationCurve and Keyframe (kept as data; particles draw nothing).
namespace UnityEngine
{
    public struct Keyframe
    {
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
        public float time { get; set; }
        public float value { get; set; }
    }

    public class AnimationCurve
    {
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? new Keyframe[0]; }
        public Keyframe[] keys { get; set; }
    }
}
