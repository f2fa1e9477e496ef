using Interaction;
using UnityEngine;

namespace Pirateers
{
    /// <summary>
    /// The fairlead on one side of the bow: a player carrying the rope's anchor lets it go over
    /// the side here, and the chain then runs out through this fairlead.
    /// </summary>
    public sealed class PirateersAnchorDrop : NetworkInteraction
    {
        public PirateersAnchorRope rope;

        public override InteractionChannel Channel => InteractionChannel.Main;
        public override InteractionMode Mode => InteractionMode.Instant;
        public override string Prompt => "Drop anchor over the side";
        public override bool IsActionable => base.IsActionable && rope && rope.load.value && !rope.Stowed;

        protected override bool CanInteractWith(InteractionController player, out string reason)
        {
            reason = player.HeldItem && player.HeldItem == rope.load.value.GetComponent<Physical.PhysicalItem>() ? string.Empty : "Carry the anchor here.";
            return reason.Length == 0;
        }

        protected override void OnInteractionCompleted(InteractionController player)
        {
            if (!isServer || !IsActionable || !CanInteractWith(player, out _)) return;
            var anchor = player.HeldItem;
            // The nearer fairlead becomes the one the chain runs through (-1 port, 1 starboard).
            rope.side.value = rope.port && (!rope.starboard || Vector3.Distance(transform.position, rope.port.position) <= Vector3.Distance(transform.position, rope.starboard.position)) ? -1 : 1;
            anchor.ServerDrop(player);
            // The anchor leaves half a metre outboard of the fairlead, moving with the ship.
            var outboard = rope.ship ? rope.ship.transform.right * rope.side.value : Vector3.zero;
            anchor.ServerTeleport(rope.Fairlead + outboard * .5f, anchor.transform.rotation);
            var body = anchor.GetComponent<Rigidbody>();
            if (body && !body.isKinematic) body.linearVelocity = rope.ship ? rope.ship.PointVelocity(body.position) : Vector3.zero;
        }
    }
}
