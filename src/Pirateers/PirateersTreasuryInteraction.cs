/*
 * Gives players a two-second secondary hold that forces a pending treasure cashout to finish at
 * Nassau, abandoning any treasure not yet delivered. The hold is offered only in the AtNassau
 * phase, outside transitions, and while the session's treasury is pending. On completion the
 * server checks again before calling Finish.
 */
using Interaction;
using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;

namespace Pirateers
{
    [Preserve]
    public sealed class PirateersTreasuryInteraction : NetworkInteraction
    {
        public override InteractionChannel Channel => InteractionChannel.Secondary;
        public override InteractionMode Mode => InteractionMode.Hold;
        public override float Duration => 2f;
        public override string Prompt => "Finish voyage cashout · abandon unsold treasure";

        protected override bool CanInteractWith(InteractionController player, out string reason)
        {
            PirateersSessionState state = PirateersSessionState.Current;
            // The comparison with true makes a missing treasury count as nothing pending.
            bool valid = state && state.phase.value == PirateersPhase.AtNassau
                && !state.IsTransitioning && state.GetComponent<PirateersTreasury>()?.pending.value == true;
            reason = valid ? "" : "No treasure cashout pending.";
            return valid;
        }

        protected override void OnInteractionCompleted(InteractionController player)
        {
            // Checking again on completion covers state that changed during the hold. It also
            // ensures Current and its treasury exist before use.
            if (isServer && CanInteractWith(player, out _))
                PirateersSessionState.Current.GetComponent<PirateersTreasury>().Finish();
        }
    }
}
