/*
 * Turns a lashing hook into an instant interaction that forwards its index to the owning deck
 * grid. The grid decides validity through CanUse and applies the choice through Choose on the
 * server.
 */
namespace Pirateers
{
    using Interaction;
    using PurrNet;
    using UnityEngine;
    using UnityEngine.Scripting;

    [Preserve]
    public sealed class PirateersLashingNode : NetworkInteraction
    {
        public PirateersCargoGrid grid;
        public int index;
        public LineRenderer highlight;

        public override InteractionChannel Channel => InteractionChannel.Main;
        public override InteractionMode Mode => InteractionMode.Instant;
        public override bool AcceptsTriggerHits => true;
        public override string Prompt => "Lash · 1 m per hook / 4 m per square · X: cancel unfinished rope";
        /// <summary>
        /// Being actionable only needs a grid, and every per-player rule lives in the grid's
        /// CanUse.
        /// </summary>
        public override bool IsActionable => grid;

        protected override bool CanInteractWith(InteractionController player, out string reason)
        {
            // This reason survives only when grid is null, because CanUse overwrites it otherwise.
            reason = "Missing deck grid.";
            return grid && grid.CanUse(player, index, out reason);
        }

        protected override void OnInteractionCompleted(InteractionController player)
        {
            // The choice runs only on the server, so clients never change the grid's state
            // locally.
            if (isServer && grid) grid.Choose(player, index);
        }
    }
}
