/*
 * Runs a networked station where one player reads a delivery receipt and signs it with the mouse.
 * On the server, a completed interaction calls delivery.Prepare, then seats the player at a synced
 * spot in front of the clerk. The seat is released on sign, cancel, death, a session transition or
 * when the delivery stops reviewing. Every frame, Update shows or places the clerk by session
 * phase and refreshes the receipt text at most every 0.2 s. On the occupant's client it also turns
 * look input into a pointer and records a stroke, which the server rechecks with ValidSignature
 * before calling delivery.Sign.
 */
using PurrNet;
using PurrNet.Modules;
using PurrNet.Packing;
using UnityEngine;

namespace Pirateers
{
    [UnityEngine.Scripting.PreserveAttribute]
    public sealed class PirateersDeliveryClerk : PirateersMountedStation, Player.IStationPrimaryInput, Player.IStationControlInput, Player.IStationPointer
    {
        public PirateersDelivery delivery;
        public Transform paper;
        public TMPro.TMP_Text rulesText, rowsText, totalText;
        public LineRenderer signature;
        public GameObject[] rowChecks; public GameObject fullCheck;
        public Vector3 clerkOffset = new Vector3(-2.5f, 0, -2.6f);
        [Min(.5f)] public float readDistance = 1.2f;
        [Min(1)] public float readerDistance = 2.5f;
        bool visible = true;
        /// <summary>
        /// The server sets stance and stanceRotation in OnInteractionCompleted and syncs them, so
        /// every client moves the seat anchor to the same spot.
        /// </summary>
        [SerializeField] SyncVar<Vector3> stance = new SyncVar<Vector3>();
        [SerializeField] SyncVar<Quaternion> stanceRotation = new SyncVar<Quaternion>(Quaternion.identity);
        /// <summary>
        /// Stroke points are in paper-local units and capped at 96, the same limit that
        /// ValidSignature enforces.
        /// </summary>
        readonly System.Collections.Generic.List<Vector2> stroke = new();
        Renderer[] visuals; Collider[] contacts; float nextPrint;
        /// <summary>
        /// Only the server sets worker, in OnInteractionCompleted, and ServerExit clears it.
        /// </summary>
        Interaction.InteractionController worker;

        private void Awake()
        {
            visuals = GetComponentsInChildren<Renderer>();
            contacts = GetComponentsInChildren<Collider>();
        }

        /// <summary>
        /// Each read moves the anchor to the synced stance before returning it, so the seat follows
        /// the server's choice.
        /// </summary>
        public override Transform SeatAnchor
        {
            get
            {
                if (seatAnchor)
                {
                    seatAnchor.position = stance.value;
                    seatAnchor.rotation = stanceRotation.value;
                }
                return base.SeatAnchor;
            }
        }

        public override string TargetDisplayName => "Delivery clerk";
        public override string LeaveNoun => "delivery receipt";
        public override Interaction.InteractionMode Mode => Interaction.InteractionMode.Instant;
        public override Interaction.InteractionChannel Channel => Interaction.InteractionChannel.Main;
        public override int RequiredHands => 0;
        public bool ReservesSecondary => true;
        public string ControlHint => "Hold LMB and sign on the bottom line · WASD / X: cancel";
        /// <summary>
        /// Look input passed through the station filter is discarded, and Update reads the Look
        /// action itself to move the pointer.
        /// </summary>
        public Vector2 FilterLook(Vector2 input) => Vector2.zero;
        /// <summary>
        /// The pointer is held in paper-local units. localActive is false until the first frame
        /// this client is seen as the occupant.
        /// </summary>
        Vector2 pointer; bool localActive, signing;
        /// <summary>
        /// A z of -0.015 puts the point just off the paper on the -forward side, where CameraAnchor
        /// places the view.
        /// </summary>
        public Vector3 PointerWorldPosition => paper ? paper.TransformPoint(new Vector3(pointer.x, pointer.y, -.015f)) : transform.position;

        public override string Prompt => "Inspect delivery and sign receipt";
        /// <summary>
        /// The station accepts use only during the Delivering phase, with a delivery assigned and
        /// the seat empty.
        /// </summary>
        public override bool IsActionable => delivery && !IsOccupied && PirateersSessionState.Current && PirateersSessionState.Current.phase.value == PirateersPhase.Delivering;

        public override Transform CameraAnchor
        {
            get
            {
                if (cameraAnchor && paper)
                {
                    // The camera sits readDistance along -forward from the paper, 1.2 units by
                    // default. It aims 0.1 units below the paper's centre along paper.up.
                    cameraAnchor.position = paper.position - paper.forward * readDistance;
                    cameraAnchor.rotation = Quaternion.LookRotation(paper.position - paper.up * .1f - cameraAnchor.position, Vector3.up);
                }
                return cameraAnchor;
            }
        }

        protected override bool CanInteractWith(Interaction.InteractionController p, out string reason)
        {
            // An empty reason means the player may interact. Unavailable delivery is reported
            // ahead of busy hands.
            reason = !IsActionable ? "Delivery is not available." :
                !p || p.CurrentStation || !p.HandsFree || p.DraggedItem ? "Free your hands to inspect the receipt." : "";
            return reason.Length == 0;
        }

        protected override void OnInteractionCompleted(Interaction.InteractionController p)
        {
            // Availability is checked again on the server, and the player is seated only if
            // delivery.Prepare succeeds.
            if (!isServer || !CanInteractWith(p, out _) || !delivery.Prepare()) return;
            worker = p;
            // Default example: the stance is 2.5 units along the clerk's forward, 0.025 above the
            // floor, and faces back toward the clerk.
            Vector3 stancePos = transform.position + transform.forward * readerDistance;
            stancePos.y = delivery.FloorHeight + .025f;
            stance.value = stancePos;
            stanceRotation.value = Quaternion.LookRotation(-transform.forward, Vector3.up);
            occupant.value = p.OwnerId;
            p.ServerSetStation(this);
        }

        internal override void ServerExit(Interaction.InteractionController p)
        {
            // Only the current occupant can leave. The delivery is cancelled before the seat is
            // cleared.
            if (!isServer || !p || p.OwnerId != Occupant) return;
            delivery.Cancel();
            occupant.value = null; p.ServerSetStation(null);
            worker = null;
        }

        void Update()
        {
            var session = PirateersSessionState.Current;
            if (!session || !delivery) return;
            // The clerk stays visible through Delivering, Settled and Returning.
            bool shown = session.phase.value == PirateersPhase.Delivering || session.phase.value == PirateersPhase.Settled || session.phase.value == PirateersPhase.Returning;
            if (shown != visible)
            {
                visible = shown;
                if (paper) paper.gameObject.SetActive(shown);
                // The signature renderer is skipped because the stroke drawing code below controls
                // whether it is enabled.
                foreach (var r in visuals) if (r != signature) r.enabled = shown;
            }
            // Colliders are set again every frame, not only when visibility flips.
            foreach (var c in contacts) if (c.enabled != shown) c.enabled = shown;
            var world = session.GetComponent<PirateersVoyageWorld>();
            Quaternion yaw = world && world.Layout && world.Layout.Delivery != null ? world.Layout.Delivery.Rotation : Quaternion.identity;
            if (shown && !IsOccupied)
            {
                // The offset turns with the delivery yaw, so it stays fixed relative to the
                // delivery spot. With identity yaw, the default (-2.5, 0, -2.6) puts the clerk 2.5
                // units along -x and 2.6 units along -z from the target.
                var target = session.DeliveryTarget(false) + yaw * clerkOffset;
                target.y = delivery.FloorHeight;
                if (transform.position != target || transform.rotation != yaw) transform.SetPositionAndRotation(target, yaw);
            }
            // Unscaled time keeps the text updating even when the time scale is zero.
            if (Time.unscaledTime >= nextPrint)
            {
                nextPrint = Time.unscaledTime + .2f;
                if (rulesText) rulesText.text = delivery.terms.value;
                if (rowsText) rowsText.text = "LOAD                 DUE GOT CONDITION COINS\n" + delivery.receipt.value;
                if (totalText) totalText.text = $"Cargo {delivery.subtotal.value}   Complete bonus {delivery.bonus.value}\nDeath deductions {delivery.penalty.value}   PAYMENT {delivery.total.value}\n\nSIGN HERE";
                if(fullCheck)fullCheck.SetActive(delivery.complete.value);
                // Bit i of completeMask toggles rowChecks[i]. For example, a mask of 5 (binary
                // 101) ticks rows 0 and 2.
                if(rowChecks!=null)for(int i=0;i<rowChecks.Length;i++)if(rowChecks[i])rowChecks[i].SetActive((delivery.completeMask.value&(1<<i))!=0);
            }
            // The server frees the seat if the worker is gone, dead or in a transition, or if the
            // delivery has left review. With no controller left, it cancels the delivery and
            // clears the occupant directly instead of calling ServerExit.
            if (isServer && IsOccupied && (!worker || worker.GetComponent<Player.NetworkPlayer>().IsDead || session.IsTransitioning || !delivery.Reviewing))
            { if (worker) ServerExit(worker); else { delivery.Cancel(); occupant.value = null; } }

            var local = Player.NetworkPlayer.Local ? Player.NetworkPlayer.Local.GetComponent<Interaction.InteractionController>() : null;
            // Every client that is not the occupant resets its signing state and hides the line.
            if (!(local && local.CurrentStation == this)) { localActive = false; signing = false; if (signature) signature.enabled = false; return; }
            var motor = local.GetComponent<Player.PlayerMotor>();
            var hands = local.GetComponent<PirateersHandInput>();
            // On the first occupied frame, the pointer and stroke are only reset and input is
            // skipped.
            if (!localActive) { localActive = true; pointer = Vector2.zero; stroke.Clear(); return; }
            // Any movement input above magnitude 0.1 (squared 0.01), an open menu, inactive input
            // or a release press asks the server to cancel.
            if (!motor || !motor.InputActive || Debugging.PauseMenuView.IsOpen || Settings.OptionsView.Active ||
                motor.GetAction("Move").ReadValue<Vector2>().sqrMagnitude > .01f || hands.ReleasePressed) { CancelServerRpc(); return; }
            // Look input is scaled by 0.0015. For example, a 100-unit mouse delta moves the
            // pointer 0.15 paper units.
            pointer += motor.GetAction("Look").ReadValue<Vector2>() * .0015f;
            pointer.x = Mathf.Clamp(pointer.x, -.4f, .4f); pointer.y = Mathf.Clamp(pointer.y, -.53f, .53f);
            var click = hands.Click(0);
            // A new press starts a fresh stroke and consumes the click so it does not reach other
            // hand input.
            if (click.WasPressedThisFrame()) { signing = true; stroke.Clear(); hands.ConsumeClicks(); }
            // Points are kept only inside the signature box (x within ±0.34, y from -0.5 to
            // -0.36), the same box ValidSignature checks. Points within 0.004 of the previous one
            // are dropped, and the stroke stops at 96 points.
            if (signing && click.IsPressed() && pointer.x >= -.34f && pointer.x <= .34f && pointer.y >= -.5f && pointer.y <= -.36f && stroke.Count < 96 &&
                (stroke.Count == 0 || Vector2.Distance(stroke[^1], pointer) > .004f)) stroke.Add(pointer);
            if (signature)
            {
                // A line needs at least two points. The points sit at z -0.02, just off the paper
                // surface.
                signature.enabled = stroke.Count > 1; signature.positionCount = stroke.Count;
                for (int i = 0; i < stroke.Count; i++) signature.SetPosition(i, new Vector3(stroke[i].x, stroke[i].y, -.02f));
            }
            if (signing && click.WasReleasedThisFrame())
            {
                signing = false;
                // Checking on the client avoids sending strokes the server would reject anyway.
                if (ValidSignature(stroke.ToArray())) SignServerRpc(stroke.ToArray());
            }
        }

        [ServerRpc(requireOwnership:false)]
        public void SignServerRpc(Vector2[] points, RPCInfo info = default)
        {
            // Points arrive from a client, so the server checks the sender is the occupant and
            // validates the signature again.
            if (!isServer || info.sender != Occupant || !worker || worker.GetComponent<Player.NetworkPlayer>().IsDead || !ValidSignature(points)) return;
            delivery.Sign(); ServerExit(worker);
        }
        [ServerRpc(requireOwnership:false)]
        public void CancelServerRpc(RPCInfo info = default)
        {
            // A cancel is honoured only when it comes from the current occupant.
            if (isServer && info.sender == Occupant && worker) ServerExit(worker);
        }

        /// <summary>
        /// A valid signature has 3 to 96 finite points, all inside the signature box, with a total
        /// path length of at least 0.12. For example, (-0.1,-0.4), (0,-0.4), (0.1,-0.4) has length
        /// 0.2 and passes.
        /// </summary>
        public static bool ValidSignature(Vector2[] points)
        {
            if (points == null || points.Length < 3 || points.Length > 96) return false;
            float length = 0;
            for (int i = 0; i < points.Length; i++)
            {
                var p = points[i];
                if (!float.IsFinite(p.x) || !float.IsFinite(p.y) || p.x < -.34f || p.x > .34f || p.y < -.5f || p.y > -.36f) return false;
                if (i > 0) length += Vector2.Distance(points[i - 1], p);
            }
            return length >= .12f;
        }

        protected override void OnDespawned()
        {
            // Releasing the occupant on despawn also cancels the delivery through ServerExit.
            if (isServer && worker) ServerExit(worker);
            base.OnDespawned();
        }
    }
}
