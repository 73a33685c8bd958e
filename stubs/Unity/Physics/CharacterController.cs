// Stand-in for Unity's engine: CharacterController (a capsule collider that Move walks over the scene's colliders), CollisionFlags, ControllerColliderHit.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float height { get; set; } = 2f;
        public float radius { get; set; } = 0.5f;
        public float stepOffset { get; set; } = 0.3f;
        public float skinWidth { get; set; } = 0.08f;
        public float minMoveDistance { get; set; } = 0.001f;
        public bool isGrounded { get; private set; }

        internal override Bounds LocalBox => CapsuleBox(center, radius, height, 1);
        internal override bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit) => CapsuleRaycast(center, radius, height, 1, origin, direction, maxDistance, out hit);

        /// <summary>
        /// Moves by motion: sideways first, stopped by colliders higher than stepOffset (sliding along
        /// them), then down onto the highest collider below within the move (grounded) or up to a
        /// ceiling. The controller's own object and its children are not obstacles. Every collider
        /// touched is reported to OnControllerColliderHit on the controller's object, as in Unity.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            // A disabled controller does not move, and Unity skips moves shorter than minMoveDistance.
            if (!enabled || !gameObject.activeInHierarchy || motion.magnitude < minMoveDistance) return CollisionFlags.None;
            List<Collider> world = Physics.Colliders();
            world.RemoveAll(c => c.transform.IsChildOf(transform));
            Vector3 s = transform.lossyScale, start = transform.TransformPoint(center), mid = start;
            float r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z)), half = Mathf.Max(height * Mathf.Abs(s.y) * 0.5f, r);
            var touched = new List<RaycastHit>();
            var flags = CollisionFlags.None;

            Vector3 side = new Vector3(motion.x, 0f, motion.z);
            for (int pass = 0; pass < 2 && side.sqrMagnitude > 1e-10f; pass++)
            {
                float length = side.magnitude, allowed = length, feet = mid.y - half;
                Vector3 dir = side / length, across = new Vector3(-dir.z, 0f, dir.x);
                RaycastHit wall = default;
                bool blocked = false;
                // Rays at three heights (just above the step, the middle, near the top), each from
                // the axis and from either side of it.
                foreach (float y in new[] { Mathf.Min(feet + stepOffset + 0.01f, mid.y), mid.y, mid.y + half - r * 0.5f })
                    foreach (float k in new[] { -0.7f, 0f, 0.7f })
                    {
                        float reach = r * Mathf.Sqrt(1f - k * k);
                        Vector3 from = new Vector3(mid.x, y, mid.z) + across * (k * r);
                        if (!Physics.Nearest(world, from, dir, reach + skinWidth + length, out RaycastHit hit) || hit.distance - reach - skinWidth >= allowed) continue;
                        allowed = Mathf.Max(0f, hit.distance - reach - skinWidth);
                        wall = hit;
                        blocked = true;
                    }
                mid += dir * allowed;
                if (!blocked) break;
                flags |= CollisionFlags.Sides;
                touched.Add(wall);
                // The rest of the move slides along the wall.
                Vector3 n = new Vector3(wall.normal.x, 0f, wall.normal.z).normalized;
                side = dir * (length - allowed);
                side -= n * Vector3.Dot(side, n);
            }

            float feetY = mid.y - half, newFeet = feetY + motion.y;
            if (motion.y <= 0f)
            {
                // The highest collider below that the move reaches, no higher than a step up.
                float ground = float.NegativeInfinity;
                RaycastHit below = default;
                for (int i = 0; i < 5; i++)
                {
                    Vector3 from = i == 0 ? mid : mid + new Vector3(i == 1 ? r : i == 2 ? -r : 0f, 0f, i == 3 ? r : i == 4 ? -r : 0f) * 0.7f;
                    if (!Physics.Nearest(world, from, Vector3.down, half - motion.y + skinWidth, out RaycastHit hit)) continue;
                    if (hit.point.y > feetY + stepOffset + skinWidth || hit.point.y <= ground) continue;
                    ground = hit.point.y;
                    below = hit;
                }
                if (newFeet <= ground + skinWidth)
                {
                    newFeet = ground;
                    flags |= CollisionFlags.Below;
                    touched.Add(below);
                }
            }
            else if (Physics.Nearest(world, mid, Vector3.up, half + motion.y + skinWidth, out RaycastHit ceiling))
            {
                newFeet = Mathf.Min(newFeet, Mathf.Max(feetY, ceiling.point.y - skinWidth - 2f * half));
                flags |= CollisionFlags.Above;
                touched.Add(ceiling);
            }
            mid.y = newFeet + half;

            transform.position += mid - start;
            isGrounded = (flags & CollisionFlags.Below) != 0;
            foreach (RaycastHit touch in touched)
            {
                var hit = new ControllerColliderHit(touch, motion);
                foreach (MonoBehaviour b in GetComponents<MonoBehaviour>()) if (b.isActiveAndEnabled) b.Send("OnControllerColliderHit", hit);
            }
            return flags;
        }
    }

    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    /// <summary>What OnControllerColliderHit receives: the collider the controller touched during Move.</summary>
    public class ControllerColliderHit
    {
        internal ControllerColliderHit(RaycastHit hit, Vector3 motion)
        {
            collider = hit.collider;
            moveDirection = motion.normalized;
        }

        public Collider collider { get; }
        public Vector3 moveDirection { get; }
    }
}
