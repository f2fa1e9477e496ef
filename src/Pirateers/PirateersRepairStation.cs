/*
 * Lets one player patch a leaking hull section by hammering four nails into a plank, and lets
 * teammates tow or revive an incapacitated swimmer. Completing the repair interaction on the
 * server reserves the player's wood, records a standing pose in synced variables and seats the
 * player at the station. The seated client's Update moves a pointer with look input and sends
 * clicks through WorkServerRpc. The server marks the nearest unstruck nail in a bitmask, and once
 * all four are set it consumes one wood, seals the section and releases the player. Update also
 * runs on every peer to follow the leak and draw visuals from synced state, and on the server it
 * ejects a worker who loses the leak, the tools or consciousness.
 */
using PlayerInput = UnityEngine.InputSystem.PlayerInput;
using Debugging;
using Interaction;
using PurrNet;
using PurrNet.Modules;
using PurrNet.Packing;
using Settings;
using UnityEngine.InputSystem;
using UnityEngine.Scripting;
using Player;
using UnityEngine;

namespace Pirateers
{
    [Preserve]
    public sealed class PirateersRepairStation : PirateersMountedStation, IStationPrimaryInput, IStationControlInput, IStationPointer
    {
        /// <summary>
        /// The section index is used for hull.sections, leakPoints and leakNormals; an out-of-range
        /// index leaves the station inert, since IsActionable is false and Update returns early.
        /// </summary>
        public PirateersHull hull;
        public int section;
        public Transform board, leftGrip;
        public Transform[] nails;
        public Renderer[] boardRenderers;
        public Renderer hole;
        public LineRenderer outline, waterJet;
        /// <summary>
        /// hammered is a bitmask where bit n means nail n is driven, so 15 means all four;
        /// struckNail and struckAt record the last strike and drive the hammer animation on every
        /// peer.
        /// </summary>
        public SyncVar<int> hammered = new(), struckNail = new();
        public SyncVar<bool> patched = new();
        /// <summary>
        /// Starting far in the past keeps HammerGrip's pulse at zero until the first real strike.
        /// </summary>
        public SyncVar<double> struckAt = new(-1000);
        /// <summary>
        /// The stand pose is kept in station-local space, so it follows the station when Update
        /// moves it to the leak.
        /// </summary>
        [SerializeField] SyncVar<Vector3> stand = new();
        [SerializeField] SyncVar<Quaternion> standRotation = new(Quaternion.identity);
        /// <summary>
        /// These two are server-only; reservedWood is the exact plank found on entry, and strikes
        /// are refused if a different plank is found later.
        /// </summary>
        InteractionController worker;
        PirateersItem reservedWood;
        double lastStrike = -1000;
        /// <summary>
        /// Pointer position on the plank plane in station-local units, reset to zero at the start
        /// of each local session.
        /// </summary>
        Vector2 pointer;
        bool localActive;
        readonly Vector3[] streamPoints = new Vector3[6], outlinePoints = new Vector3[5];

        public override string LeaveNoun => "hull repair";
        public override InteractionMode Mode => InteractionMode.Instant;
        public override InteractionChannel Channel => InteractionChannel.Main;
        public override int RequiredHands => 1;
        public override bool AcceptsTriggerHits => true;
        /// <summary>
        /// A section is treated as leaking while its value is below 80.
        /// </summary>
        public override bool IsActionable => hull && section >= 0 && section < hull.sections.Length && hull.sections[section] < 80f && !IsOccupied;
        public override string Prompt => "Patch hull · hold hammer, carry repair plank";
        public bool ReservesSecondary => true;
        public string ControlHint => "LMB: hammer the nail under cursor · WASD / X: cancel and keep plank";
        /// <summary>
        /// z .07 places the cursor just in front of the nail heads, which sit at .045.
        /// </summary>
        public Vector3 PointerWorldPosition => transform.TransformPoint(new(pointer.x, pointer.y, .07f));

        /// <summary>
        /// Look input is swallowed here; Update reads the Look action directly to move the pointer
        /// instead.
        /// </summary>
        public Vector2 FilterLook(Vector2 input) => Vector2.zero;

        public override Transform SeatAnchor
        {
            get
            {
                if (seatAnchor)
                {
                    // The seat is rewritten from the synced pose on every read, so each peer
                    // places the worker identically.
                    seatAnchor.localPosition = stand.value;
                    seatAnchor.localRotation = standRotation.value;
                }
                return base.SeatAnchor;
            }
        }
        public override Transform CameraAnchor
        {
            get
            {
                if (!cameraAnchor) return null;
                // The camera sits 1.35 above and .08 behind the stand and looks back at the
                // station centre.
                cameraAnchor.position = SeatAnchor.position + transform.up * 1.35f - transform.forward * .08f;
                cameraAnchor.rotation = Quaternion.LookRotation(transform.position - cameraAnchor.position, transform.up);
                return cameraAnchor;
            }
        }
        /// <summary>
        /// Only nails 0 to 3 set a bit, e.g. mask 5 with nail 1 gives 7, while nail 4 leaves 5
        /// unchanged.
        /// </summary>
        public static int StrikeMask(int mask, int nail) => nail is >= 0 and < 4 ? mask | 1 << nail : mask;
        public Vector3 NailPoint(int i)
        {
            // Even indices are on the left and odd on the right; indices 0 and 1 are low and 2 and
            // 3 high, so nail 3 is at (.33, .065).
            return transform.TransformPoint(new((i % 2 == 0 ? -.33f : .33f), (i / 2 == 0 ? -.065f : .065f), .045f));
        }
        public Vector3 HammerGrip
        {
            get
            {
                var age = (float)(PirateersWater.Seconds - struckAt.value);
                // A half sine over 0.3 s: zero at the strike, 1 at 0.15 s, and back to zero, so
                // the hammer swings toward the nail and returns.
                var pulse = age >= 0 && age < .3f ? Mathf.Sin(age / .3f * Mathf.PI) : 0;
                return Vector3.Lerp(transform.TransformPoint(new(.26f, -.08f, .38f)), NailPoint(Mathf.Clamp(struckNail.value, 0, 3)) + transform.forward * .16f, pulse);
            }
        }
        /// <summary>
        /// Both a valid hammer in hand and a wood item found on the player are required.
        /// </summary>
        bool HasTools(InteractionController p) => p && PirateersSupplies.Valid(p.HeldItem ? p.HeldItem.GetComponent<PirateersItem>() : null, PirateersItemKind.Hammer) && PirateersSupplies.Find(p, PirateersItemKind.Wood);
        protected override bool CanInteractWith(InteractionController player, out string reason)
        {
            var session = PirateersSessionState.Current;
            // The first failing check supplies the message; an empty reason means the interaction
            // is allowed.
            reason = !IsActionable ? "No open leak, or repair in use."
            : !player || player.CurrentStation || player.DraggedItem || !HasTools(player) ? "Hold a paid hammer and stow a repair plank."
            : session && session.IsTransitioning ? "Travelling."
            : "";
            return reason.Length == 0;
        }
        protected override void OnInteractionCompleted(InteractionController p)
        {
            // The check is repeated on the server, because the player's state may have changed
            // since the client evaluated it.
            if (!isServer || !CanInteractWith(p, out _)) return;
            worker = p; reservedWood = PirateersSupplies.Find(p, PirateersItemKind.Wood);
            hammered.value = 0;
            occupant.value = p.OwnerId;
            // The stand is .65 out from the leak at the player's own height, facing back toward
            // the hull.
            var outside = transform.position + transform.forward * .65f;
            outside.y = p.transform.position.y;
            stand.value = transform.InverseTransformPoint(outside);
            standRotation.value = Quaternion.Inverse(transform.rotation) * Quaternion.LookRotation(-transform.forward, Vector3.up);
            p.ServerSetStation(this);
        }
        internal override void ServerExit(InteractionController p)
        {
            // Only the current occupant can be released.
            if (!isServer || !p || Occupant != p.OwnerId) return;
            occupant.value = null;
            p.ServerSetStation(null);
            worker = null;
            reservedWood = null;
            // Partial nailing is discarded unless the patch was finished.
            if (!patched.value) hammered.value = 0;
        }
        [ServerRpc(requireOwnership: false)]
        public void WorkServerRpc(Vector2 point, bool cancel, RPCInfo info = default)
        {
            // Only the occupant's own calls are accepted.
            if (!isServer || !Occupant.HasValue || info.sender != Occupant || !worker) return;
            if (cancel)
            {
                ServerExit(worker);
                return;
            }
            // The point bounds (.48, .18) are slightly wider than the client's pointer clamp (.47,
            // .17); strikes also need intact tools, the same reserved plank and 0.2 s since the
            // last strike.
            if (hull.sections[section] >= 80f || !float.IsFinite(point.x) || !float.IsFinite(point.y) || Mathf.Abs(point.x) > .48f || Mathf.Abs(point.y) > .18f || !HasTools(worker) || PirateersSupplies.Find(worker, PirateersItemKind.Wood) != reservedWood || PirateersWater.Seconds - lastStrike < .2) return;
            // Squared distances are compared against a .075 radius; e.g. point (.3, .05) is
            // .001125 from nail 3 and selects it, while nail 1 at .014125 is out of reach.
            var best = -1; var bestDistance = .075f * .075f;
            for (var n = 0; n < 4; n++)
            {
                // Same layout as NailPoint, in plank-plane coordinates.
                var local = new Vector2(n % 2 == 0 ? -.33f : .33f, n / 2 == 0 ? -.065f : .065f);
                var distance = (point - local).sqrMagnitude;
                if ((hammered.value & 1 << n) == 0 && distance < bestDistance) { bestDistance = distance; best = n; }
            }
            if (best < 0) return;
            lastStrike = PirateersWater.Seconds;
            struckAt.value = lastStrike;
            struckNail.value = best;
            hammered.value = StrikeMask(hammered.value, best);
            StrikeObserversRpc();
            if (hammered.value != 15) return;
            // If the plank cannot give a unit, the nails are reset and the worker leaves without
            // sealing.
            if (!reservedWood.Consume(1)) { hammered.value = 0; ServerExit(worker); return; }
            // An emptied plank item is removed rather than left at zero units.
            if (reservedWood.units.value == 0) reservedWood.DestroyItem();
            hull.Seal(section);
            patched.value = true;
            ServerExit(worker);
        }
        [ObserversRpc(runLocally: true)]
        public void StrikeObserversRpc() => PirateersMechanismAudio.Emit(transform.position, "Knot");

        void Update()
        {
            if (!hull || section < 0 || section >= hull.sections.Length) return;
            // A zero leak point is treated as unset, and the station keeps its current pose.
            if (hull.leakPoints[section] != Vector3.zero)
            {
                transform.position = hull.transform.TransformPoint(hull.leakPoints[section]);
                var outside = hull.transform.TransformDirection(hull.leakNormals[section]);
                // A near-zero normal would make LookRotation degenerate, so rotation is skipped
                // then.
                if (outside.sqrMagnitude > .1f) transform.rotation = Quaternion.LookRotation(outside, hull.transform.up);
            }
            var open = hull.sections[section] < 80f;
            // When the section starts leaking again, the server clears the old patch so the plank
            // hides and nailing restarts.
            if (isServer && open && patched.value) { patched.value = false; hammered.value = 0; }
            InteractionController me = null;
            var player = NetworkPlayer.Local;
            if (player) me = player.GetComponent<InteractionController>();
            var localWorker = me && me.CurrentStation == this; // not IsMine: repair carries one input user.
            // If the worker reference is lost, the occupancy state is cleared directly, because
            // ServerExit needs a player.
            if (isServer && IsOccupied && (!open || !worker || !HasTools(worker) || worker.GetComponent<NetworkPlayer>().IsDead || worker.GetComponent<PirateersSwimmer>() is { Incapacitated: true })) { if (worker) ServerExit(worker); else { occupant.value = null; reservedWood = null; hammered.value = 0; } }
            if (localWorker)
            {
                var hand = me.GetComponent<PirateersHandInput>();
                var motor = me.GetComponent<PlayerMotor>();
                // The first frame only resets the pointer; cancel checks start on the next frame.
                // Pause, options, movement above 0.1 or a release press all cancel.
                if (!localActive) { pointer = Vector2.zero; localActive = true; }
                else if (!motor || !motor.InputActive || PauseMenuView.IsOpen || OptionsView.Active || motor.GetAction("Move").ReadValue<Vector2>().sqrMagnitude > .01f || hand && hand.ReleasePressed) { WorkServerRpc(Vector2.zero, true); }
                else
                {
                    // Each look unit moves the pointer .0015, clamped inside the server's accepted
                    // bounds.
                    if (motor && motor.InputActive && !PauseMenuView.IsOpen && !OptionsView.Active) { pointer += motor.GetAction("Look").ReadValue<Vector2>() * .0015f; pointer.x = Mathf.Clamp(pointer.x, -.47f, .47f); pointer.y = Mathf.Clamp(pointer.y, -.17f, .17f); }
                    // Consuming the click keeps the same press from triggering other hand actions.
                    if (hand && !hand.ClicksConsumed && hand.Click(0).WasPressedThisFrame()) { hand.ConsumeClicks(); WorkServerRpc(pointer, false); }
                }
            }
            else localActive = false;
            var aimed = false;
            // The outline shows only to a free local player with tools who currently has this
            // station among their options.
            if (me && !me.CurrentStation && open && HasTools(me)) foreach (var option in me.CurrentOptions) if (ReferenceEquals(option.Target, this)) { aimed = true; break; }
            foreach (var renderer in boardRenderers) if (renderer) renderer.enabled = patched.value || IsOccupied;
            // i % 4 traces the corners (-,-), (+,-), (+,+), (-,+), and i = 4 returns to the first
            // corner to close the loop.
            if (outline) { outline.enabled = aimed; if (aimed) { for (var i = 0; i < 5; i++) outlinePoints[i] = transform.TransformPoint(new(i % 4 == 0 || i % 4 == 3 ? -.41f : .41f, i % 4 < 2 ? -.11f : .11f, .045f)); outline.SetPositions(outlinePoints); } }
            // Driven nails are sunk to z -.025; the rest stand proud at .025.
            for (var i = 0; i < nails.Length; i++) if (nails[i]) { var p = transform.InverseTransformPoint(NailPoint(i)); p.z = (hammered.value & 1 << i) != 0 ? -.025f : .025f; nails[i].localPosition = p; }
            if (hole) hole.enabled = open;
            if (waterJet)
            {
                waterJet.enabled = open;
                // A wobbling parabola: d runs 0 to .35, so the last point drops to y about -.31 at
                // z .62.
                if (open) { for (var i = 0; i < 6; i++) { var d = i * .07f; streamPoints[i] = transform.TransformPoint(new(.01f * Mathf.Sin(Time.time * 12 + i), .025f + d * .1f - 3 * d * d, .06f + d * 1.6f)); } waterJet.SetPositions(streamPoints); }
            }
        }
    }

    /// <summary>
    /// While the downed player is swimming, a continuous tow sets the rescuer; otherwise a 5 s hold
    /// revives them.
    /// </summary>
    [Preserve]
    public sealed class PirateersRescue : NetworkInteraction
    {
        PirateersSwimmer swimmer;
        void Awake() => swimmer = GetComponent<PirateersSwimmer>();
        public override string Prompt => swimmer.swimming.value ? "Tow teammate" : "Revive teammate";
        public override InteractionMode Mode => swimmer.swimming.value ? InteractionMode.Continuous : InteractionMode.Hold;
        public override float Duration => 5;
        public override int RequiredHands => 1;
        public override bool IsActionable => swimmer && swimmer.Incapacitated && !GetComponent<NetworkPlayer>().IsDead;
        /// <summary>
        /// Players cannot rescue themselves.
        /// </summary>
        protected override bool CanInteractWith(InteractionController p, out string reason) { reason = !IsActionable ? "No rescue needed." : p.gameObject == gameObject ? "A teammate must help." : ""; return reason.Length == 0; }
        protected override void OnInteractionStarted(InteractionController p) { if (isServer && swimmer.swimming.value) swimmer.rescuer.value = p; }
        /// <summary>
        /// Cancelling clears the rescuer in either mode, ending any tow.
        /// </summary>
        protected override void OnInteractionCancelled(InteractionController p) { if (isServer) swimmer.rescuer.value = null; }
        protected override void OnInteractionCompleted(InteractionController p) { if (isServer && !swimmer.swimming.value) swimmer.ServerRevive(); }
    }
}
