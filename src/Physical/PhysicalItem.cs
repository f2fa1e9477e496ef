using System.Collections.Generic;
using Interaction;
using PurrNet;
using UnityEngine;

namespace Physical
{
    public class PhysicalItem : NetworkInteraction
    {
        public static IReadOnlyCollection<PhysicalItem> LiveItems => null;
        public PhysicalItemDefinition Definition => null;
        public PhysicalItemState State => PhysicalItemState.Free;
        public int HolderCount => 0;
        public InteractionController PrimaryHolder => null;
        public ItemSocket Socket => null;
        public HeldItemInteraction HeldInteraction => null;
        public bool IsPoseDriven => false;
        public bool IsPredicting => false;
        public bool CanThrowNow => false;
        public bool IsHeldBy(InteractionController controller) => false;
        public void BeginOwnerDrag(InteractionController controller, Vector3 hitPoint, uint actionId) { }
        public void PredictCarriedBy(InteractionController controller, float seconds, uint actionId) { }
        public void PredictReleased(float seconds) { }
        public void CancelPredictedCarry() { }
        public void BeginOwnerThrow(Ray ray, float seconds, uint actionId, InteractionController controller) { }
        public void EndOwnerThrow() { }
        public void ServerRecordPickupAction(uint actionId, InteractionController controller) { }
        public bool ServerPickup(InteractionController controller) => false;
        public void ServerDrop(InteractionController controller) { }
        public void ServerThrow(InteractionController controller, float seconds, Ray aim, uint actionId) { }
        public void ServerUnsocket() { }
        public void ServerSetShopLocked(bool locked) { }
        public void ServerMarkShopPurchased() { }
        public void ServerReturnToShopDisplay(Vector3 position, Quaternion rotation) { }
        public void ServerTeleport(Vector3 position, Quaternion rotation) { }
        public void ServerPrepareForDespawn() { }
    }
}
