using PurrNet;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Player
{
    public class PlayerMotor : NetworkBehaviour
    {
        public bool InputActive => true;
        public bool ExternalInputLocked => false;
        public bool IsEmoteWheelOpen => false;
        public Vector3 PlanarVelocity => Vector3.zero;
        public float YawDegreesPerSecond => 0;
        public bool JumpedThisFrame => false;
        public bool IsGrounded => false;
        public Transform MovingSurface => null;
        public InputAction GetAction(string name) => null;
        public void QueueDismountJump(Vector3 velocity) { }
        public void QueueDismountLaunch(Vector3 velocity) { }
        public void AddExternalPush(Vector3 velocity) { }
        public void InheritSurfaceVelocity(Vector3 velocity) { }
        public void ResetMovingSurfaceTracking() { }
        internal void ServerTeleport(Vector3 position, Quaternion rotation, bool keepVelocity) => transform.SetPositionAndRotation(position, rotation);
    }
}
