using UnityEngine;

namespace TorreTor.World
{
    /// <summary>
    /// Sits on each ground expansion arrow and remembers the edge it grows, so a click on the
    /// arrow's collider knows which way to expand the world.
    /// </summary>
    public sealed class WorldExpandHandle : MonoBehaviour
    {
        public Vector3 Direction { get; private set; }

        public void Initialize(Vector3 direction) => Direction = direction;
    }
}
