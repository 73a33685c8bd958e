// Stand-in for Unity's engine: AnimationClip, the legacy Animation component and Animator (clips are kept; nothing moves).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum WrapMode { Default = 0, Loop = 2 }

    public sealed class AnimationClip : Object
    {
        public WrapMode wrapMode { get; set; }

        /// <summary>The placeholder for a clip the build does not carry: an empty clip.</summary>
        internal static AnimationClip Blank(string name) => new AnimationClip { name = name };
    }

    public sealed class Animation : Behaviour
    {
        Dictionary<string, AnimationClip> clips = new Dictionary<string, AnimationClip>();

        public AnimationClip clip { get; set; }
        public WrapMode wrapMode { get; set; }
        public bool playAutomatically { get; set; } = true;

        public void AddClip(AnimationClip clip, string newName) => clips[newName] = clip;

        /// <summary>Nothing moves here: true when the component holds a clip of that name, as Unity's answer.</summary>
        public bool Play(string animation) => clips.ContainsKey(animation);

        public void Stop() { }

        internal override Component CloneComponent()
        {
            var copy = (Animation)base.CloneComponent();
            copy.clips = new Dictionary<string, AnimationClip>(clips);
            return copy;
        }
    }

    public sealed class Animator : Behaviour { }
}
