using UnityEngine;

namespace TorreTor.World
{
    /// <summary>
    /// Sits on each handle of the transform gizmo, so a click on a handle's collider knows what
    /// it drags: the axis (in the gizmo's own space) it moves or scales along or turns about, or,
    /// for the centre cube, an even scale.
    /// </summary>
    public sealed class GizmoAxisHandle : MonoBehaviour
    {
        public Vector3 Axis;
        public bool Uniform;
    }
}
