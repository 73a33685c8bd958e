using UnityEngine;

namespace TorreTor.World
{
    /// <summary>
    /// Sits beside the playtest player's CharacterController and shoves the dynamic bodies it walks
    /// into (the crates CaptureCratePhysics lets loose), since a controller moves nothing by itself.
    /// </summary>
    public sealed class CharacterPusher : MonoBehaviour
    {
        void OnControllerColliderHit(ControllerColliderHit hit)
        {
            var body = hit.collider.attachedRigidbody;
            // Static pieces and kinematic bodies stay put, and a steep downward hit is the player
            // standing on the body rather than walking into it.
            if (body == null || body.isKinematic || hit.moveDirection.y < -0.3f) return;
            // Sideways at a walking push of 2 units a second; the body keeps its own fall.
            body.linearVelocity = new Vector3(hit.moveDirection.x * 2f, body.linearVelocity.y, hit.moveDirection.z * 2f);
        }
    }
}
