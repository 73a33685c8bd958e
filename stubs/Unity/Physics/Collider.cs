// Stand-in for Unity's engine: colliders (box, sphere, capsule, mesh) and the ray tests Physics runs against them.
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public PhysicsMaterial material { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>The shape's box in the object's own space.</summary>
        internal virtual Bounds LocalBox => default;

        /// <summary>The ray (unit direction) against the shape within maxDistance; <c>hit.collider</c> is set by Physics.</summary>
        internal virtual bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit) { hit = default; return false; }

        /// <summary>The ray against this collider alone (enabled or not, as Unity's Collider.Raycast).</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            if (!Raycast(ray.origin, ray.direction, maxDistance, out hitInfo)) return false;
            hitInfo.collider = this;
            return true;
        }

        /// <summary>The world box around the shape (what Unity calls Collider.bounds).</summary>
        internal Bounds WorldBox()
        {
            Bounds local = LocalBox, world = new Bounds(transform.TransformPoint(local.min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                world.Encapsulate(transform.TransformPoint(new Vector3((i & 1) == 0 ? local.min.x : local.max.x, (i & 2) == 0 ? local.min.y : local.max.y, (i & 4) == 0 ? local.min.z : local.max.z)));
            return world;
        }

        internal static float Axis(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;
        static Vector3 Unit(int i) => i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward;

        /// <summary>Where a line enters and leaves an axis-aligned box (enter is negative when it starts inside).</summary>
        internal static bool Slab(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float enter, out int axis)
        {
            enter = float.NegativeInfinity; axis = 0;
            float exit = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float oi = Axis(o, i), di = Axis(d, i), lo = Axis(min, i), hi = Axis(max, i);
                if (Mathf.Abs(di) < 1e-12f) { if (oi < lo || oi > hi) return false; continue; }
                float a = (lo - oi) / di, b = (hi - oi) / di;
                if (a > b) (a, b) = (b, a);
                if (a > enter) { enter = a; axis = i; }
                if (b < exit) exit = b;
            }
            return enter <= exit && exit >= 0f;
        }

        /// <summary>A box in the object's space, hit through its transform (rotation and scale included).</summary>
        internal bool BoxRaycast(Bounds box, Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Matrix4x4 toLocal = transform.localToWorldMatrix.inverse;
            Vector3 o = toLocal.MultiplyPoint3x4(origin), d = toLocal.MultiplyVector(direction);
            // The local direction is not normalized, so t stays the world distance. Unity reports no
            // hit on a shape the ray starts inside.
            if (!Slab(o, d, box.min, box.max, out float t, out int axis) || t < 0f || t > maxDistance) return false;
            Vector3 n = Unit(axis) * -Mathf.Sign(Axis(d, axis));
            hit.point = origin + direction * t;
            hit.distance = t;
            hit.normal = toLocal.transpose.MultiplyVector(n).normalized;
            return true;
        }

        /// <summary>A capsule of the object (direction 0/1/2 = X/Y/Z), scaled the way Unity scales it.</summary>
        internal bool CapsuleRaycast(Vector3 center, float radius, float height, int dir, Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            Vector3 s = transform.lossyScale;
            float r = radius * Mathf.Max(Mathf.Abs(Axis(s, (dir + 1) % 3)), Mathf.Abs(Axis(s, (dir + 2) % 3)));
            float half = Mathf.Max(0f, height * Mathf.Abs(Axis(s, dir)) * 0.5f - r);
            return CapsuleHit(transform.TransformPoint(center), transform.rotation * Unit(dir), half, r, origin, direction, maxDistance, out hit);
        }

        internal static Bounds CapsuleBox(Vector3 center, float radius, float height, int dir)
        {
            Vector3 size = Vector3.one * (2f * radius) + Unit(dir) * Mathf.Max(0f, height - 2f * radius);
            return new Bounds(center, size);
        }

        /// <summary>A world capsule: the segment centre ± axis*half, swept by radius r (a sphere when half is 0).</summary>
        internal static bool CapsuleHit(Vector3 c, Vector3 axis, float half, float r, Vector3 o, Vector3 d, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3 a = c - axis * half;
            if ((o - Closest(a, axis, 2f * half, o)).sqrMagnitude <= r * r) return false;
            float best = float.PositiveInfinity;
            // The two end spheres...
            foreach (Vector3 end in new[] { a, c + axis * half })
            {
                Vector3 oc = o - end;
                float b = Vector3.Dot(oc, d), disc = b * b - (oc.sqrMagnitude - r * r);
                if (disc < 0f) continue;
                float t = -b - Mathf.Sqrt(disc);
                if (t >= 0f && t < best) best = t;
            }
            // ...and the side of the cylinder between them.
            Vector3 dp = d - axis * Vector3.Dot(d, axis), op = (o - a) - axis * Vector3.Dot(o - a, axis);
            float A = dp.sqrMagnitude;
            if (half > 0f && A > 1e-12f)
            {
                float B = Vector3.Dot(dp, op), disc = B * B - A * (op.sqrMagnitude - r * r);
                if (disc >= 0f)
                {
                    float t = (-B - Mathf.Sqrt(disc)) / A, along = Vector3.Dot(o + d * t - a, axis);
                    if (t >= 0f && along >= 0f && along <= 2f * half && t < best) best = t;
                }
            }
            if (float.IsPositiveInfinity(best) || best > maxDistance) return false;
            Vector3 p = o + d * best;
            hit.point = p;
            hit.distance = best;
            hit.normal = (p - Closest(a, axis, 2f * half, p)).normalized;
            return true;
        }

        static Vector3 Closest(Vector3 a, Vector3 axis, float length, Vector3 p) => a + axis * Mathf.Clamp(Vector3.Dot(p - a, axis), 0f, length);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBox => new Bounds(center, size);
        internal override bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit) => BoxRaycast(LocalBox, origin, direction, maxDistance, out hit);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBox => new Bounds(center, Vector3.one * (2f * radius));

        internal override bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            // A sphere stays round: Unity scales its radius by the largest scale component.
            Vector3 s = transform.lossyScale;
            float r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
            return CapsuleHit(transform.TransformPoint(center), Vector3.up, 0f, r, origin, direction, maxDistance, out hit);
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Bounds LocalBox => CapsuleBox(center, radius, height, direction);
        internal override bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit) => CapsuleRaycast(center, radius, height, this.direction, origin, direction, maxDistance, out hit);
    }

    public class MeshCollider : Collider
    {
        Mesh mesh;
        Vector3[] vertices = Array.Empty<Vector3>();
        int[] triangles = Array.Empty<int>();
        Bounds box;

        /// <summary>
        /// Assigning cooks the mesh: its vertices and triangles are copied now, so later edits of the
        /// mesh need a fresh assignment. Assigning the same mesh again does not recook, as in Unity.
        /// </summary>
        public Mesh sharedMesh
        {
            get => mesh;
            set
            {
                if (ReferenceEquals(value, mesh)) return;
                mesh = value;
                vertices = value is null ? Array.Empty<Vector3>() : value.vertices;
                triangles = value is null ? Array.Empty<int>() : value.triangles;
                box = new Bounds(vertices.Length > 0 ? vertices[0] : Vector3.zero, Vector3.zero);
                foreach (Vector3 v in vertices) box.Encapsulate(v);
                box.Expand(Vector3.one * 1e-4f);
            }
        }

        internal override Bounds LocalBox => box;

        /// <summary>Möller–Trumbore on each triangle in the object's space; only front faces are hit, as in Unity.</summary>
        internal override bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            if (triangles.Length < 3) return false;
            Matrix4x4 toLocal = transform.localToWorldMatrix.inverse;
            Vector3 o = toLocal.MultiplyPoint3x4(origin), d = toLocal.MultiplyVector(direction);
            if (!Slab(o, d, box.min, box.max, out float enter, out _) || enter > maxDistance) return false;
            // A mirroring scale turns the winding, and with it the front face.
            Vector3 s = transform.lossyScale;
            float side = s.x * s.y * s.z < 0f ? -1f : 1f;
            float best = maxDistance;
            int found = -1;
            Vector3 normal = default;
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                Vector3 a = vertices[triangles[i]], e1 = vertices[triangles[i + 1]] - a, e2 = vertices[triangles[i + 2]] - a;
                Vector3 p = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, p);
                if (!(det * side > 0f)) continue;
                float inv = 1f / det;
                Vector3 toOrigin = o - a, q = Vector3.Cross(toOrigin, e1);
                float u = Vector3.Dot(toOrigin, p) * inv, v = Vector3.Dot(d, q) * inv, t = Vector3.Dot(e2, q) * inv;
                if (u < 0f || v < 0f || u + v > 1f || t < 0f || t > best) continue;
                best = t;
                found = i / 3;
                normal = Vector3.Cross(e1, e2);
            }
            if (found < 0) return false;
            hit.point = origin + direction * best;
            hit.distance = best;
            hit.normal = (toLocal.transpose.MultiplyVector(normal) * side).normalized;
            hit.triangleIndex = found;
            return true;
        }
    }
}
