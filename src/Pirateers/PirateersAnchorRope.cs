/*
 * Simulates an anchor capstan on the server and draws its chain on every client. The capstan binds
 * the anchor the ship has installed, releases it from its socket when a player clicks, and pays
 * chain out over time or hauls it in through capstan bar work. Once the anchor is recovered near
 * the berth, it latches back into the ship's anchor socket. FixedUpdate does this in a fixed
 * order: bind when empty, lock sockets, run a pending harbour drop, then simulate only while the
 * anchor is free and not held. The synced length, tension, rotation and grounded values feed the
 * ship through Resistance and the chain drawing in Update.
 */
using Interaction;
using Physical;
using PurrNet;
using PurrNet.Packing;
using PurrNet.Transports;
using UnityEngine;
using UnityEngine.Scripting;

namespace Pirateers
{
    [PreserveAttribute]
    public sealed class PirateersAnchorRope : PirateersRopeControl
    {
        public Transform port, starboard, drum, berth;
        public LineRenderer line;
        public PirateersCapstanConfig config;
        public PirateersCapstanHandle[] handles;
        /// <summary>
        /// load and the anchor's mechanism point at each other once Bind runs. A negative side
        /// picks the port fairlead and any other value picks starboard. length starts at 1.5 until
        /// Bind replaces it.
        /// </summary>
        public SyncVar<PirateersAnchorLoad> load = new SyncVar<PirateersAnchorLoad>(null); public SyncVar<float> length = new SyncVar<float>(1.5f), tension = new SyncVar<float>(0f), rotation = new SyncVar<float>(0f); public SyncVar<int> side = new SyncVar<int>(-1); public SyncVar<bool> grounded = new SyncVar<bool>(false);
        /// <summary>
        /// Cached on the first simulated step; its world bounds give the anchor's lowest point for
        /// the seabed test.
        /// </summary>
        private Collider anchorShape;

        public float[] walkwayHeights = System.Array.Empty<float>();
        /// <summary>
        /// Consumed on the first FixedUpdate in which the anchor is stowed, so the drop waits until
        /// the berth restore has socketed it.
        /// </summary>
        private bool harbourDropPending;

        public void DeployForHarbour()
        {
            if (!isServer) return;
            // Restoring first puts the anchor in its socket, which ReleaseAnchor's Stowed check
            // requires before the drop can happen.
            RestoreToBerth();
            harbourDropPending = true;
        }

        public const float MaximumLength = 60f;

        /// <summary>
        /// Stowed means the bound anchor's physical item is socketed. Ready is also true when no
        /// anchor is bound at all.
        /// </summary>
        public bool Stowed => load.value && load.value.GetComponent<PirateersItem>().Physical.State == PhysicalItemState.Socketed;
        public bool Ready => !load.value || Stowed;
        public Vector3 Fairlead => (side.value < 0 ? port : starboard).position;

        public override string LeaveNoun => "anchor capstan";
        public override string Prompt => "Release anchor brake";
        public override string ControlHint => "Click capstan to lower anchor · hold a bar and walk around to raise it";
        public override InteractionMode Mode => InteractionMode.Instant;
        /// <summary>
        /// The brake can be released only with an anchor bound, socketed and a capstan config
        /// assigned.
        /// </summary>
        protected override bool Available => load.value && Stowed && config;

        protected override bool HasGameplayContext => PirateersIslandEncounter.Current || base.HasGameplayContext;

        protected override void OnInteractionCompleted(InteractionController player)
        {
            if (isServer && Available && Allowed(player)) ReleaseAnchor();
        }

        /// <summary>
        /// Chain moves only through bar work in FixedUpdate, so this override leaves Haul empty.
        /// </summary>
        protected override void Haul() { }

        public void Bind(PirateersAnchorLoad anchor)
        {
            // Bind refuses a second anchor while one is bound. Without a config, length falls back
            // to 0.8.
            if (!isServer || !anchor || load.value) return;
            load.value = anchor; anchor.mechanism.value = this; length.value = config ? config.recoveredLength : 0.8f; tied.value = true;
        }

        public void ReleaseAnchor()
        {
            if (!isServer || !load.value || !Stowed) return;
            // The anchor is released by its socket and then unsocketed, in that order, before the
            // chain is untied.
            PhysicalItem item = load.value.GetComponent<PhysicalItem>();
            if (item.Socket) item.Socket.ServerRelease(item);
            item.ServerUnsocket();
            tied.value = false; grounded.value = false;
            // Recording the starting distance switches on drum rotation tracking, which stays off
            // while this value is -1.
            previousAnchorDistance = Vector3.Distance(item.transform.position, Fairlead);
            Rigidbody rb = item.GetComponent<Rigidbody>();
            // Giving the anchor the ship's velocity at its position keeps it from lagging behind a
            // moving ship as it falls.
            if (rb && !rb.isKinematic) rb.linearVelocity = ship.PointVelocity(rb.position);
        }

        /// <summary>Represents actual turned chain rather than a button.</summary>
        public static float AdvanceLength(float current, float minimum, float maximum, float payout, float metresPerTurn, float degrees, float dt, bool gripping) => Mathf.Clamp(current + (gripping ? -degrees * metresPerTurn / 360f : Mathf.Max(0, payout) * Mathf.Max(0, dt)), minimum, Mathf.Max(minimum, maximum));

        // Last fairlead-to-anchor distance; negative until the anchor is released.
        private float previousAnchorDistance = -1f;

        // Simulation only: ship, chain and held-weight state are synchronized.
        private void FixedUpdate()
        {
            PirateersSessionState session = PirateersSessionState.Current;
            // The step is skipped off the server, before spawn, without ship or config, or during
            // a session transition. With no session, it is also skipped when no island encounter
            // exists.
            if (!isServer || !isSpawned || !ship || !config || (session ? session.IsTransitioning : !PirateersIslandEncounter.Current)) return;
            if (!load.value)
            {
                // Without an anchor, release the bars and bind a newly installed one.
                if (handles != null) foreach (PirateersCapstanHandle bar in handles) if (bar) bar.Finish();
                // Whatever anchor the ship's equipment rig reports as installed is bound here, so
                // a newly fitted anchor connects on the next step.
                PirateersItem restored = ship.GetComponent<PirateersEquipmentRig>().Installed(PirateersItemKind.Anchor);
                if (restored && restored.TryGetComponent(out PirateersAnchorLoad restoredAnchor)) Bind(restoredAnchor);
                return;
            }
            foreach (PirateersEquipmentSocket mounted in ship.GetComponent<PirateersEquipmentRig>().sockets)
                if (mounted.kind == PirateersItemKind.Anchor && mounted.socket) mounted.socket.SetLocked(!Stowed);
            if (harbourDropPending && Stowed)
            {
                harbourDropPending = false;
                ReleaseAnchor();
            }
            if (Stowed)
            {
                if (handles != null) foreach (var bar in handles) if (bar) bar.CheckTimeout();
                // While stowed the chain carries no load and stays tied, so Resistance yields
                // nothing.
                tension.value = 0; grounded.value = false; tied.value = true; return;
            }

            PhysicalItem held = load.value.GetComponent<PhysicalItem>(); Rigidbody anchor = held.GetComponent<Rigidbody>();
            // While a player holds the anchor, length, tension, rotation and the previous distance
            // all stay frozen.
            if (held.HolderCount > 0) return;
            // Bar work is summed over all handles and clamped before it turns the drum.
            float work = 0; bool gripped = false;
            if (handles != null) foreach (var bar in handles) if (bar)
                {
                    // The chain counts as gripped when any bar is occupied, even if the summed
                    // work is zero.
                    bar.CheckTimeout(); gripped |= bar.IsOccupied; work += bar.Work;
                }
            // For example, 90 degrees per second with work 3, clamped to 2, and a 0.02 s step
            // turns the drum 3.6 degrees.
            float degrees = config.degreesPerSecond * Mathf.Clamp(work, -2, 2) * Time.fixedDeltaTime;

            // The anchor rests on land found below it, or on the configured
            // seabed depth once its collider has reached that datum.
            if (!anchorShape) anchorShape = held.GetComponentInChildren<Collider>();
            // The seabed is a flat datum at minus the configured depth.
            float seabed = -config.assumedSeabedDepth;
            float lowest = anchorShape ? anchorShape.bounds.min.y : anchor.position.y;
            // A lowest point within 0.02 m of the datum counts as touching. Anything below it is
            // lifted back up and loses its downward velocity, while upward velocity is kept.
            bool touchingSeabed = lowest <= seabed + .02f;
            if (touchingSeabed && !anchor.isKinematic && lowest < seabed) { anchor.position += Vector3.up * (seabed - lowest); Vector3 atRest = anchor.linearVelocity; atRest.y = Mathf.Max(0, atRest.y); anchor.linearVelocity = atRest; }
            // Land is probed from 0.04 m above the anchor's lowest point, so the ray starts inside
            // clearance rather than below the surface.
            Vector3 sample = anchor.position; sample.y = lowest + .04f;
            grounded.value = TouchesBottom(sample);
            grounded.value |= touchingSeabed;

            bool underwater = PirateersWater.Current && anchor.position.y < PirateersWater.Current.Height(anchor.position);
            float payout = config.payoutSpeed * (underwater ? config.underwaterPayoutMultiplier : 1f);
            // When gripped, length shortens by degrees times metres-per-turn over 360. For
            // example, 3.6 degrees at 2 m per turn takes in 0.02 m. Otherwise it pays out payout
            // times dt, and a grounded anchor pays out nothing. The result is clamped to the
            // recovered and maximum lengths.
            length.value = AdvanceLength(length.value, config.recoveredLength, config.maximumLength, grounded.value ? 0 : payout, config.metresPerTurn, degrees, Time.fixedDeltaTime, gripped);
            tied.value = gripped;
            Vector3 span = anchor.position - Fairlead; float distance = span.magnitude;
            // Rotation follows the change in chain distance. For example, closing 0.5 m at 2 m per
            // turn adds 90 degrees, wrapped to 0–360. A grounded anchor that is not gripped leaves
            // the drum still.
            if (previousAnchorDistance >= 0) { if (gripped || !grounded.value) rotation.value = Mathf.Repeat(rotation.value + (previousAnchorDistance - distance) / Mathf.Max(0.1f, config.metresPerTurn) * 360, 360); }
            previousAnchorDistance = distance;
            // Tension is recomputed from the current distance against the paid-out length.
            tension.value = PirateersMechanismRules.AnchorTension(distance, length.value);
            // Beyond the paid-out length the chain pulls the anchor back toward the fairlead.
            if (!anchor.isKinematic && distance > length.value)
            {
                Vector3 along = span.normalized; Vector3 relative = anchor.linearVelocity - ship.PointVelocity(Fairlead);
                // relative is the anchor's velocity measured against the fairlead, so its
                // component along the chain damps outward motion. For example, 0.1 m of
                // overstretch plus 1 m/s outward gives 8 + 14 = 22, within the 0–80 clamp.
                float pull = Mathf.Clamp((distance - length.value) * 80 + Vector3.Dot(relative, along) * 14, 0, 80);
                anchor.AddForce(-along * pull, ForceMode.Acceleration);
            }
            // Latching needs a gripped bar, a fully recovered length, the anchor within 0.55 m of
            // the berth and the anchor lying free.
            if (gripped && length.value <= config.recoveredLength + .001f && berth && Vector3.Distance(anchor.position, berth.position) < .55f && held.State == PhysicalItemState.Free) LockAtBerth(true);
        }

        private bool TouchesBottom(Vector3 point)
        {
            PhysicsScene scene = gameObject.scene.GetPhysicsScene();
            // The probe reaches 0.2 m once grounded but only 0.08 m before, so contact is held
            // more easily than it is gained. Only land outside the ship counts.
            return scene.Raycast(point, Vector3.down, out RaycastHit hit, grounded.value ? .2f : .08f, ~0, QueryTriggerInteraction.Ignore) && hit.collider.GetComponentInParent<PirateersLand>() && (!ship || !hit.collider.transform.IsChildOf(ship.transform));
        }

        private void LockAtBerth(bool sound)
        {
            if (!load.value || !config) return;
            PhysicalItem item = load.value.GetComponent<PhysicalItem>();
            // The anchor goes into the first anchor socket that has no occupant.
            foreach (var mounted in ship.GetComponent<PirateersEquipmentRig>().sockets)
                if (mounted.kind == PirateersItemKind.Anchor && mounted.socket && !mounted.socket.Occupant)
                {
                    // The socket is unlocked first because FixedUpdate locks anchor sockets while
                    // the anchor is out. If placement fails, the method stops and leaves the chain
                    // state unchanged.
                    mounted.socket.SetLocked(false);
                    if (!mounted.socket.ServerPlace(item)) return;
                    length.value = config.recoveredLength; tension.value = 0; grounded.value = false; tied.value = true; previousAnchorDistance = -1;
                    // The silent path, used by RestoreToBerth, also releases every bar; the
                    // sounded path plays the latch for observers.
                    if (!sound && handles != null) foreach (var bar in handles) if (bar) bar.Finish();
                    if (sound) LatchObserversRpc(); return;
                }
        }

        [ObserversRpc(bufferLast: false)]
        private void LatchObserversRpc() => PirateersMechanismAudio.Emit(transform.position, "Latch");

        // Braking, turning and drift correction the anchor chain applies to the ship.
        public void Resistance(float speed, out float braking, out float yawRate, out Vector3 correction)
        {
            braking = yawRate = 0; correction = Vector3.zero;
            // All three outputs stay zero with no anchor or a stowed one.
            if (!load.value || Stowed) return;
            // A held anchor neither brakes nor turns the ship.
            if (load.value.GetComponent<PhysicalItem>().HolderCount > 0) return;
            // Only a submerged anchor resists.
            if (!PirateersWater.Current || load.value.transform.position.y >= PirateersWater.Current.Height(load.value.transform.position)) return;
            // A grounded anchor brakes by the rig's deceleration; a drifting one drags lightly.
            float deceleration = ship.GetComponent<PirateersEquipmentRig>().AnchorDeceleration;
            // For example, a grounded anchor with tension 1 and deceleration 3 brakes by 3. A
            // drifting anchor brakes by its tension, capped at 0.8.
            braking = grounded.value ? tension.value * deceleration : Mathf.Min(.8f, tension.value);
            // The pivot uses the anchor's position in the ship's local space. A drifting anchor
            // turns the ship at 35% of the grounded rate.
            yawRate = PirateersMechanismRules.Pivot(ship.transform.InverseTransformPoint(load.value.transform.position), speed, tension.value) * (grounded.value ? 1 : .35f);
            // The correction is the horizontal offset from fairlead to anchor, scaled by tension
            // times 0.08 and capped at length 1. For example, 10 m at tension 1 gives 0.8.
            if (grounded.value) correction = Vector3.ClampMagnitude(Vector3.ProjectOnPlane(load.value.transform.position - Fairlead, Vector3.up) * tension.value * .08f, 1);
        }

        // Visuals only.
        protected override void Update()
        {
            if (drum) drum.localRotation = Quaternion.Euler(0, rotation.value, 0);
            if (!load.value || !line) { if (line) line.enabled = false; return; }
            line.enabled = true;
            // Point 0 sits 0.7 m above the capstan, and points 1–14 run from the fairlead to the
            // anchor.
            line.positionCount = 15;
            line.SetPosition(0, transform.TransformPoint(Vector3.up * .7f));
            Vector3 fairlead = Fairlead, anchor = load.value.transform.position;
            // Slack is capped at 1 m, so the sine sag peaks at 0.15 m mid-span and is zero at both
            // ends.
            float slack = Mathf.Clamp(length.value - Vector3.Distance(fairlead, anchor), 0, 1);
            for (int i = 0; i < 14; i++) { float t = i / 13f; line.SetPosition(i + 1, Vector3.Lerp(fairlead, anchor, t) + Vector3.down * Mathf.Sin(t * Mathf.PI) * slack * .15f); }
        }

        public void RestoreToBerth()
        {
            if (!isServer || !load.value) return;
            PhysicalItem item = load.value.GetComponent<PhysicalItem>();
            // The anchor is dropped by its primary holder first so that LockAtBerth can socket it.
            if (item.PrimaryHolder) item.ServerDrop(item.PrimaryHolder);
            if (!Stowed) LockAtBerth(false);
            if (config) length.value = config.recoveredLength;
            tension.value = 0; grounded.value = false; tied.value = true;
        }

        public void Uninstall(InteractionController player)
        {
            // Removal needs the anchor stowed and the player's hands free.
            if (!isServer || !Stowed || !player.HandsFree) return;
            PirateersAnchorLoad anchor = load.value; PirateersItem item = anchor.GetComponent<PirateersItem>();
            // Both sides of the link are cleared and the item is marked uninstalled with socket
            // index -1, so FixedUpdate binds no anchor until another is installed.
            anchor.mechanism.value = null; load.value = null; item.installed.value = false; item.installedRig.value = null; item.socket.value = -1;
            item.Physical.ServerPickup(player);
        }
    }
}
