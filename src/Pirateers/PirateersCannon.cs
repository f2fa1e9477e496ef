/*
 * A two-handed ship cannon. One player grips it to roll the carriage along the deck and set barrel
 * elevation, and other crew load it and fire it. The operator's client sums look input and sends
 * it through WorkServerRpc. That RPC sets the synced pitch and a throttle that the server's
 * FixedUpdate turns into rolling along the carriage's own axis, measured relative to the ship
 * underneath. Loading sets bits in loadStage through ServerInsert, and ServerLight starts the
 * fuse. Update fires when the fuse time passes, then plays the recoil into rollBack, which moves
 * the carriage and collision box.
 */
using System;
using System.Reflection;
using PurrNet;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Pirateers
{
    // Ship gun: the player grips the carriage to roll it along the deck and
    // aim the barrel. Crew load it by hand with a powder charge and a
    // cannonball, then a lit torch lights the fuse. Gripping the gun also shows
    // its trajectory preview. The shot is a simulated cannonball.
    [DefaultExecutionOrder(100), UnityEngine.Scripting.Preserve]
    public sealed class PirateersCannon : PirateersHandControl
    {
        // Visual rig.
        public GameObject projectilePrefab;
        /// <summary>
        /// Fire refuses to shoot without a muzzle, and the loading-ball animation only runs when it
        /// is set; MuzzlePosition falls back to the gun's own transform.
        /// </summary>
        public Transform muzzle;
        public Transform ramrod;
        public Transform leftHand;
        public Transform rightHand;
        public Transform cord;
        public Transform carriage;                   // runs back along the deck
                                                     // on recoil
        public Transform barrelPivot;                // elevation mount
        /// <summary>
        /// Nearly every path checks this config: without it Available is false, so the gun cannot
        /// be gripped, loaded, lit or fired, and FixedUpdate does nothing.
        /// </summary>
        public PirateersCannonConfig workConfig;
        [Min(0.5f)] public float operatorDistance = 1.05f;

        // Load bits: 1 powder · 2 ball · 3 ready to fire.
        public SyncVar<int> loadStage = new(0);
        public SyncVar<float> ramDepth = new(0);
        /// <summary>
        /// How far astern of its rest spot the carriage sits. Recoil and run-out write it on the
        /// server; Update reads it to offset the carriage mesh and the box collider.
        /// </summary>
        public SyncVar<float> rollBack = new(0);
        public SyncVar<float> pitch = new(0); // server truth, animates up/down
        public SyncVar<bool> retracting = new(false);
        /// <summary>
        /// Water-clock time at which the burning fuse fires the gun; 0 means no fuse is lit, and
        /// every "fuse burning" check tests for a value above 0.
        /// </summary>
        public SyncVar<double> fuseEnds = new(0.0);
        /// <summary>
        /// Starts at -100 so Recoiling is false until the first shot.
        /// </summary>
        public SyncVar<double> recoilStarted = new(-100.0);
        /// <summary>
        /// Starts at -100 so the loading-ball animation's age is far past its 0.4 s window and the
        /// ball stays hidden.
        /// </summary>
        public SyncVar<double> ballInsertedAt = new(-100.0);
        public Transform loadingBall;
        /// <summary>
        /// rollBack at the moment of firing, used as the start of the recoil curve.
        /// </summary>
        float recoilFrom;
        /// <summary>
        /// Set by Fire only for shots with crewFired false; cleared by Claimed or once rollBack
        /// reaches 0.
        /// </summary>
        bool automaticRunOut;
        /// <summary>
        /// Server-only flag that tells Update to keep driving rollBack along the recoil curve.
        /// </summary>
        bool recoilActive;

        /// <summary>
        /// True for recoilDuration (at least 0.02 s) after recoilStarted. For example, with a
        /// firing at 10.0 s and a duration of 0.5, it is true from 10.0 up to 10.5 s.
        /// </summary>
        public bool Recoiling => workConfig &&
            PirateersWater.Seconds >= recoilStarted.value &&
            PirateersWater.Seconds - recoilStarted.value <
            Mathf.Max(0.02f, workConfig.recoilDuration);
        public Quaternion AimRotation =>
            barrelPivot ? barrelPivot.rotation : transform.rotation;
        public Vector3 MuzzlePosition =>
            muzzle ? muzzle.position : transform.position;
        /// <summary>
        /// The same conditions CanLight checks, minus the torch.
        /// </summary>
        public bool ReadyToLight =>
            loadStage.value == 3 && !IsOccupied && fuseEnds.value <= 0 && !Recoiling;
        /// <summary>
        /// Counts as pulled back at 85% of pullBackDistance; for example, a distance of 1.0 needs
        /// rollBack of at least 0.85.
        /// </summary>
        public bool PulledBack =>
            workConfig && rollBack.value >= workConfig.pullBackDistance * 0.85f;
        public bool WorkAvailable => Available && HasGameplayContext;

        /// <summary>
        /// Most upward-facing contact normal seen in OnCollisionStay; FixedUpdate uses it to push
        /// along the deck and cancel slope gravity.
        /// </summary>
        Vector3 groundNormal = Vector3.up;
        /// <summary>
        /// Time.time of the last deck contact. FixedUpdate treats the carriage as grounded within
        /// 0.2 s of it; -10 means not grounded at start.
        /// </summary>
        float groundedAt = -10f;
        /// <summary>
        /// Server time of the last accepted WorkServerRpc. It limits the RPC rate and, in
        /// FixedUpdate, stops driving after 0.2 s without input.
        /// </summary>
        double lastInput = -10;
        PirateersItem equipment;
        /// <summary>
        /// pending is client-side aim summed between sends and nextSend is the next allowed send
        /// time; travel is the server's clamped throttle, using only y.
        /// </summary>
        float nextSend, pending; Vector2 travel;
        /// <summary>
        /// The operator's CharacterController whose collisions with every gun collider are
        /// currently ignored.
        /// </summary>
        CharacterController operatorContact;
        Collider[] operatorShapes;
        Rigidbody body;
        PirateersShip contactShip;
        public Collider barrelCollision;
        /// <summary>
        /// The wall-ignore state last applied, so Update can re-apply when the config flag changes.
        /// </summary>
        bool ignoredWalls;
        /// <summary>
        /// The box collider's authored center, which Update shifts back by rollBack.
        /// </summary>
        Vector3 boxCenter;
        BoxCollider shape;
        PirateersCannonTrajectory trajectory;

        /// <summary>
        /// Caches sibling components. The smoke material goes into a static on
        /// PirateersProjectileEffects, so the last cannon to wake with one sets it for all.
        /// </summary>
        void Awake()
        {
            equipment = GetComponent<PirateersItem>();
            shape = GetComponent<BoxCollider>();
            if (shape) boxCenter = shape.center;
            body = GetComponent<Rigidbody>();
            trajectory = new(this);
            var feedback = GetComponent<PirateersCannonFeedback>();
            if (feedback && feedback.smokeMaterial)
                PirateersProjectileEffects.SmokeMaterial = feedback.smokeMaterial;
        }

        public override string LeaveNoun => "cannon carriage";
        public override string ControlHint =>
            "W/S: roll forward / back · mouse down: raise barrel · RMB or X: leave";
        // The gun takes the look input itself; the camera does not turn.
        public override Vector2 FilterLook(Vector2 input) => Vector2.zero;

        // Stand just behind the breech, eye aimed down the bore.
        public override Transform CameraAnchor
        {
            // Moves the shared anchor on every read so the camera sits behind the breech and looks
            // along the current barrel rotation.
            get
            {
                // Without an anchor there is no camera override; the fallback offset is used only
                // when workConfig is missing.
                if (!cameraAnchor) return null;
                cameraAnchor.position = transform.TransformPoint(
                    workConfig ? workConfig.cameraOffset : new Vector3(0.5f, 0.4f, -0.75f));
                cameraAnchor.rotation = AimRotation;
                return cameraAnchor;
            }
        }

        public override Transform SeatAnchor
        {
            get
            {
                // Falls back to the base seat when no anchor is assigned.
                if (!seatAnchor) return base.SeatAnchor;
                // Always the same deck spot behind the cannon.
                seatAnchor.position = transform.TransformPoint(new(0.5f, -0.4f, -1.15f));
                return seatAnchor;
            }
        }

        /// <summary>
        /// An active island encounter also counts as gameplay context, on top of whatever the base
        /// allows.
        /// </summary>
        protected override bool HasGameplayContext =>
            PirateersIslandEncounter.Current != null || base.HasGameplayContext;

        /// <summary>
        /// The gun can be worked only while it is free or socketed, and never while its socket
        /// is locked.
        /// </summary>
        protected override bool Available => equipment && workConfig && equipment.Physical &&
            (equipment.Physical.State == Physical.PhysicalItemState.Free ||
                equipment.Physical.State == Physical.PhysicalItemState.Socketed) &&
            (!equipment.Physical.Socket || !equipment.Physical.Socket.IsLocked);
        protected override bool ClaimsVesselControl => false;
        /// <summary>
        /// Gripping is refused while someone else holds it, a fuse burns or it is recoiling.
        /// </summary>
        public override bool IsActionable => WorkAvailable && !IsOccupied && fuseEnds.value <= 0 &&
            !Recoiling;
        public override Interaction.InteractionMode Mode => Interaction.InteractionMode.Instant;
        public override int RequiredHands => 2;
        public override string Prompt => "Grip cannon · move carriage / aim barrel";
        /// <summary>
        /// Adds the busy-gun check on top of the base checks, so interaction fails with a readable
        /// reason while the fuse burns or the carriage recoils.
        /// </summary>
        protected override bool CanInteractWith(Interaction.InteractionController player, out string reason)
        {
            if (!base.CanInteractWith(player, out reason)) return false;
            if (fuseEnds.value > 0 || Recoiling)
            {
                reason = "Wait for the cannon to stop.";
                return false;
            }
            return true;
        }

        protected override void OnInteractionCompleted(Interaction.InteractionController player)
        {
            // Runs its effects only on the server and re-checks the interaction there, so a stale
            // client request changes nothing.
            if (!isServer || !CanInteractWith(player, out _)) return;
            // Gripping an unpaid gun lifts its shop lock.
            if (equipment.Unpaid) equipment.Physical.ServerSetShopLocked(false);
            // Look up ship before the socket is cleared.
            ship = equipment.Physical.Socket
                ? equipment.Physical.Socket.GetComponentInParent<PirateersShip>() : null;
            // Releasing the socket leaves the item in a non-socketed state. FixedUpdate only rolls
            // an item in the Free state, and the installed data is cleared with the socket.
            if (equipment.Physical.Socket)
            {
                equipment.Physical.Socket.ServerRelease(equipment.Physical);
                equipment.Physical.ServerUnsocket();
                equipment.installed.value = false;
                equipment.socket.value = -1;
                equipment.installedRig.value = null;
            }
            // The base claim runs last, after the gun has left its socket.
            base.OnInteractionCompleted(player);
        }

        // Right click lets go; look input is summed and sent at most every 0.05 s.
        protected override void Operate(Player.PlayerMotor motor)
        {
            // A right click both releases the grip and consumes clicks, so the same press is not
            // handled again this frame.
            var hands = motor.GetComponent<PirateersHandInput>();
            if (hands && !hands.ClicksConsumed && hands.Click(1).WasPressedThisFrame())
            {
                hands.ConsumeClicks();
                ReleaseGripServerRpc();
                return;
            }
            var look = motor.GetAction("Look");
            var delta = look.ReadValue<Vector2>();
            // Pointer deltas are already per-frame amounts, so they are only scaled by
            // sensitivity. Stick values are rates, so they are multiplied by deltaTime. For
            // example, a stick at y = 1 with stickAimSpeed 30 at 60 fps adds 0.5 per frame.
            pending += look.activeControl?.device is UnityEngine.InputSystem.Pointer
                ? delta.y * workConfig.mousePitchSensitivity
                : delta.y * Time.deltaTime * workConfig.stickAimSpeed;
            // Sends at most every 0.05 s. Aim accumulates in pending between sends and is cleared
            // after each one, so none is lost; the throttle is sampled only at send time.
            if (Time.unscaledTime < nextSend) return;
            nextSend = Time.unscaledTime + 0.05f;
            WorkServerRpc(motor.GetAction("Move").ReadValue<Vector2>().y, pending);
            pending = 0;
        }

        [ServerRpc(requireOwnership: false)]
        void WorkServerRpc(float throttle, float aim, RPCInfo info = default)
        {
            // Only the current operator's RPCs pass. Non-finite values are dropped before they can
            // reach the synced pitch.
            if (!Authorized(info) || !workConfig || fuseEnds.value > 0 || Recoiling ||
                !float.IsFinite(throttle) || !float.IsFinite(aim)) return;
            var now = PirateersWater.Seconds;
            // Calls arriving within 0.035 s of the last accepted one are dropped whole, aim
            // included.
            if (now - lastInput < 0.035) return;
            lastInput = now;
            travel = new(0, Mathf.Clamp(throttle, -1f, 1f));
            // Aim is subtracted and limited to ±8 per call, so downward look (negative y) raises
            // pitch. For example, pitch 5 with aim -3 gives 8, then the result is clamped to the
            // configured range.
            pitch.value = Mathf.Clamp(pitch.value - Mathf.Clamp(aim, -8f, 8f),
                workConfig.minimumPitch, workConfig.maximumPitch);
        }

        [ServerRpc(requireOwnership: false)]
        void ReleaseGripServerRpc(RPCInfo info = default) { if (Authorized(info)) ServerExit(Controller); }

        /// <summary>
        /// Resets input so a new operator starts with no leftover throttle, aim or rate-limit
        /// window.
        /// </summary>
        protected override void Released() { pending = 0; travel = Vector2.zero; lastInput = -10; }
        /// <summary>
        /// A new operator cancels any automatic run-out so it does not move the carriage under
        /// them.
        /// </summary>
        protected override void Claimed() => automaticRunOut = false;

        void OnEnable() { PirateersHullWalls.Changed += RefreshWallContacts; RefreshWallContacts(); }
        /// <summary>
        /// Restores wall and operator collisions so nothing stays ignored while the gun is
        /// disabled.
        /// </summary>
        void OnDisable() { PirateersHullWalls.Changed -= RefreshWallContacts; SetWallContacts(false); SetOperatorContact(null); }
        /// <summary>
        /// Ignores collisions between every gun collider, including inactive ones, and the
        /// operator's controller. The previous operator's pair is restored first, so only one
        /// controller is ignored at a time.
        /// </summary>
        void SetOperatorContact(CharacterController current)
        {
            if (operatorContact == current) return;
            operatorShapes ??= GetComponentsInChildren<Collider>(true);
            foreach (var shape in operatorShapes) if (shape)
            {
                if (operatorContact) Physics.IgnoreCollision(shape, operatorContact, false);
                if (current) Physics.IgnoreCollision(shape, current, true);
            }
            operatorContact = current;
        }

        void RefreshWallContacts() => SetWallContacts(workConfig && workConfig.barrelPassesShipWalls);
        /// <summary>
        /// Applies to every wall of every live hull at once and records the state for the change
        /// check in Update.
        /// </summary>
        void SetWallContacts(bool ignore)
        {
            if (!barrelCollision) return;
            foreach (var hull in PirateersHullWalls.Live) if (hull && hull.walls != null)
                foreach (var wall in hull.walls)
                    if (wall) Physics.IgnoreCollision(barrelCollision, wall, ignore);
            ignoredWalls = ignore;
        }

        /// <summary>
        /// Only the server simulates, and only for a free, non-kinematic, spawned item.
        /// </summary>
        void FixedUpdate()
        {
            if (!isServer || !isSpawned || !body || body.isKinematic || !workConfig || !equipment ||
                !equipment.Physical || equipment.Physical.State != Physical.PhysicalItemState.Free) return;
            var grounded = Time.time - groundedAt < 0.2f;
            // The ship is only taken as the reference frame while grounded, so its point velocity
            // and spin are not used in the air.
            var vessel = grounded ? contactShip : null;
            var vesselVelocity = vessel ? vessel.PointVelocity(body.position) : Vector3.zero;
            // Lock the wheels parallel to the carriage axle: forward/back is the
            // only free deck motion, no tumbling and no quarter-rolling sideways.
            var forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
            // Driving needs an operator, an idle gun and input within the last 0.2 s, so a silent
            // client stops the carriage.
            bool driving = IsOccupied && !Recoiling && fuseEnds.value <= 0 &&
                PirateersWater.Seconds - lastInput <= 0.2;
            if (!driving) travel = Vector2.zero;
            // In the air the body falls freely with no rolling constraint or push.
            if (!grounded) return;
            // Velocity is constrained in the ship's frame, so a still carriage keeps moving with
            // the deck.
            body.linearVelocity = vesselVelocity + RollingVelocity(
                body.linearVelocity - vesselVelocity, forward,
                driving && Mathf.Abs(travel.y) > 0.001f, workConfig.rollSpeed,
                workConfig.parkingBrake, Time.fixedDeltaTime);
            var vesselSpin = vessel ? vessel.AngularVelocity : Vector3.zero;
            // Removes spin about the carriage's own up axis relative to the ship, so it cannot yaw
            // on deck; spin about the other axes is kept.
            body.angularVelocity = vesselSpin + Vector3.ProjectOnPlane(
                body.angularVelocity - vesselSpin, transform.up);
            // Push toward the target speed along the deck and cancel gravity's
            // slope component so the carriage does not slide down a slanted deck.
            var target = RollingTarget(forward, travel, workConfig.rollSpeed);
            var normal = groundNormal;
            var force = RollAcceleration(target, body.linearVelocity - vesselVelocity,
                normal, workConfig.pushAcceleration);
            // Subtracting gravity's slope component stops the carriage sliding down a tilted deck;
            // the push itself also stays in the deck plane.
            body.AddForce(force - Vector3.ProjectOnPlane(Physics.gravity, normal),
                ForceMode.Acceleration);
        }

        /// <summary>
        /// Drops sideways motion, caps horizontal speed while driving, and otherwise brakes toward
        /// zero; vertical speed passes through. For example, relative velocity (1, 0.2, 0.5) on
        /// forward (0, 0, 1), braking with brake 4 and dt 0.02, gives (0, 0.2, 0.42).
        /// </summary>
        public static Vector3 RollingVelocity(Vector3 relative, Vector3 forward,
            bool driving, float speed, float brake, float dt)
        {
            var horizontal = Vector3.ProjectOnPlane(
                ConstrainRolling(relative, forward), Vector3.up);
            horizontal = driving ? Vector3.ClampMagnitude(horizontal, speed)
                : Vector3.MoveTowards(horizontal, Vector3.zero, brake * dt);
            return horizontal + Vector3.up * relative.y;
        }

        /// <summary>
        /// The ball inherits the ship's velocity at the muzzle on top of its bore speed.
        /// </summary>
        public Vector3 ShotVelocity(PirateersShip vessel) =>
            AimRotation * Vector3.forward * workConfig.projectileSpeed +
            (vessel ? vessel.PointVelocity(MuzzlePosition) : Vector3.zero);

        /// <summary>
        /// Throttle is clamped to ±1 before scaling; for example, 0.5 with speed 2 targets 1 unit/s
        /// along forward.
        /// </summary>
        public static Vector3 RollingTarget(Vector3 forward, Vector2 input, float speed) =>
            forward.normalized * Mathf.Clamp(input.y, -1f, 1f) * speed;
        /// <summary>
        /// Keeps only the forward and world-vertical parts; for example, (3, 1, 4) on forward (0,
        /// 0, 1) becomes (0, 1, 4).
        /// </summary>
        public static Vector3 ConstrainRolling(Vector3 velocity, Vector3 forward) =>
            forward * Vector3.Dot(velocity, forward) + Vector3.up * velocity.y;
        /// <summary>
        /// Proportional push: four times the speed error, flattened onto the deck and capped at the
        /// maximum (at least 0.1). For example, a target of 2 from rest gives 8, capped to a
        /// pushAcceleration of 5.
        /// </summary>
        public static Vector3 RollAcceleration(Vector3 target, Vector3 velocity,
            Vector3 normal, float maximum) => Vector3.ClampMagnitude(
            Vector3.ProjectOnPlane((target - velocity) * 4f, normal),
            Mathf.Max(0.1f, maximum));

        void OnCollisionStay(Collision collision)
        {
            // Remember the slope so forward drive can push along it; a vertical
            // hull wall must not count as walking surface.
            if (!isServer) return;
            // Contacts with normal.y at or below 0.55 (steeper than about 57 degrees) never count
            // as ground.
            var best = 0.55f;
            for (var i = 0; i < collision.contactCount; i++)
            {
                var normal = collision.GetContact(i).normal;
                // The most upward-facing contact wins, and its collider's ship becomes the
                // reference frame.
                if (normal.y > best) { best = normal.y; groundNormal = normal; groundedAt = Time.time; contactShip = collision.collider.GetComponentInParent<PirateersShip>(); }
            }
            // Constrains the velocity right at contact time too, so collisions cannot knock the
            // carriage sideways between FixedUpdates.
            if (best > 0.55f && body && !body.isKinematic && equipment && equipment.Physical &&
                equipment.Physical.State == Physical.PhysicalItemState.Free && workConfig)
            {
                // The vessel surface keeps its own frame while the carriage is
                // still: project only relative rolling motion onto the gun axis.
                var vesselVelocity = contactShip
                    ? contactShip.PointVelocity(body.position) : Vector3.zero;
                var forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
                body.linearVelocity = vesselVelocity + ConstrainRolling(
                    body.linearVelocity - vesselVelocity, forward);
                var vesselSpin = contactShip ? contactShip.AngularVelocity : Vector3.zero;
                body.angularVelocity = vesselSpin + Vector3.ProjectOnPlane(
                    body.angularVelocity - vesselSpin, transform.up);
            }
        }

        // ------------------------------------------------------------ loading
        public bool CanLoad(Interaction.InteractionController player, out string reason)
        {
            // The first failing condition supplies the message, so an unpaid gun reports that
            // before anything else.
            reason = equipment && equipment.Unpaid ? "Check out the cannon before loading."
                : !WorkAvailable ? "Cannon unavailable."
                : IsOccupied ? "Leave the cannon grip first."
                : fuseEnds.value > 0 ? "Fuse is burning."
                : Recoiling ? "Wait for the cannon to stop."
                : loadStage.value >= 3 ? "Already loaded."
                : string.Empty;
            if (reason.Length > 0) return false;
            var item = player && player.HeldItem ? player.HeldItem.GetComponent<PirateersItem>() : null;
            // The hint names whichever part is still missing, based on the bits already set.
            if (!item || !item.definition || !CanInsert(loadStage.value, item.definition.kind) ||
                !PirateersSupplies.Valid(item, item.definition.kind))
            { reason = loadStage.value == 1 ? "Hold a cannonball."
                : loadStage.value == 2 ? "Hold a powder charge."
                : "Hold a cannonball or powder charge."; return false; }
            return true;
        }

        // Powder and ball each go in once, in either order.
        public static bool CanInsert(int stage, PirateersItemKind kind) => stage >= 0 && stage < 3 &&
            (kind == PirateersItemKind.PowderCharge && (stage & 1) == 0 ||
                kind == PirateersItemKind.Cannonball && (stage & 2) == 0);

        public bool ServerLoad(Interaction.InteractionController player)
        {
            string reason;
            // Re-runs every check on the server before using the held item.
            if (!isServer || !CanLoad(player, out reason)) return false;
            return ServerInsert(player.HeldItem.GetComponent<PirateersItem>());
        }

        public bool ServerInsert(PirateersItem supply)
        {
            // Repeats the gun-state checks because this can be called with a supply and no player.
            if (!isServer || !WorkAvailable || IsOccupied || Recoiling || fuseEnds.value > 0 ||
                !supply || !supply.definition || !CanInsert(loadStage.value, supply.definition.kind) ||
                !PirateersSupplies.Valid(supply, supply.definition.kind)) return false;
            var kind = supply.definition.kind;
            // If no unit can be consumed, the load stage stays untouched.
            if (!supply.Consume(1)) return false;
            // For example, stage 2 (ball in) plus powder gives 3.
            loadStage.value |= kind == PirateersItemKind.PowderCharge ? 1 : 2;
            // Starts the loading-ball animation that Update plays from this time.
            if (kind == PirateersItemKind.Cannonball) ballInsertedAt.value = PirateersWater.Seconds;
            // An emptied stack is destroyed; otherwise whoever holds it drops it.
            if (supply.units.value == 0) supply.DestroyItem();
            else if (supply.Physical.PrimaryHolder) supply.Physical.ServerDrop(supply.Physical.PrimaryHolder);
            return true;
        }

        public bool CanLight(Interaction.InteractionController player, out string reason)
        {
            var torch = player && player.HeldItem ? player.HeldItem.GetComponent<PirateersTorch>() : null;
            // The torch is checked last, so state problems are reported first.
            reason = !WorkAvailable ? "Cannon unavailable."
                : loadStage.value != 3 ? "Load a cannonball first."
                : IsOccupied ? "Leave the cannon grip first."
                : fuseEnds.value > 0 ? "Fuse is burning."
                : Recoiling ? "Wait for the cannon to stop."
                : !torch || !torch.lit ? "Hold a lit torch."
                : string.Empty;
            return reason.Length == 0;
        }

        public bool ServerLight(Interaction.InteractionController player)
        {
            string reason;
            if (!isServer || !CanLight(player, out reason)) return false;
            // For example, a fuseDuration of 2 lit at 100 s fires at 102 s; the minimum is 0.05 s.
            fuseEnds.value = PirateersWater.Seconds + Mathf.Max(0.05f, workConfig.fuseDuration);
            return true;
        }

        protected override void Update()
        {
            base.Update();
            // Null when nobody grips the gun, which also clears the operator collision ignore.
            var controller = IsOccupied ? Controller : null;
            SetOperatorContact(controller ? controller.GetComponent<CharacterController>() : null);
            if (workConfig && ignoredWalls != workConfig.barrelPassesShipWalls)
                RefreshWallContacts();
            if (loadingBall && muzzle)
            {
                // Over 0.4 s the ball slides from 0.35 in front of the muzzle to 0.45 inside it,
                // eased. For example, at age 0.2 it sits 0.05 inside.
                var age = (float)(PirateersWater.Seconds - ballInsertedAt.value);
                var visible = age >= 0 && age < 0.4f;
                loadingBall.gameObject.SetActive(visible);
                if (visible) loadingBall.position = muzzle.position + AimRotation * Vector3.forward *
                    Mathf.Lerp(0.35f, -0.45f, Mathf.SmoothStep(0f, 1f, age / 0.4f));
            }
            // Recoil runs the carriage back along the deck and stays until
            // a crewman runs it out.
            if (isServer && workConfig)
            {
                if (recoilActive)
                {
                    var age = (float)(PirateersWater.Seconds - recoilStarted.value);
                    rollBack.value = RecoilTravel(recoilFrom, age,
                        workConfig.recoilDistance, workConfig.recoilDuration,
                        workConfig.pullBackDistance);
                    // Recoil ends after recoilDuration, at least 0.02 s, matching Recoiling.
                    if (age >= Mathf.Max(0.02f, workConfig.recoilDuration)) recoilActive = false;
                }
                else if (automaticRunOut)
                {
                    // Automatic run-out rolls back to rest at rollSpeed.
                    rollBack.value = Mathf.MoveTowards(rollBack.value, 0f,
                        workConfig.rollSpeed * Time.deltaTime);
                    if (rollBack.value <= 0f) automaticRunOut = false;
                }
            }
            if (carriage) carriage.localPosition = Vector3.back * rollBack.value; // -Z astern
            // Pitch is negated because a positive X rotation tips the bore down.
            if (barrelPivot) barrelPivot.localRotation = Quaternion.Euler(-pitch.value, 0, 0);
            // Trajectory preview belongs to the local operator only.
            trajectory?.Tick(controller && controller.IsLocallyControlled ? controller.transform : null);
            // The body box follows the carriage as it rolls back.
            if (shape) shape.center = boxCenter + Vector3.back * rollBack.value;
            // fuseEnds is cleared before Fire because Fire refuses while a fuse burns; passing
            // true means a fuse shot never sets automatic run-out.
            if (isServer && fuseEnds.value > 0 && PirateersWater.Seconds >= fuseEnds.value)
            { fuseEnds.value = 0; Fire(true); }
        }

        /// <summary>
        /// Quadratic ease-out: start + distance·(1-(1-t)²), clamped to [0, limit]. For example,
        /// start 0, distance 1, duration 0.5, age 0.25 gives 0.75.
        /// </summary>
        public static float RecoilTravel(float start, float age, float distance,
            float duration, float limit) =>
            Mathf.Clamp(start + Mathf.Max(0, distance) * (1f - Mathf.Pow(
                1f - Mathf.Clamp01(age / Mathf.Max(0.02f, duration)), 2f)), 0f,
                Mathf.Max(0, limit));

        public bool Fire(bool crewFired = true)
        {
            // Besides the state checks, firing is refused while 24 or more cannonballs exist in
            // loaded scenes.
            if (!isServer || IsOccupied || Recoiling || fuseEnds.value > 0 || loadStage.value != 3 ||
                !WorkAvailable || !projectilePrefab ||
                !muzzle || UnityEngine.Object.FindObjectsByType<PirateersCannonball>(
                    FindObjectsSortMode.None).Length >= 24) return false;
            var origin = MuzzlePosition;
            var direction = AimRotation * Vector3.forward;
            // A socketed gun takes its socket's ship as the source; a free one uses the ship
            // surface at its position.
            var vessel = equipment.Physical.Socket
                ? equipment.Physical.Socket.GetComponentInParent<PirateersShip>()
                : PirateersShip.SurfaceAt(transform.position);
            // Spawned 0.15 ahead of the muzzle along the bore, then moved into the gun's own
            // scene.
            var shotObject = UnityEngine.Object.Instantiate(projectilePrefab,
                origin + direction * 0.15f, Quaternion.LookRotation(direction));
            UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(
                shotObject, gameObject.scene);
            var shot = shotObject.GetComponent<PirateersCannonball>();
            // A prefab without PirateersCannonball is discarded and the load is kept.
            if (!shot) { Destroy(shotObject); return false; }
            shot.crewFired = crewFired; shot.sourceVessel = vessel;
            shot.launchVelocity = ShotVelocity(vessel);
            networkManager.Spawn(shotObject);
            // Firing empties the gun and starts recoil from the carriage's current offset.
            loadStage.value = 0;
            ramDepth.value = 0;
            retracting.value = false;
            recoilFrom = rollBack.value;
            recoilStarted.value = PirateersWater.Seconds;
            recoilActive = true;
            // Only shots not fired by the crew run the carriage back out on
            // their own.
            automaticRunOut = !crewFired;
            ServerReportShot(origin, direction);
            PirateersTurkey.FrightenNearby(origin, 60f, 0.5f);
            return true;
        }

        // Every client plays the shot sound and smoke locally.
        public void ServerReportShot(Vector3 origin, Vector3 direction)
        { if (isServer) ShotObserversRpc(origin, direction); }

        /// <summary>
        /// Runs on each observer to play its own shot feedback.
        /// </summary>
        [ObserversRpc(requireOwnership: false)]
        void ShotObserversRpc(Vector3 origin, Vector3 direction)
        {
            var feedback = GetComponent<PirateersCannonFeedback>();
            if (feedback) feedback.Shot(origin, direction);
        }
    }
}
