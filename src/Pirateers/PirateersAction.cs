/*
 * Pirateers session actions as a network interaction. Each instance holds one kind and turns a
 * completed use into a call on the current session or, for Board, on the player's swimmer. Mode,
 * prompt and availability all switch on that kind. CanInteractWith both gates use and fills the
 * reason shown on refusal. OnInteractionCompleted runs that check again on the server before
 * acting, so each check also guards the server-side call. Harpoon line action kinds are declared
 * alongside.
 */
using Gameplay;
using PurrNet;
using PurrNet.Packing;
using UnityEngine;

namespace Pirateers
{
    public enum PirateersActionKind
    {
        Accept,
        Depart,
        Finish,
        Return,
        BuyRope,
        Board
    }

    /// <summary>
    /// A fixed point of the session: the contract board, the dockmaster, the voyage chart, the
    /// rope supplies and the ship's boarding point. Using it calls the session (or, for Board,
    /// the swimmer) for its kind.
    /// </summary>
    public sealed class PirateersAction : Interaction.NetworkInteraction
    {
        /// <summary>
        /// Set per instance; picks the prompt, the mode, which checks apply and which session
        /// method runs on completion.
        /// </summary>
        public PirateersActionKind action;

        /// <summary>Departing and returning are held; everything else is a click.</summary>
        public override Interaction.InteractionMode Mode => action is PirateersActionKind.Depart or PirateersActionKind.Return
            ? Interaction.InteractionMode.Hold : Interaction.InteractionMode.Instant;
        /// <summary>
        /// Only BuyRope reads the session, and only when the session and its config both exist;
        /// otherwise it shows the bare text. Unlisted kinds, Board among them, show "Climb aboard".
        /// Example: ropePrice 5 with 2 ropes held reads "Buy a rope · 5 coins · 2 held".
        /// </summary>
        public override string Prompt
        {
            get
            {
                var session = PirateersSessionState.Current;
                return action switch
                {
                    PirateersActionKind.Accept => "Accept contract",
                    PirateersActionKind.Depart => "Depart for the voyage",
                    PirateersActionKind.Finish => "Finish delivery",
                    PirateersActionKind.Return => "Return to Nassau",
                    PirateersActionKind.BuyRope => session && session.config
                        ? $"Buy a rope · {session.config.ropePrice} coins · {session.ropes.value} held" : "Buy a rope",
                    _ => "Climb aboard"
                };
            }
        }

        /// <summary>
        /// An empty reason means allowed. Every branch leaves reason either as a message or as
        /// string.Empty, and the result is just reason.Length == 0.
        /// </summary>
        protected override bool CanInteractWith(Interaction.InteractionController player, out string reason)
        {
            if (action == PirateersActionKind.Board)
            {
                // Boarding is the swimmer's; it also works at an island encounter without a session.
                var swimmer = player.GetComponent<PirateersSwimmer>();
                // Needs a PirateersSwimmer on the player that can board the ship found up the
                // hierarchy. A player without a swimmer fails with the recovery-point message.
                reason = swimmer && swimmer.CanBoard(GetComponentInParent<PirateersShip>()) ? string.Empty
                    : "Swim to the open stern recovery point to climb aboard.";
                return reason.Length == 0;
            }
            var session = PirateersSessionState.Current;
            // Every other kind needs a current session that is not transitioning. Returning early
            // here keeps the session reads below from running on a missing session.
            reason = !session ? "No voyage in progress." : session.IsTransitioning ? "The crew is already travelling." : string.Empty;
            if (reason.Length > 0) return false;
            var phase = session.phase.value;
            // A missing Run counts as not failed.
            var failed = session.Run && session.Run.failed.value;
            switch (action)
            {
                case PirateersActionKind.Accept:
                    // A failed run is checked before the phase, so its message wins even outside
                    // AtNassau.
                    reason = failed ? "Blackbeard's Tribute was missed. Restart the run."
                        : phase != PirateersPhase.AtNassau ? "A contract is already under way." : string.Empty;
                    break;
                case PirateersActionKind.Depart:
                    // CanDepart writes the reason itself. Its flag is false for departing and true
                    // for returning.
                    session.CanDepart(false, out reason);
                    break;
                case PirateersActionKind.Finish:
                    // Finish needs the Delivering phase and is refused while session.Delivery is
                    // set.
                    reason = phase != PirateersPhase.Delivering ? "Reach the delivery island first."
                        : session.Delivery ? "The clerk inspects this delivery." : string.Empty;
                    break;
                case PirateersActionKind.Return:
                    session.CanDepart(true, out reason);
                    break;
                case PirateersActionKind.BuyRope:
                    // Allowed only at AtNassau or Loading, and only if PirateersRules.BuyRope
                    // accepts the wallet, rope count and price; its two out results are discarded
                    // here. Example: ropePrice 5 refused reads "A rope costs 5 coins."
                    reason = phase is not (PirateersPhase.AtNassau or PirateersPhase.Loading) ? "Ropes are sold in the harbour."
                        : !PirateersRules.BuyRope(session.wallet.value, session.ropes.value, session.config.ropePrice, out _, out _)
                            ? $"A rope costs {session.config.ropePrice} coins." : string.Empty;
                    break;
            }
            return reason.Length == 0;
        }

        /// <summary>
        /// Server only. Because the repeated check needs a swimmer that can board, the GetComponent
        /// on the Board path finds one. For the same reason, the session read below is present and
        /// not transitioning.
        /// </summary>
        protected override void OnInteractionCompleted(Interaction.InteractionController player)
        {
            // Checked again on completion: a held departure may have become invalid meanwhile.
            if (!isServer || !CanInteractWith(player, out _)) return;
            if (action == PirateersActionKind.Board) { player.GetComponent<PirateersSwimmer>().ServerBoard(GetComponentInParent<PirateersShip>()); return; }
            var session = PirateersSessionState.Current;
            switch (action)
            {
                case PirateersActionKind.Accept:
                    // A contract board slot carries the marker of the offer it stands for.
                    var marker = GetComponent<PirateersMissionMarker>();
                    // Uses the marker's offerIndex only when both the marker and its offer exist;
                    // otherwise it accepts offer 0.
                    session.AcceptJob(marker && marker.offer ? marker.offerIndex : 0);
                    break;
                case PirateersActionKind.Depart: session.Depart(); break;
                case PirateersActionKind.Finish: session.FinishDelivery(); break;
                case PirateersActionKind.Return: session.Return(); break;
                case PirateersActionKind.BuyRope: session.BuyRope(); break;
            }
        }
    }

    /// <summary>
    /// Tie or Release for a harpoon line; int-backed, like PirateersActionKind.
    /// </summary>
    public enum PirateersHarpoonLineActionKind
    {
        Tie,
        Release
    }
}
