/*
 * Runs a networked player's water behaviour and answers many of the player's rule questions. Each
 * frame, TryMove handles station seats, the timed stern climb, a downed body sinking, and buoyant
 * swimming, and it throttles wet, fast and underwater reports to the server. The server's Update
 * drains stamina and breath while swimming, counts the rescue timer down while exhausted, and
 * kills the player when it runs out. It also finishes a climb 1.1 s after ServerBoard starts one
 * through the synced boardStarted, boardFrom and boardingVessel values. LateUpdate on the owner
 * parents the body to the ship it stands on or is stationed in.
 */
using PurrNet;
using PurrNet.Transports;
using UnityEngine;
using Physical;
using Interaction;
using Player;

namespace Pirateers
{
    /// <summary>
    /// One component implements all of these policy interfaces, so movement, damage, recovery,
    /// stowing, interaction and aim rules for this player are decided here using the sibling
    /// components cached in Awake.
    /// </summary>
    [UnityEngine.Scripting.Preserve]
    public sealed class PirateersSwimmer : NetworkBehaviour, IPlayerMovementMode, IPlayerHealthPolicy, IPlayerFinalDeathPolicy, IPlayerLethalDamagePolicy, IPlayerRescueInventoryPolicy, IPlayerRecoveryPolicy, IInventoryStowPolicy, IPlayerInteractionPolicy, IPlayerWorldToolPolicy, IPlayerInteractionAimPolicy
    {
        public float InteractionAimAssistRadius => 0.025f;
        public bool PreferDirectInteractionHits => true;

        /// <summary>
        /// Supplies rescueSeconds, swimSpeed, fastSwimSpeed and swimSeconds; TryMove, Update and
        /// the report RPC do nothing while it is unset.
        /// </summary>
        public PirateersConfig config;
        /// <summary>
        /// Stamina and breath are fractions from 0 to 1 written by the server; if either reaches 0
        /// while swimming, a wet rescue begins.
        /// </summary>
        public SyncVar<float> stamina = new(1);
        public SyncVar<float> breath = new(1);
        /// <summary>
        /// Seconds left before the server kills an exhausted player; BeginRescue overwrites the
        /// initial 15.
        /// </summary>
        public SyncVar<float> rescue = new(15);
        public SyncVar<bool> swimming = new(false), exhausted = new(false);
        /// <summary>
        /// rescuer tows an exhausted swimmer toward itself; harpoon, when it holds a reeling
        /// PirateersHarpoon, replaces swim input with the line's pull.
        /// </summary>
        public SyncVar<NetworkIdentity> rescuer = new(null), harpoon = new(null);
        /// <summary>
        /// PirateersWater.Seconds at which a stern climb began; 0 means no climb is in progress.
        /// </summary>
        public SyncVar<double> boardStarted = new(0d);
        public SyncVar<Vector3> boardFrom = new(Vector3.zero);
        public SyncVar<NetworkIdentity> boardingVessel = new(null);
        /// <summary>
        /// -1 means no radius is saved; otherwise it holds ladderBody's radius from before a ladder
        /// passage narrowed it.
        /// </summary>
        float normalBodyRadius = -1f;
        Vector3 velocity;
        NetworkPlayer player;
        InteractionController interactions;
        PlayerMotor motor;
        /// <summary>
        /// nextReport throttles owner reports, and nextVitals with lastVitalsTime paces the
        /// server's 0.1 s vitals tick.
        /// </summary>
        float nextReport, nextVitals, lastVitalsTime;
        bool sprinting, diving;
        Camera playerCamera;
        Vector3 cameraLocalPosition;
        Quaternion cameraLocalRotation;
        /// <summary>
        /// Last frame's death state, so the camera pose is restored once on the frame the owner
        /// revives.
        /// </summary>
        bool wasDead;
        /// <summary>
        /// Until this time, LateUpdate will not treat the player as standing aboard; jumping or
        /// leaving a ladder sets it 0.35 s ahead.
        /// </summary>
        float detachedUntil;
        PirateersLookoutLadder lastLadder;
        CharacterController ladderBody;

        public bool Incapacitated => exhausted.value;
        /// <summary>
        /// Pocket items are kept only while downed and still alive. Recovery is refused only to an
        /// exhausted player who is not in the water.
        /// </summary>
        public bool PreservePocketItems => exhausted.value && !player.IsDead;
        public bool AllowsRecovery => !exhausted.value || swimming.value;

        /// <summary>
        /// Server only. Returns false on clients or for a dead player. An already exhausted player
        /// returns true without restarting the timer. Otherwise the player goes down wet when less
        /// than 0.2 m above the water: with a surface height of 3, y=3.1 is wet, while y=3.5 is dry
        /// and gets a ragdoll.
        /// </summary>
        public bool TryBeginRescue(DamageHit hit)
        {
            if (!isServer || player.IsDead) return false;
            if (exhausted.value) return true;
            var water = PirateersWater.Current;
            var nearSurface = water && transform.position.y < water.Height(transform.position) + 0.2f;
            BeginRescue(nearSurface);
            return true;
        }

        /// <summary>
        /// Strips everything the player is using, including the active interaction, held and
        /// dragged items, and any station. A dry down uses a ragdoll and a fixed 20 s timer; a wet
        /// one uses config.rescueSeconds.
        /// </summary>
        void BeginRescue(bool wet)
        {
            exhausted.value = true;
            swimming.value = wet;
            rescue.value = wet ? config.rescueSeconds : 20f;
            interactions.ServerCancelActiveInteraction();
            interactions.ServerDropHeldItems();
            interactions.DraggedItem?.ServerDrop(interactions);
            interactions.CurrentStation?.ServerExit(interactions);
            if (!wet) GetComponent<NetworkRagdoll>().SetRagdolled(true);
        }

        /// <summary>
        /// Damage is allowed during an island encounter, or during a session that is not
        /// transitioning; with neither present it is refused.
        /// </summary>
        public bool AllowsPlayerDamage => PirateersIslandEncounter.Current ||
            PirateersSessionState.Current && !PirateersSessionState.Current.IsTransitioning;

        /// <summary>
        /// Null items, cargo and cannons are never stowable. Rum defers to PirateersRum.CanStow.
        /// Other PirateersItems must be paid for and have a stowable definition. Items without a
        /// PirateersItem are stowable.
        /// </summary>
        public bool CanStow(PhysicalItem item)
        {
            if (!item || item.GetComponent<PirateersCargo>() || item.GetComponent<PirateersCannon>()) return false;
            var equipment = item.GetComponent<PirateersItem>();
            if (equipment && equipment.definition && equipment.definition.kind == PirateersItemKind.Rum)
                return PirateersRum.CanStow(equipment);
            return !equipment || !equipment.Unpaid && equipment.definition && equipment.definition.stowable;
        }

        public void BeforeFinalDeath() => PirateersItemLifecycle.DestroyInventory(player);
        public bool AllowsInteraction => !exhausted.value &&
            (!PirateersSessionState.Current || !PirateersSessionState.Current.IsTransitioning);

        /// <summary>
        /// The held item must carry a paid PirateersItem with a definition; each branch then pairs
        /// one target type with the item kinds it accepts.
        /// </summary>
        public bool AllowsWorldTool(PhysicalItem held, NetworkInteraction target)
        {
            var equipment = held ? held.GetComponent<PirateersItem>() : null;
            if (!equipment || equipment.Unpaid || !equipment.definition) return false;
            if (target is PirateersCannonPort port)
            {
                // A port with a fuse needs a lit torch; a port without one takes powder or a
                // cannonball.
                return port.fuse
                    ? held.GetComponent<PirateersTorch>() is { lit: true }
                    : equipment.definition.kind is
                        PirateersItemKind.PowderCharge or PirateersItemKind.Cannonball;
            }
            if (target is PirateersAnchorDrop drop)
            {
                // Only an anchor load bound to this same rope can be dropped here.
                var load = equipment.GetComponent<PirateersAnchorLoad>();
                return load != null && load.Bound && load.Rope == drop.rope;
            }
            // && binds tighter than ||, so each line below is one complete target-and-kind pair;
            // any match allows the tool.
            if (target is PirateersCannon &&
                equipment.definition.kind is PirateersItemKind.PowderCharge or PirateersItemKind.Cannonball ||
                target is PirateersHarpoonLoading && equipment.definition.kind == PirateersItemKind.HarpoonBolt ||
                (target is PirateersHullWork or PirateersRepairStation) &&
                    equipment.definition.kind == PirateersItemKind.Hammer ||
                target is PirateersLashingNode && equipment.definition.kind == PirateersItemKind.Rope ||
                target is PirateersLashingCut && equipment.definition.kind == PirateersItemKind.Cutlass)
                return true;
            return false;
        }

        /// <summary>
        /// Decides whether a target is offered at all. The first matching branch wins, so
        /// reordering changes results. Several branches require the SecureCargo action to be held,
        /// which separates securing from the ordinary pick-up or use.
        /// </summary>
        public bool ShouldOffer(NetworkInteraction target)
        {
            // Cannons are never offered as loose items.
            if (target is PhysicalItem item && item.GetComponent<PirateersCannon>())
                return false;

            if (target is PirateersAnchorRemoval)
                return motor && motor.GetAction("SecureCargo").IsPressed();

            // Offered only when the held item is exactly the load bound to this drop's rope.
            if (target is PirateersAnchorDrop drop)
                return interactions && interactions.HeldItem && drop.rope && drop.rope.load.value &&
                    interactions.HeldItem == drop.rope.load.value.GetComponent<PhysicalItem>();

            if (target is PhysicalItem loaded && loaded.GetComponent<PirateersAnchorLoad>() is { Bound: true })
                return true;

            // Ragdoll handles are offered only on a ragdolled body or on a detached part that is
            // available.
            if (target is RagdollHandle remote &&
                remote.GetComponent<NetworkRagdoll>() is not { IsRagdolled: true } &&
                remote.GetComponent<DetachedBodyPart>() is not { IsAvailable: true })
                return false;

            if (target is ItemSocket socket)
            {
                // A socket holding a bound anchor load is not offered; the load itself is handled
                // by the branch above.
                if (socket.Occupant &&
                    socket.Occupant.GetComponent<PirateersAnchorLoad>() is { Bound: true }) return false;

                if (!socket.Occupant)
                {
                    // An empty rum carrier socket defers to socket.Accepts. Any other empty socket
                    // needs a paid held item whose kind matches this socket's entry in the parent
                    // rig.
                    var carried = interactions && interactions.HeldItem ?
                        interactions.HeldItem.GetComponent<PirateersItem>() : null;
                    var rig = socket.GetComponentInParent<PirateersEquipmentRig>();
                    if (socket.GetComponentInParent<PirateersRumCarrier>())
                        return carried && socket.Accepts(carried.Physical);
                    return carried && !carried.Unpaid && carried.definition && rig && rig.sockets != null &&
                        System.Array.Exists(rig.sockets, entry => entry.socket == socket &&
                            entry.kind == carried.definition.kind);
                }

                if (socket.Occupant.GetComponent<OccupiedStation>() is { IsOccupied: true })
                    return false;

                var bound = socket.Occupant.GetComponent<PirateersItem>();
                // A socketed item that is not installed is offered freely; an installed one needs
                // SecureCargo. The motor is fetched again lazily if it was missing at Awake.
                if (bound && !bound.IsInstalled) return true;

                if (motor == null) motor = GetComponent<PlayerMotor>();
                return motor && motor.GetAction("SecureCargo").IsPressed();
            }

            // Applies the same socket rules when the socketed item itself is targeted instead of
            // its socket.
            if (target is PhysicalItem inSocket && inSocket.State == PhysicalItemState.Socketed &&
                inSocket.GetComponent<PirateersItem>())
            {
                if (inSocket.GetComponent<OccupiedStation>() is { IsOccupied: true })
                    return false;

                if (!inSocket.GetComponent<PirateersItem>().IsInstalled) return true;
                if (motor == null) motor = GetComponent<PlayerMotor>();
                return motor && motor.GetAction("SecureCargo").IsPressed();
            }

            // Holding SecureCargo suppresses a station's primary input, so the modifier never
            // triggers it.
            if (target is IStationPrimaryInput && motor &&
                motor.GetAction("SecureCargo").IsPressed())
                return false;

            // Rescue, hull work and repair targets are hidden while they are not actionable.
            if ((target is PirateersRescue or PirateersHullWork or PirateersRepairStation) &&
                !target.IsActionable)
                return false;

            // Cargo on a cleat is offered freely, to untie it. Cargo that is not on a cleat (cleat
            // below 0) needs SecureCargo held, so securing it does not clash with picking it up.
            if (!(target is PirateersCargo cargo) || cargo.cleat.value >= 0) return true;
            if (motor == null) motor = GetComponent<PlayerMotor>();
            return motor && motor.GetAction("SecureCargo").IsPressed();
        }

        /// <summary>
        /// Puts back the saved radius and clears the sentinel. It runs every off-ladder TryMove and
        /// in OnDisable, so a narrowed body does not persist.
        /// </summary>
        void RestoreLadderBody()
        {
            if (ladderBody && normalBodyRadius > 0f) ladderBody.radius = normalBodyRadius;
            ladderBody = null;
            normalBodyRadius = -1f;
        }

        void OnDisable() => RestoreLadderBody();

        /// <summary>
        /// Set early in TryMove from this player's camera, and again after a swim move from the
        /// local view camera; early returns keep the first value.
        /// </summary>
        public bool Underwater { get; private set; }

        /// <summary>
        /// Records the camera's local pose so Update can restore it after a death moved it.
        /// </summary>
        void Awake()
        {
            player = GetComponent<NetworkPlayer>();
            interactions = GetComponent<InteractionController>();
            motor = GetComponent<PlayerMotor>();
            playerCamera = GetComponentInChildren<Camera>(true);
            if (playerCamera)
            {
                cameraLocalPosition = playerCamera.transform.localPosition;
                cameraLocalRotation = playerCamera.transform.localRotation;
            }
        }

        /// <summary>
        /// Returns true when it moved the controller itself and false to leave movement to the
        /// normal walker; result is non-zero only on the swim path.
        /// </summary>
        public bool TryMove(CharacterController controller, Vector2 input, bool sprint, bool jump,
            bool locked, float dt, out Vector3 result)
        {
            // The body radius is saved once, then clamped to the passage radius: a normal radius
            // of 0.4 on a 0.25 passage becomes 0.25.
            if (interactions.CurrentStation is PirateersLookoutLadder ladderPassage &&
                ladderPassage.passageBodyRadius > 0f)
            {
                if (normalBodyRadius < 0f)
                {
                    ladderBody = controller;
                    normalBodyRadius = controller.radius;
                }
                controller.radius = Mathf.Min(normalBodyRadius, ladderPassage.passageBodyRadius);
            }
            else RestoreLadderBody();

            result = Vector3.zero;
            var session = PirateersSessionState.Current;
            var water = PirateersWater.Current;
            // Without a session or encounter, water or config, or during a transition, normal
            // movement runs.
            if ((!session && !PirateersIslandEncounter.Current) ||
                !water || !config || session && session.IsTransitioning) return false;
            Underwater = playerCamera &&
                playerCamera.transform.position.y < water.Height(playerCamera.transform.position);
            // Pushes pending Transform changes into physics so the controller collides against the
            // ship's current pose.
            if (transform.parent && transform.parent.GetComponent<PirateersShip>()) Physics.SyncTransforms();
            var station = interactions.CurrentStation;
            // Leaving a ladder hands over the ship's velocity at this point and blocks
            // re-parenting for 0.35 s.
            if (lastLadder && station != lastLadder)
            {
                motor.InheritSurfaceVelocity(lastLadder.ship.PointVelocity(transform.position));
                detachedUntil = Time.time + 0.35f;
                lastLadder = null;
            }
            if (station)
            {
                if (station is PirateersHandControl)
                {
                    if (station is PirateersLookoutLadder currentLadder) lastLadder = currentLadder;
                    // Hand controls pull the body toward the seat at capped speed: swing ropes at
                    // their maximumSpeed plus 5 per second, others at 4. Other stations snap
                    // exactly onto the seat.
                    controller.Move(Vector3.ClampMagnitude(
                        station.SeatAnchor.position - transform.position,
                        dt * (station is PirateersSwingRope rope && rope.config ?
                            rope.config.maximumSpeed + 5f : 4f)));
                    // A capstan bar's seat orbits the drum: the body faces along it, so a forward
                    // push walks the bar round.
                    if (station is PirateersCapstanHandle) transform.rotation = station.SeatAnchor.rotation;
                }
                else MoveExact(controller, station.SeatAnchor.position,
                    station.SeatAnchor.rotation);
                return true;
            }
            if (boardStarted.value > 0d)
            {
                // The climb lasts 1.1 s. For the first 55% the body rises at boardFrom's x and z
                // to 0.8 m above the boarding point, and for the rest it moves onto the point,
                // each leg eased by smoothstep. For example, progress 0.275 gives amount 0.5 and a
                // point halfway up.
                var progress = Mathf.Clamp01((float)(PirateersWater.Seconds - boardStarted.value) / 1.1f);
                var vessel = boardingVessel.value ? boardingVessel.value.GetComponent<PirateersShip>() : null;
                if (!vessel || !vessel.boardingPoint) return false;
                var stern = vessel.boardingPoint.position;
                var surface = new Vector3(boardFrom.value.x, stern.y + 0.8f, boardFrom.value.z);
                var amount = progress < 0.55f ? progress / 0.55f : (progress - 0.55f) / 0.45f;
                amount = amount * amount * (3f - 2f * amount);
                var position = progress < 0.55f ? Vector3.Lerp(boardFrom.value, surface, amount) :
                    Vector3.Lerp(surface, stern, amount);
                MoveExact(controller, position, transform.rotation);
                return true;
            }
            var surfaceHeight = water.Height(transform.position);
            // An exhausted player on deck who is more than 0.4 m above the water sinks at 1 m/s.
            if (exhausted.value && !swimming.value && transform.position.y > surfaceHeight + 0.4f)
            {
                controller.Move(Vector3.down * dt);
                return true;
            }
            // Wet means more than 0.1 m below the surface while airborne, or more than 0.55 m
            // below even while grounded.
            var wet = transform.position.y < surfaceHeight - 0.1f && (!controller.isGrounded ||
                transform.position.y < surfaceHeight - 0.55f);
            if (!wet && !swimming.value && !exhausted.value) return false;
            // Standing dry and not exhausted ends swimming: velocity is cleared and a dry report
            // is sent.
            if (!wet && controller.isGrounded && !exhausted.value)
            {
                velocity = Vector3.zero;
                Report(false, false, false);
                return false;
            }
            // Levels pitch and roll exponentially; at 60 fps each frame closes about 18% of the
            // tilt.
            transform.rotation = Quaternion.Slerp(transform.rotation,
                Quaternion.Euler(0, transform.eulerAngles.y, 0), 1f - Mathf.Exp(-12f * dt));
            sprinting = sprint && !exhausted.value;
            diving = !exhausted.value && motor.GetAction("Crouch").IsPressed();
            // Carried cargo cuts speed to 55%.
            var speed = (sprinting ? config.fastSwimSpeed : config.swimSpeed) * (CarryingCargo ? 0.55f : 1f);
            var target = locked || exhausted.value ? Vector3.zero :
                Vector3.ProjectOnPlane(transform.right * input.x + transform.forward * input.y,
                    Vector3.up) * speed;
            if (harpoon.value is PirateersHarpoon harpoonLine && harpoonLine.Reeling)
                target = harpoonLine.CrewPull(transform.position);
            // Horizontal velocity approaches the target at 5 m/s per second.
            velocity = Vector3.MoveTowards(velocity, target, dt * 5f);
            // Vertical speed springs toward 1.15 m below the surface, or 0.8 m when exhausted,
            // with gain 4 and a limit of ±3. From y=-0.5 under a surface at 0, that gives
            // (0-1.15+0.5)*4 = -2.6. Diving adds -1.8 and jumping adds 1.2.
            var vertical = Mathf.Clamp((surfaceHeight - (exhausted.value ? 0.8f : 1.15f) -
                transform.position.y) * 4f, -3f, 3f);
            if (diving) vertical -= 1.8f;
            if (jump && !exhausted.value) vertical += 1.2f;
            // A rescuer tows an exhausted swimmer toward a point 0.8 m behind them, at gain 3 and
            // at most 4 m/s. This replaces the horizontal velocity unless a harpoon holds the
            // player.
            if (rescuer.value && exhausted.value && !harpoon.value)
            {
                var pull = rescuer.value.transform.position -
                    rescuer.value.transform.forward * 0.8f;
                velocity = Vector3.ClampMagnitude((pull - transform.position) * 3f, 4f);
            }
            controller.Move((velocity + Vector3.up * vertical) * dt);
            Underwater = NetworkPlayer.LocalViewCamera && NetworkPlayer.LocalViewCamera.transform.position.y <
                water.Height(NetworkPlayer.LocalViewCamera.transform.position);
            result = velocity;
            Report(true, sprinting, Underwater);
            return true;
        }

        /// <summary>
        /// Owner only, at most once per 0.1 s of unscaled time.
        /// </summary>
        void Report(bool wet, bool fast, bool under)
        {
            if (!isOwner || Time.unscaledTime < nextReport) return;
            nextReport = Time.unscaledTime + 0.1f; ReportServerRpc(wet, fast, under);
        }

        /// <summary>
        /// The server recomputes swimming from its own view of the position. The client's wet flag
        /// counts only within 0.4 m above the surface, and being 0.6 m below counts regardless.
        /// Diving is set server-side at 1.5 m deep. These fields drive the vitals tick.
        /// </summary>
        [ServerRpc(requireOwnership = true, channel = Channel.ReliableOrdered)]
        void ReportServerRpc(bool wet, bool fast, bool under)
        {
            var water = PirateersWater.Current;
            if (!water || !config) return;
            var nearSurface = transform.position.y < water.Height(transform.position) + 0.4f;
            swimming.value = nearSurface && (wet || transform.position.y < water.Height(transform.position) - 0.6f);
            sprinting = fast && swimming.value;
            diving = swimming.value && transform.position.y + 1.5f < water.Height(transform.position);
        }

        void Update()
        {
            var session = PirateersSessionState.Current;
            if (!isSpawned || (!session && !PirateersIslandEncounter.Current) || !config) return;
            if (isOwner && wasDead && !player.IsDead && playerCamera)
                playerCamera.transform.SetLocalPositionAndRotation(cameraLocalPosition, cameraLocalRotation);
            wasDead = player.IsDead;
            if (isServer)
            {
                if (!player.IsDead && (!session || !session.IsTransitioning))
                {
                    // Uses the pelvis while ragdolled, because the ragdoll can drift away from the
                    // transform.
                    var bodyState = GetComponent<NetworkRagdoll>();
                    var position = bodyState.IsRagdolled && bodyState.Pelvis ?
                        bodyState.Pelvis.position : transform.position;
                    // A dry-downed body that falls into the water becomes a wet rescue: the
                    // ragdoll is released and the timer is capped at rescueSeconds.
                    if (exhausted.value && !swimming.value && PirateersWater.Current &&
                        position.y < PirateersWater.Current.Height(position) - 0.2f)
                    {
                        swimming.value = true;
                        rescue.value = Mathf.Min(rescue.value, config.rescueSeconds);
                        bodyState.SetRagdolled(false);
                    }
                    // Completes the climb 1.1 s after it started. The boarding fields are cleared
                    // even when the vessel is gone, so a climb cannot stall.
                    if (boardStarted.value > 0d &&
                        PirateersWater.Seconds - boardStarted.value >= 1.1f)
                    {
                        var vessel = boardingVessel.value ? boardingVessel.value.GetComponent<PirateersShip>() : null;
                        if (vessel && vessel.boardingPoint)
                        {
                            interactions.ServerPlaceAt(vessel.boardingPoint, false);
                            swimming.value = false;
                            rescuer.value = null;
                        }
                        boardStarted.value = 0;
                        boardingVessel.value = null;
                    }
                    if (Time.time >= nextVitals)
                    {
                        // Delta is real elapsed time clamped to 0.25 s, and 0.1 s on the first
                        // tick; a 0.6 s hitch counts as 0.25.
                        var delta = lastVitalsTime > 0f ?
                            Mathf.Clamp(Time.time - lastVitalsTime, 0, 0.25f) : 0.1f;
                        lastVitalsTime = Time.time;
                        nextVitals = Time.time + 0.1f;
                        if (exhausted.value)
                        {
                            rescue.value = PirateersRules.Countdown(rescue.value, delta);
                            if (rescue.value <= 0f)
                            {
                                GetComponent<NetworkHealth>().ServerKill();
                                if (session) session.RecordDeath(player.owner);
                            }
                        }
                        else if (swimming.value)
                        {
                            // Cold speeds stamina drain, so cold 1 drains 1.25 times as fast.
                            // While diving, breath drains 0.1 per second, so a full breath lasts
                            // 10 s; otherwise it recovers 0.5 per second.
                            var cold = PirateersWeather.Current ? PirateersWeather.Current.State.cold : 0f;
                            stamina.value = PirateersRules.SwimmingStamina(stamina.value,
                                delta * (1f + 0.25f * cold), config.swimSeconds, sprinting, CarryingCargo);
                            breath.value = diving ? Mathf.Max(0, breath.value - delta / 10f) :
                                Mathf.Min(1, breath.value + delta * 0.5f);
                            if (stamina.value <= 0f || breath.value <= 0f) BeginRescue(true);
                        }
                        else
                        {
                            // On land, stamina refills 0.2 per second, 5 s from empty, and breath
                            // is full.
                            stamina.value = Mathf.Min(1, stamina.value + delta * 0.2f);
                            breath.value = 1;
                        }
                    }
                }
                else lastVitalsTime = Time.time;
            }
        }

        /// <summary>
        /// Diagnostic contact log for the owner, printed only when tracing support is on.
        /// </summary>
        void OnControllerColliderHit(ControllerColliderHit hit)
        {
            if (!isOwner || !PirateersValidationClient.TracingSupport || !hit.collider) return;
            var item = hit.collider.GetComponentInParent<PhysicalItem>();
            if (!item) return;
            var soft = item.GetComponent<NetworkRigidbody>()?.softParent;
            Debug.Log($"PIRATEERS CONTACT time={Time.time:0.000} item={item.name} state={item.State} heldBySelf={interactions.CarriesItem(item)} frame={(soft ? soft.name : "")} normal={hit.normal:F3} move={hit.moveDirection:F3} itemLocal={ShipLocalPosition(item.transform.position):F3}");
        }

        /// <summary>
        /// Position relative to the session ship, or unchanged world space without one.
        /// </summary>
        Vector3 ShipLocalPosition(Vector3 world)
        {
            var session = PirateersSessionState.Current;
            return session && session.ship ? session.ship.transform.InverseTransformPoint(world) : world;
        }

        /// <summary>
        /// Picks a reference ship in priority order: the station's ship, then the ship of the
        /// socket holding the station item, the moving footing, the current parent, and finally the
        /// authoritative ship. The body is parented to it while alive at a station on a ship, or
        /// while standing on board outside the detach window.
        /// </summary>
        void LateUpdate()
        {
            if (!isSpawned || !isOwner || !player || !motor || !interactions) return;
            var session = PirateersSessionState.Current;
            var activeEncounter = PirateersIslandEncounter.Current;
            var authoritativeShip = session ? session.ship :
                activeEncounter ? activeEncounter.ship : null;
            if (!authoritativeShip) return;
            if (motor.JumpedThisFrame) detachedUntil = Time.time + 0.35f;
            var alive = !player.IsDead && !GetComponent<NetworkRagdoll>().IsRagdolled;
            var stationItem = interactions.CurrentStation
                ? interactions.CurrentStation.GetComponent<PhysicalItem>() : null;
            var stationShip = interactions.CurrentStation
                ? interactions.CurrentStation.GetComponentInParent<PirateersShip>() : null;
            if (!stationShip && stationItem && stationItem.Socket)
                stationShip = stationItem.Socket.GetComponentInParent<PirateersShip>();
            var footingShip = motor.MovingSurface
                ? motor.MovingSurface.GetComponent<PirateersShip>() : null;
            var parentShip = transform.parent ? transform.parent.GetComponent<PirateersShip>() : null;
            var frame = stationShip ? stationShip : footingShip ? footingShip :
                parentShip ? parentShip : authoritativeShip;
            var heldAtStation = alive && interactions.CurrentStation && stationShip;
            var shipHeight = frame.transform.InverseTransformPoint(transform.position).y;
            // Counts as footing while already parented to the frame and between 0.5 and 1.3 m
            // above its origin.
            var surfaceFooting = transform.parent == frame.transform &&
                shipHeight > 0.5f && shipHeight < 1.3f;
            var standingAboard = alive && !swimming.value && boardStarted.value <= 0 &&
                Time.time >= detachedUntil &&
                (motor.IsGrounded || motor.MovingSurface == frame.transform || surfaceFooting) &&
                (frame.Contains(transform.position) ||
                    frame.OnLookout(transform.position));
            var reparent = heldAtStation || standingAboard ? frame.transform : null;
            // Unparents only from a ship; a body under some other parent is left where it is.
            if (transform.parent != reparent &&
                (reparent || parentShip))
                transform.SetParent(reparent, true);
            // Loose living bodies are kept upright about the world vertical.
            if (!reparent && alive)
                transform.rotation = Quaternion.Euler(0, transform.eulerAngles.y, 0);
        }

        /// <summary>
        /// Disabling the controller lets the pose be written directly, without Move's collision
        /// sweep.
        /// </summary>
        static void MoveExact(CharacterController c, Vector3 p, Quaternion r)
        {
            c.enabled = false; c.transform.SetPositionAndRotation(p, r); c.enabled = true;
        }

        /// <summary>
        /// Finds the nearest ship whose boarding point is within 4 m. The swimmer must be within
        /// 1.4 m of its centre line sideways and more than 4.6 m behind its origin, and the ship
        /// must be sunk no more than 1 m. A requested ship limits the search to that ship.
        /// </summary>
        PirateersShip BoardingCandidate(PirateersShip requested = null)
        {
            var session = PirateersSessionState.Current;
            if ((!session && !PirateersIslandEncounter.Current) ||
                (session && session.IsTransitioning) || player.IsDead ||
                !swimming.value || boardStarted.value > 0d) return null;
            PirateersShip candidate = null;
            var best = 4f;
            foreach (var ship in PirateersShip.Live)
            {
                if (!ship || !ship.boardingPoint) continue;
                if (requested && ship != requested) continue;
                if (ship.SinkDepth > 1f) continue;
                var local = ship.transform.InverseTransformPoint(transform.position);
                var distance = Vector3.Distance(transform.position, ship.boardingPoint.position);
                if (Mathf.Abs(local.x) >= 1.4f || local.z >= -4.6f || distance >= best) continue;
                candidate = ship; best = distance;
            }
            return candidate;
        }

        /// <summary>
        /// Unity's object-to-bool conversion turns the candidate into true or false.
        /// </summary>
        public bool CanBoard(PirateersShip requested = null) => BoardingCandidate(requested);

        /// <summary>
        /// Checks both climb legs for obstacles and tests the destination for bodies with a
        /// slightly slimmer capsule. Only then does it set the synced fields that TryMove animates
        /// and Update completes. Each failure posts a notice and returns.
        /// </summary>
        public void ServerBoard(PirateersShip requested = null)
        {
            if (!isServer) return;
            var ship = BoardingCandidate(requested);
            if (!ship)
            {
                if (PirateersSessionState.Current) PirateersSessionState.Current.notice.value =
                    "Swim to the open stern recovery point to climb aboard.";
                return;
            }
            var destination = ship.boardingPoint.position;
            var approach = new Vector3(transform.position.x, destination.y + 0.8f, transform.position.z);
            if (BoardingBlocked(transform.position, approach, ship) ||
                BoardingBlocked(approach, ship.boardingPoint.position, ship))
            {
                if (PirateersSessionState.Current) PirateersSessionState.Current.notice.value =
                    "Boarding path blocked. Clear the stern recovery corridor.";
                return;
            }
            var probe = GetComponent<CharacterController>();
            var probeBase = destination + Vector3.up * probe.radius;
            var probeTop = destination + Vector3.up * (probe.height - probe.radius);
            var occupants = Physics.OverlapCapsule(
                probeBase, probeTop, probe.radius * 0.9f, ~0,
                QueryTriggerInteraction.Ignore);
            foreach (var occupant in occupants)
            {
                if (occupant.transform.IsChildOf(transform) || IsRecoveryHandle(occupant, ship)) continue;
                if (PirateersSessionState.Current) PirateersSessionState.Current.notice.value =
                    "Boarding space occupied. Clear the stern recovery point.";
                Debug.Log("PIRATEERS BOARD destination blocked by " + occupant.name +
                          " at " + occupant.bounds);
                return;
            }
            boardingVessel.value = ship; boardFrom.value = transform.position;
            boardStarted.value = PirateersWater.Seconds;
        }

        /// <summary>
        /// The ship's own Board action collider is exempt, so the handle never blocks its own
        /// recovery point.
        /// </summary>
        static bool IsRecoveryHandle(Collider collider, PirateersShip ship)
        {
            var action = collider.GetComponent<PirateersAction>();
            return action && action.action == PirateersActionKind.Board &&
                action.GetComponentInParent<PirateersShip>() == ship;
        }

        /// <summary>
        /// Leaves the player at half stamina, full breath and a fresh rescue timer.
        /// </summary>
        public void ServerRevive()
        {
            if (!isServer) return;
            exhausted.value = false; GetComponent<NetworkHealth>().ServerResetHealth();
            GetComponent<NetworkRagdoll>().SetRagdolled(false);
            stamina.value = 0.5f; breath.value = 1; rescue.value = config.rescueSeconds;
            rescuer.value = null;
        }

        /// <summary>
        /// A full reset on top of ServerRevive: stamina full, boarding and swimming cleared, and
        /// any harpoon line released.
        /// </summary>
        public void ServerReset()
        {
            if (!isServer) return;
            player.ServerRevive(); GetComponent<NetworkRagdoll>()?.SetRagdolled(false);
            ServerRevive(); stamina.value = 1; boardStarted.value = 0; boardingVessel.value = null; swimming.value = false;
            if (harpoon.value is PirateersHarpoon line) line.Release();
            harpoon.value = null;
        }

        /// <summary>
        /// True when either hand slot, 0 or 1, holds cargo.
        /// </summary>
        bool CarryingCargo => interactions &&
            ((interactions.ItemInHand(0) &&
                  interactions.ItemInHand(0).GetComponent<PirateersCargo>()) ||
             (interactions.ItemInHand(1) &&
                  interactions.ItemInHand(1).GetComponent<PirateersCargo>()));

        /// <summary>
        /// Sweeps the player's capsule, lifted 0.04 m and slimmed to 85%, along the leg.
        /// Zero-length legs pass. Hits on the player, the recovery handle or the active slot item
        /// are ignored.
        /// </summary>
        bool BoardingBlocked(Vector3 from, Vector3 to, PirateersShip ship)
        {
            var delta = to - from;
            if (delta.sqrMagnitude < 0.0001f) return false;
            var collider = GetComponent<CharacterController>();
            var hits = Physics.CapsuleCastAll(from + Vector3.up * (collider.radius + 0.04f),
                from + Vector3.up * (collider.height - collider.radius), collider.radius * 0.85f,
                delta.normalized, delta.magnitude, ~0, QueryTriggerInteraction.Ignore);
            foreach (var hit in hits)
            {
                if (hit.collider.transform.IsChildOf(transform) ||
                    IsRecoveryHandle(hit.collider, ship) ||
                    interactions.IsActiveSlotItem(
                        hit.collider.GetComponentInParent<PhysicalItem>())) continue;
                Debug.Log("PIRATEERS BOARD corridor blocked by " + hit.collider.name +
                          " at " + hit.point);
                return true;
            }
            return false;
        }
    }
}
