using Interaction;

namespace Pirateers
{
    /// <summary>
    /// The harpoon's recovery line: Tie fits a rope from the session's stock to the loaded bolt;
    /// Release unties a line not yet fired, or cuts one that is out.
    /// </summary>
    public sealed class PirateersHarpoonLineAction : NetworkInteraction
    {
        public PirateersHarpoon gun;
        public PirateersHarpoonLineActionKind action;

        PirateersHarpoon Gun => gun ? gun : GetComponentInParent<PirateersHarpoon>();
        public override InteractionMode Mode => action == PirateersHarpoonLineActionKind.Tie ? InteractionMode.Hold : InteractionMode.Instant;
        public override float Duration => action == PirateersHarpoonLineActionKind.Tie ? PirateersMechanismRules.TieSeconds : base.Duration;
        public override string Prompt => action == PirateersHarpoonLineActionKind.Tie ? "Tie recovery line to bolt"
            : Gun && Gun.activeBolt.value ? "Cut harpoon line" : "Untie recovery line";
        public override bool IsActionable => base.IsActionable && Gun && (action == PirateersHarpoonLineActionKind.Tie
            ? Gun.loaded.value && !Gun.lineFitted.value && !Gun.IsOccupied : Gun.lineFitted.value);

        protected override bool CanInteractWith(InteractionController player, out string reason)
        {
            var session = PirateersSessionState.Current;
            reason = !IsActionable ? "Not available."
                : action == PirateersHarpoonLineActionKind.Tie && (!session || session.ropes.value <= 0) ? "No ropes remaining."
                : "";
            return reason.Length == 0;
        }

        protected override void OnInteractionCompleted(InteractionController player)
        {
            // The server checks again because the gun may have changed since the player started.
            if (!isServer || !CanInteractWith(player, out _)) return;
            if (action == PirateersHarpoonLineActionKind.Tie) Gun.Tie();
            else if (Gun.activeBolt.value) Gun.Release();
            else Gun.Untie();
        }
    }
}
