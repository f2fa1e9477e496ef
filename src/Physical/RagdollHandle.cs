using Interaction;
using UnityEngine;

namespace Physical
{
    public class RagdollHandle : NetworkInteraction
    {
        public bool IsPlayerCarry => false;
        public static Vector3 AnchorVelocity(Vector3 planar, float yaw, Vector3 offset) => planar;
        public void BeginOwnerDrag(InteractionController controller, ushort subTargetId, Vector3 localHitPoint, uint actionId) { }
    }
}
