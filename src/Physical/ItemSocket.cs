using System;
using Interaction;
using PurrNet;
using UnityEngine;

namespace Physical
{
    /// <summary>
    /// A place one item sits in, held still at the snap point. A player holding an item it accepts
    /// places it; a player with free hands takes an unlocked occupant.
    /// </summary>
    public class ItemSocket : NetworkInteraction
    {
        public Transform snapPoint;
        [Tooltip("Definitions that fit; none means any item fits.")]
        public PhysicalItemDefinition[] accepted = Array.Empty<PhysicalItemDefinition>();
        public SyncVar<PhysicalItem> occupant = new();
        public SyncVar<bool> locked = new();

        public PhysicalItem Occupant => occupant.value;
        /// <summary>A locked socket keeps its occupant and takes no other.</summary>
        public bool IsLocked => locked.value;
        public Transform SnapPoint => snapPoint ? snapPoint : transform;
        public override string Prompt => Occupant ? "Take" : "Place";
        public override InteractionMode Mode => InteractionMode.Instant;

        public void SetLocked(bool locked) => this.locked.value = locked;

        /// <summary>Free, unlocked, and the item is one of the accepted definitions (or any when none are set).</summary>
        public bool Accepts(PhysicalItem item)
        {
            if (!item || Occupant || IsLocked) return false;
            if (accepted == null || accepted.Length == 0) return true;
            return Array.IndexOf(accepted, item.Definition) >= 0;
        }

        /// <summary>Offered while the player holds an item that fits, or there is an unlocked occupant to take.</summary>
        public bool OffersFocus(InteractionController controller)
        {
            if (!controller) return false;
            PhysicalItem held = controller.HeldItem;
            return held ? Accepts(held) : Occupant && !IsLocked;
        }

        /// <summary>Takes the item from whoever holds it and holds it still at the placement pose.</summary>
        public bool ServerPlace(PhysicalItem item)
        {
            if (!isServer || !Accepts(item)) return false;
            item.ServerEnterSocket(this);
            occupant.value = item;
            return true;
        }

        /// <summary>Lets the occupant go; it is free and physical again.</summary>
        public void ServerRelease(PhysicalItem item)
        {
            if (!isServer || !item || Occupant != item) return;
            occupant.value = null;
            item.ServerLeaveSocket(this);
        }

        public Pose PlacementPose(PhysicalItem item) => new Pose(SnapPoint.position, SnapPoint.rotation);

        protected override bool CanInteractWith(InteractionController player, out string reason)
        {
            PhysicalItem held = player.HeldItem;
            if (held)
            {
                reason = Accepts(held) ? string.Empty : Occupant ? "Already taken." : IsLocked ? "Locked." : "It does not fit here.";
                return reason.Length == 0;
            }
            if (Occupant) return Occupant.CanInteractAt(player, Occupant.InteractionPosition, out reason);
            reason = "Nothing to take.";
            return false;
        }

        protected override void OnInteractionCompleted(InteractionController player)
        {
            if (!isServer) return;
            PhysicalItem held = player.HeldItem;
            if (held) ServerPlace(held);
            else if (Occupant && !IsLocked) Occupant.ServerPickup(player);
        }

        protected override void OnDespawned()
        {
            if (isServer && Occupant) ServerRelease(Occupant);
            base.OnDespawned();
        }
    }
}
