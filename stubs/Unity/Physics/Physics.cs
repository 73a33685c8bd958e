// Stand-in for Unity's engine: Physics raycasts against the scene's colliders, RaycastHit, and a plain step for rigidbodies.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class Physics
    {
        /// <summary>Every layer but 2 ("Ignore Raycast"), Unity's default raycast mask.</summary>
        const int DefaultRaycastLayers = ~(1 << 2);

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) => Nearest(Queried(), origin, direction, maxDistance, out hitInfo);
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance) => RaycastAll(ray.origin, ray.direction, maxDistance);
        /// <summary>One hit per collider, in no particular order (as Unity says).</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance) => Hits(Queried(), origin, direction, maxDistance).ToArray();

        /// <summary>The enabled colliders of the active objects in the scene.</summary>
        internal static List<Collider> Colliders() =>
            Engine.LiveObjects().Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<Collider>().Where(c => c.enabled && !c.destroyed).ToList();

        static List<Collider> Queried() => Colliders().Where(c => (DefaultRaycastLayers & (1 << c.gameObject.layer)) != 0).ToList();

        internal static IEnumerable<RaycastHit> Hits(List<Collider> colliders, Vector3 origin, Vector3 direction, float maxDistance)
        {
            // A zero direction hits nothing, as in Unity.
            if (direction.sqrMagnitude < 1e-12f) yield break;
            direction = direction.normalized;
            foreach (Collider c in colliders)
            {
                if (!c.Raycast(origin, direction, maxDistance, out RaycastHit hit)) continue;
                hit.collider = c;
                yield return hit;
            }
        }

        internal static bool Nearest(List<Collider> colliders, Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit nearest)
        {
            nearest = default;
            bool found = false;
            foreach (RaycastHit hit in Hits(colliders, origin, direction, maxDistance))
                if (!found || hit.distance < nearest.distance) { nearest = hit; found = true; }
            return found;
        }

        /// <summary>
        /// One physics step, where Unity runs FixedUpdate: every rigidbody that is not kinematic
        /// moves by its velocity (gravity and damping applied) and stops at the colliders in its way.
        /// </summary>
        internal static void Step(float deltaTime)
        {
            List<Collider> world = Colliders();
            foreach (GameObject go in Engine.LiveObjects())
                if (go.activeInHierarchy)
                    foreach (Rigidbody body in go.GetComponents<Rigidbody>())
                        if (!body.isKinematic) body.Step(deltaTime, world);
        }
    }

    public struct RaycastHit
    {
        int triangle;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        /// <summary>The triangle of a mesh collider that was hit; -1 on other shapes.</summary>
        public int triangleIndex { get => triangle - 1; internal set => triangle = value + 1; }
    }
}
