using Interaction;
using UnityEngine;

namespace Physical
{
    public class MeleeInteraction : HeldItemInteraction
    {
        public bool IsLocallyRecovering => false;
        public bool CanMountedStrike(InteractionController controller) => false;
        public void ServerConsumeMountedHit(InteractionController controller) { }
        public void ServerSteerAim(InteractionController controller, uint actionId, Vector3 origin, Vector3 direction, double viewTick) { }
        public void BeginLocalSwing(uint actionId) { }
        public void ServerPrepareAim(uint actionId) { }
    }
}
