// Stand-in for Unity's engine: GameObject.CreatePrimitive with Unity's primitive shapes, renderer and collider.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Quad = 5 }

    public sealed partial class GameObject
    {
        static readonly Dictionary<PrimitiveType, Mesh> primitiveMeshes = new Dictionary<PrimitiveType, Mesh>();
        static Material defaultMaterial;

        /// <summary>A new object with the shape's shared mesh, a renderer with the default material and the shape's collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            if (!primitiveMeshes.TryGetValue(type, out Mesh mesh) || mesh == null) primitiveMeshes[type] = mesh = PrimitiveMesh(type);
            if (defaultMaterial == null) defaultMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Default-Material" };
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = defaultMaterial;
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                // Unity gives the cylinder a capsule collider too.
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Quad: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return go;
        }

        /// <summary>Unity's sizes: cube 1x1x1, sphere diameter 1, cylinder and capsule height 2 and diameter 1, quad 1x1 in XY facing -Z.</summary>
        static Mesh PrimitiveMesh(PrimitiveType type)
        {
            var s = new Shape();
            const int rings = 16;
            switch (type)
            {
                case PrimitiveType.Cube:
                    foreach (Vector3 n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back }) s.Face(n);
                    break;
                case PrimitiveType.Quad:
                    s.Add(new Vector3(-0.5f, -0.5f, 0f), Vector3.back, new Vector2(0f, 0f));
                    s.Add(new Vector3(0.5f, -0.5f, 0f), Vector3.back, new Vector2(1f, 0f));
                    s.Add(new Vector3(-0.5f, 0.5f, 0f), Vector3.back, new Vector2(0f, 1f));
                    s.Add(new Vector3(0.5f, 0.5f, 0f), Vector3.back, new Vector2(1f, 1f));
                    s.triangles.AddRange(new[] { 0, 3, 1, 3, 0, 2 });
                    break;
                case PrimitiveType.Sphere:
                    s.Revolve(Arc(0f, -90f, 90f, rings));
                    break;
                case PrimitiveType.Capsule:
                    var profile = Arc(-0.5f, -90f, 0f, rings / 2);
                    profile.AddRange(Arc(0.5f, 0f, 90f, rings / 2));
                    s.Revolve(profile);
                    break;
                case PrimitiveType.Cylinder:
                    s.Revolve(new List<Vector4> { new Vector4(0f, -1f, 0f, -1f), new Vector4(0.5f, -1f, 0f, -1f) });
                    s.Revolve(new List<Vector4> { new Vector4(0.5f, -1f, 1f, 0f), new Vector4(0.5f, 1f, 1f, 0f) });
                    s.Revolve(new List<Vector4> { new Vector4(0.5f, 1f, 0f, 1f), new Vector4(0f, 1f, 0f, 1f) });
                    break;
            }
            var mesh = new Mesh { name = type.ToString() };
            mesh.SetVertices(s.vertices);
            mesh.SetNormals(s.normals);
            mesh.SetUVs(0, s.uvs);
            mesh.SetTriangles(s.triangles, 0);
            return mesh;
        }

        /// <summary>A profile of radius-0.5 circle points around height centerY, from angle a0 to a1 (degrees): (radius, y, normal radius, normal y).</summary>
        static List<Vector4> Arc(float centerY, float a0, float a1, int steps)
        {
            var points = new List<Vector4>();
            for (int i = 0; i <= steps; i++)
            {
                float a = Mathf.Lerp(a0, a1, i / (float)steps) * Mathf.Deg2Rad;
                // The poles sit exactly on the axis.
                float c = Mathf.Abs(a) >= Mathf.PI / 2f - 1e-5f ? 0f : Mathf.Cos(a);
                points.Add(new Vector4(0.5f * c, centerY + 0.5f * Mathf.Sin(a), c, Mathf.Sin(a)));
            }
            return points;
        }

        /// <summary>Builds primitive meshes. Front faces wind so that Cross(b - a, c - a) points outward, as Unity's do.</summary>
        sealed class Shape
        {
            public readonly List<Vector3> vertices = new List<Vector3>(), normals = new List<Vector3>();
            public readonly List<Vector2> uvs = new List<Vector2>();
            public readonly List<int> triangles = new List<int>();

            public void Add(Vector3 v, Vector3 n, Vector2 uv) { vertices.Add(v); normals.Add(n); uvs.Add(uv); }

            /// <summary>One cube face: four corners around the centre n/2 along u and v, where Cross(u, v) = n.</summary>
            public void Face(Vector3 n)
            {
                // Any u across n works: with v = n x u, u x v = n.
                Vector3 u = n.y == 0f ? Vector3.up : Vector3.forward, v = Vector3.Cross(n, u);
                int start = vertices.Count;
                Add((n - u - v) * 0.5f, n, new Vector2(0f, 0f));
                Add((n + u - v) * 0.5f, n, new Vector2(1f, 0f));
                Add((n + u + v) * 0.5f, n, new Vector2(1f, 1f));
                Add((n - u + v) * 0.5f, n, new Vector2(0f, 1f));
                triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }

            /// <summary>Turns a profile (radius, y, normal radius, normal y) about the Y axis; the seam is doubled for the UVs.</summary>
            public void Revolve(List<Vector4> profile, int segments = 24)
            {
                int start = vertices.Count;
                for (int i = 0; i < profile.Count; i++)
                    for (int j = 0; j <= segments; j++)
                    {
                        float a = 2f * Mathf.PI * j / segments, cos = Mathf.Cos(a), sin = Mathf.Sin(a);
                        Vector4 p = profile[i];
                        Add(new Vector3(p.x * cos, p.y, p.x * sin), new Vector3(p.z * cos, p.w, p.z * sin).normalized,
                            new Vector2(j / (float)segments, i / (float)(profile.Count - 1)));
                    }
                for (int i = 0; i + 1 < profile.Count; i++)
                    for (int j = 0; j < segments; j++)
                    {
                        int a = start + i * (segments + 1) + j, b = a + 1, c = a + segments + 1, d = c + 1;
                        // A ring on the axis would give zero-area triangles: they are left out.
                        if (profile[i].x > 0f) triangles.AddRange(new[] { a, c, b });
                        if (profile[i + 1].x > 0f) triangles.AddRange(new[] { b, c, d });
                    }
            }
        }
    }
}
