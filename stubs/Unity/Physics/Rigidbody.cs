// Stand-in for Unity's engine: Rigidbody (moved by a plain step, see Physics.Step) and PhysicsMaterial.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 linearVelocity { get; set; }
        /// <summary>Kept, not simulated: bodies here do not turn.</summary>
        public Vector3 angularVelocity { get; set; }

        /// <summary>
        /// Gravity and damping change the velocity; the body then moves up or down, then sideways,
        /// each time stopping at the first collider in its way. A body that lands rests there and
        /// slows by its friction.
        /// </summary>
        internal void Step(float deltaTime, List<Collider> world)
        {
            if (useGravity) linearVelocity += Physics.gravity * deltaTime;
            Vector3 v = linearVelocity / (1f + linearDamping * deltaTime);
            List<Collider> own = world.Where(c => c.transform.IsChildOf(transform)).ToList();
            if (own.Count == 0) { linearVelocity = v; transform.position += v * deltaTime; return; }
            List<Collider> others = world.Except(own).ToList();
            Bounds box = own[0].WorldBox();
            foreach (Collider c in own.Skip(1)) box.Encapsulate(c.WorldBox());
            Vector3 e = box.extents, centre = box.center;

            float dy = v.y * deltaTime, free = Mathf.Abs(dy);
            bool resting = false;
            if (dy != 0f)
            {
                bool blocked = false;
                // The centre and four points near the corners, so a body on an edge still rests.
                for (int i = 0; i < 5; i++)
                {
                    Vector3 at = i == 0 ? centre : centre + new Vector3(((i & 1) == 0 ? -0.9f : 0.9f) * e.x, 0f, ((i & 2) == 0 ? -0.9f : 0.9f) * e.z);
                    if (!Physics.Nearest(others, at, dy < 0f ? Vector3.down : Vector3.up, e.y + free, out RaycastHit hit)) continue;
                    free = Mathf.Max(0f, hit.distance - e.y);
                    blocked = true;
                }
                centre.y += Mathf.Sign(dy) * free;
                if (blocked) { v.y = 0f; resting = dy < 0f; }
            }
            if (resting)
            {
                float slow = (own[0].material != null ? own[0].material.dynamicFriction : 0.6f) * Physics.gravity.magnitude * deltaTime;
                Vector3 flatV = new Vector3(v.x, 0f, v.z);
                float speed = flatV.magnitude;
                flatV = speed > slow ? flatV * ((speed - slow) / speed) : Vector3.zero;
                v = new Vector3(flatV.x, v.y, flatV.z);
            }

            Vector3 flat = new Vector3(v.x, 0f, v.z) * deltaTime;
            if (flat.sqrMagnitude > 0f)
            {
                float length = flat.magnitude;
                Vector3 dir = flat / length;
                float reach = Mathf.Abs(dir.x) * e.x + Mathf.Abs(dir.z) * e.z;
                if (Physics.Nearest(others, centre, dir, reach + length, out RaycastHit hit))
                {
                    length = Mathf.Max(0f, hit.distance - reach);
                    // The velocity into the obstacle stops; along it the body keeps sliding.
                    Vector3 n = new Vector3(hit.normal.x, 0f, hit.normal.z).normalized;
                    v -= n * Mathf.Min(0f, Vector3.Dot(v, n));
                }
                centre += dir * length;
            }
            transform.position += centre - box.center;
            linearVelocity = v;
        }
    }

    public enum CollisionDetectionMode { Discrete = 0, ContinuousDynamic = 2 }

    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial(string name) { this.name = name; }
        public float bounciness { get; set; }
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public PhysicsMaterialCombine frictionCombine { get; set; }
        public PhysicsMaterialCombine bounceCombine { get; set; }
    }

    public enum PhysicsMaterialCombine { Average = 0, Maximum = 3 }
}
