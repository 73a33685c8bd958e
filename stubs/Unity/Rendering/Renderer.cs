// Stand-in for Unity's engine: renderers keep their materials and settings and draw nothing; bounds are real.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] shared = Array.Empty<Material>();
        /// <summary>Which slots hold an instance this renderer made (Unity's .material copies a shared material once).</summary>
        bool[] own = Array.Empty<bool>();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }

        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set
            {
                if (shared.Length == 0) sharedMaterials = new[] { value };
                else { shared[0] = value; own[0] = false; }
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])shared.Clone();
            set { shared = (Material[])value.Clone(); own = new bool[shared.Length]; }
        }

        /// <summary>This renderer's own copy of its first material, made on first use, as in Unity.</summary>
        public Material material { get => shared.Length > 0 ? Own(0) : null; set => sharedMaterial = value; }

        public Material[] materials
        {
            get { for (int i = 0; i < shared.Length; i++) Own(i); return sharedMaterials; }
            set => sharedMaterials = value;
        }

        Material Own(int slot)
        {
            if (shared[slot] != null && !own[slot]) shared[slot] = new Material(shared[slot]) { name = shared[slot].name + " (Instance)" };
            own[slot] = true;
            return shared[slot];
        }

        /// <summary>The mesh the bounds come from (none for renderers without a mesh).</summary>
        internal virtual Mesh BoundsMesh => null;

        /// <summary>The world box around the mesh: its local bounds' eight corners through the transform.</summary>
        public Bounds bounds
        {
            get
            {
                Mesh mesh = BoundsMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds;
                Matrix4x4 m = transform.localToWorldMatrix;
                var world = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(m.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return world;
            }
        }

        internal override Component CloneComponent()
        {
            var copy = (Renderer)base.CloneComponent();
            copy.shared = (Material[])shared.Clone();
            copy.own = new bool[shared.Length];
            return copy;
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public bool updateWhenOffscreen { get; set; }
        internal override Mesh BoundsMesh => sharedMesh;
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
