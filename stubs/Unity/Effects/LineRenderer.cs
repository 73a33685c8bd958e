// Stand-in for Unity's engine: LineRenderer (keeps its points and settings; draws nothing).
using System;

namespace UnityEngine
{
    public sealed class LineRenderer : Renderer
    {
        // A new line in Unity has two points, one unit apart along z.
        Vector3[] positions = { Vector3.zero, new Vector3(0f, 0f, 1f) };

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }

        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => positions[index] = position;

        internal override Component CloneComponent()
        {
            var copy = (LineRenderer)base.CloneComponent();
            copy.positions = (Vector3[])positions.Clone();
            return copy;
        }
    }
}
