/*
 * Draws the local player's world-space objective markers every frame, after other updates have
 * run. LateUpdate wraps all placements between the presenter's Begin and End calls. It exits early
 * when there is no session or camera, during a transition, or while the local player's station is
 * the delivery clerk. It labels accepted intact cargo, the departure point, contract offers,
 * purchasable actions, the treasure unload spot, lit fuses and incapacitated swimmers, choosing a
 * colour and a one-character glyph for each. Action objects are rescanned on a half-second timer
 * rather than every frame.
 */
using System.Collections.Generic; using Interaction; using Physical; using Player; using UnityEngine; using UnityEngine.UI;
namespace Pirateers {
public sealed class PirateersObjectives : MonoBehaviour {
    public RectTransform markerPrototype;
    public static readonly Color Blue = new Color(.35f,.78f,1,1);
    /// <summary>
    /// actions caches the last scene scan, and nextRefresh holds the unscaled time when the next
    /// scan is due.
    /// </summary>
    ObjectiveMarkerPresenter view; PirateersAction[] actions = System.Array.Empty<PirateersAction>(); float nextRefresh;
    /// <summary>
    /// The prototype is deactivated after the presenter is built from it.
    /// </summary>
    void Awake() { view = new ObjectiveMarkerPresenter(transform, markerPrototype); if (markerPrototype) markerPrototype.gameObject.SetActive(false); }
    /// <summary>
    /// Offers show only while docked at Nassau and only if the run has not failed.
    /// </summary>
    public static bool OfferVisible(PirateersPhase phase, bool failed) => phase == PirateersPhase.AtNassau && !failed;
    void LateUpdate() {
        var session = PirateersSessionState.Current; var camera = NetworkPlayer.LocalViewCamera; view.Begin();
        // End is called on every exit path so that each Begin stays paired with an End.
        if (!session || !camera || session.IsTransitioning) { view.End(); return; }
        // If several live players report ownership, the last one in the list is used.
        NetworkPlayer local = null; foreach (var p in NetworkPlayer.LivePlayers) if (p && p.isOwner) local = p;
        if (local && local.GetComponent<InteractionController>().CurrentStation is PirateersDeliveryClerk) { view.End(); return; }
        var held = local ? local.GetComponent<InteractionController>().HeldItem : null;
        foreach (var marker in PirateersMissionMarker.Live) {
            if (!marker) continue; var cargo = marker.GetComponent<PirateersCargo>();
            if (cargo) {
                // Cargo is skipped when it is not accepted, already delivered, at zero integrity,
                // or in the local player's active slot.
                if (!cargo.accepted.value || cargo.Delivered || cargo.integrity.value <= 0 || (local && local.GetComponent<InteractionController>().IsActiveSlotItem(cargo.GetComponent<PhysicalItem>()))) continue;
                string label = cargo.kind + " · " + cargo.integrity.value.ToString("0") + "%"; var colour = session.Board ? session.Board.OfferColor(cargo.offerIndex.value) : Blue;
                // Cargo with a lit fuse is left out here; the red fuse pass further down draws it
                // instead.
                var explosive = cargo.GetComponent<PirateersExplosiveCargo>(); if (explosive && explosive.fuseEnds.value > 0) continue;
                // The glyph is W for either wine, S for either sugar, O for turkey, C for cake and
                // P for everything else.
                view.Place(camera, cargo.transform.position + Vector3.up * .8f, label, .06f, colour, explosive && explosive.fuseEnds.value > 0 ? "!" : cargo.kind is PirateersCargoKind.Wine or PirateersCargoKind.HeavyWine ? "W" : cargo.kind is PirateersCargoKind.Sugar or PirateersCargoKind.HeavySugar ? "S" : cargo.kind == PirateersCargoKind.Turkey ? "O" : cargo.kind == PirateersCargoKind.Cake ? "C" : "P");
            } else if (marker.departure) {
                // This marker appears only during Loading. When departure is allowed it shows the
                // hold prompt; otherwise the blocking reason is turned into a short instruction.
                if (session.phase.value == PirateersPhase.Loading) { bool ready = session.CanDepart(false, out string reason); view.Place(camera, marker.transform.position + Vector3.up * .8f, ready ? "DEPART · HOLD" : DepartureLabel(reason), .06f, Blue, ready ? ">" : "!"); }
            } else if (marker.offer) {
                if (OfferVisible(session.phase.value, session.Run && session.Run.failed.value)) view.Place(camera, marker.transform.position + Vector3.up, session.Board ? session.Board.Description(marker.offerIndex) : "CONTRACT", .06f, session.Board ? session.Board.OfferColor(marker.offerIndex) : Blue, "!");
            }
        }
        // The scene-wide search runs at most every half second of unscaled time.
        if (Time.unscaledTime >= nextRefresh) { actions = FindObjectsByType<PirateersAction>(FindObjectsSortMode.None); nextRefresh = Time.unscaledTime + .5f; }
        // Return gets a label only once Settled, and BuyRope only at Nassau with zero ropes. Any
        // other action yields null and is not drawn.
        foreach (var action in actions) if (action) { string label = action.action == PirateersActionKind.Return && session.phase.value == PirateersPhase.Settled ? session.CanDepart(true, out string reason) ? "RETURN · HOLD" : DepartureLabel(reason) : action.action == PirateersActionKind.BuyRope && session.phase.value == PirateersPhase.AtNassau && session.ropes.value == 0 ? "RESUPPLY · ROPE" : null; if (label != null) view.Place(camera, action.transform.position + Vector3.up, label, .06f, Blue, "$"); }
        // The unload prompt is placed at a fixed world point, not on an object.
        var treasury = session.GetComponent<PirateersTreasury>(); if (session.phase.value == PirateersPhase.AtNassau && treasury && treasury.pending.value) view.Place(camera, new Vector3(8, 2, 11), "UNLOAD TREASURE / CASH OUT", .06f, Blue, "$");
        // The remaining fuse is fuseEnds minus PirateersWater.Seconds, clamped at zero and shown
        // to one decimal. For example, 42.0 minus 39.5 shows "2.5". This pass compares against the
        // held item, not the active slot.
        foreach (var marker in PirateersMissionMarker.Live) if (marker && marker.TryGetComponent(out PirateersCargo cargo) && cargo.accepted.value && !cargo.Delivered && cargo.integrity.value > 0 && held != cargo.GetComponent<PhysicalItem>() && cargo.TryGetComponent(out PirateersExplosiveCargo explosive) && explosive.fuseEnds.value > 0) view.Place(camera, cargo.transform.position + Vector3.up * .8f, "! FUSE " + Mathf.Max(0, (float)(explosive.fuseEnds.value - PirateersWater.Seconds)).ToString("0.0"), .06f, Color.red, "!");
        // Covers every live, non-dead player whose swimmer is incapacitated, including the local
        // player, and shows the rescue value in whole seconds.
        foreach (var player in NetworkPlayer.LivePlayers) if (player && !player.IsDead && player.TryGetComponent(out PirateersSwimmer swimmer) && swimmer.Incapacitated) view.Place(camera, player.transform.position + Vector3.up * 1.7f, "RESCUE · " + swimmer.rescue.value.ToString("0") + "s", .06f, new Color(1, .4f, .3f), "!");
        view.End();
    }
    /// <summary>
    /// Matching is case-sensitive and stops at the first hit, in the order anchor, harpoon, crew,
    /// box. A reason containing both "crew" and "box" therefore yields GATHER CREW.
    /// </summary>
    public static string DepartureLabel(string reason) => reason.Contains("anchor") ? "STOW ANCHOR" : reason.Contains("harpoon") ? "RECOVER / RELEASE HARPOON" : reason.Contains("crew") ? "GATHER CREW" : reason.Contains("box") ? "LOAD CARGO" : "DEPART · CHECK REQUIREMENTS";
}
}
