using UnityEngine;

namespace TorreTor.World
{
    /// <summary>
    /// Keeps a glow quad facing its camera. A quad's face looks along its -Z, back at a camera
    /// that looks along +Z, so taking the camera's rotation turns the face to it.
    /// </summary>
    public sealed class Billboard : MonoBehaviour
    {
        public Camera Target { get; set; }

        // LateUpdate, so the quad follows the camera after it has moved this frame.
        void LateUpdate()
        {
            if (Target != null) transform.rotation = Target.transform.rotation;
        }
    }
}
