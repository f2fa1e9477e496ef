/*
 * Runs a two-handed, 0.75-second hold on the main channel that is offered only while the rope's
 * anchor sits in its socket. When the hold completes on the server, the installed anchor is handed
 * to the player through the rope's Uninstall.
 */
using Interaction;
using PurrNet;
using PurrNet.Packing;
using PurrNet.Transports;
using UnityEngine;
using UnityEngine.Scripting;

namespace Pirateers
{
    [PreserveAttribute]
    public sealed class PirateersAnchorRemoval : PirateersDeckInteraction
    {
        public PirateersAnchorRope rope;
        public override InteractionChannel Channel => InteractionChannel.Main;
        public override bool IsActionable => rope && rope.Stowed;
        public override InteractionMode Mode => InteractionMode.Hold;
        public override float Duration => 0.75f;
        public override int RequiredHands => 2;
        public override string Prompt => "Hold F + click to remove installed anchor for swapping";

        /// <summary>
        /// IsActionable is checked again at completion because the anchor can leave its socket
        /// while the hold is in progress.
        /// </summary>
        protected override void OnInteractionCompleted(InteractionController player) { if (isServer && IsActionable) rope.Uninstall(player); }
        }
}
