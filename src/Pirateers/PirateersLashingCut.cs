/*
 * Places a cut-rope interaction over one square of a 2x2 cargo grid and follows that square each
 * frame. It is actionable only while the grid's occupied bitmask has that square's bit set. The
 * grid decides whether a player may cut, and only the server runs the cut. LateUpdate moves the
 * point above any crate on the square and shows the collider and icon only while a cut is
 * possible.
 */
namespace Pirateers
{
    using Interaction;
    using Physical;
    using PurrNet;
    using UnityEngine;
    using UnityEngine.Scripting;

    [Preserve]
    public sealed class PirateersLashingCut : NetworkInteraction
    {
        public PirateersCargoGrid grid;
        public int square;
        public Transform icon;

        public override InteractionMode Mode => InteractionMode.Instant;
        public override InteractionChannel Channel => InteractionChannel.Main;

        public override bool AcceptsTriggerHits => true;

        /// <summary>
        /// Bit n of the occupied mask stands for square n, so square 2 tests mask &amp; 4. Squares
        /// outside 0–3 are rejected before shifting.
        /// </summary>
        public override bool IsActionable =>
            grid && square >= 0 && square < 4 &&
            (grid.occupied.value & (1 << square)) != 0;

        public override string TargetDisplayName => "Secured rope";
        public override string Prompt => "Cut rope with cutlass";

        protected override bool CanInteractWith(InteractionController player, out string reason)
        {
            // This reason is reported only when grid is missing, because CanCut overwrites it
            // whenever it is called.
            reason = "Missing cargo grid.";
            return grid && grid.CanCut(player, square, out reason);
        }

        protected override void OnInteractionCompleted(InteractionController player)
        {
            // Completion can fire on clients too, but only the server runs the cut so the grid's
            // synced state has one writer.
            if (isServer && grid) grid.Cut(player, square);
        }

        private void LateUpdate()
        {
            if (!grid || square < 0 || square >= 4) return;

            // Squares form a 2x2 layout centred on the grid. Square 3 gives x = z = +0.5 *
            // spacing, and square 0 gives -0.5 * spacing on both axes.
            float x = (square % 2 - .5f) * grid.spacing;
            // Integer division picks the row, so square 2 gives x = -0.5 and z = +0.5 times
            // spacing.
            float z = (square / 2 - .5f) * grid.spacing;
            Vector3 local = new(x, .25f, z);

            // A temporary tower follows its head instead of pretending to sit on deck.
            PhysicalItem crate = grid.slots[square] ? grid.slots[square].Occupant : null;
            // The target sits 0.2 above the top of the crate's collider bounds, measured in grid
            // space. The 0.25 deck height is a floor, so a short crate never pulls the point down.
            if (crate && crate.TryGetComponent(out Collider bound))
                local.y = Mathf.Max(local.y,
                    grid.transform.InverseTransformPoint(bound.bounds.center + Vector3.up * bound.bounds.extents.y).y + .2f);
            transform.position = grid.transform.TransformPoint(local);

            // Turning the collider off on an empty square stops trigger hits from finding a rope
            // that cannot be cut.
            if (TryGetComponent(out Collider collider)) collider.enabled = IsActionable;
            if (icon)
            {
                icon.gameObject.SetActive(IsActionable);
                Camera camera = Camera.main;
                // The icon copies the camera's rotation so it always faces the viewer.
                if (camera) icon.rotation = camera.transform.rotation;
            }
        }
    }
}
