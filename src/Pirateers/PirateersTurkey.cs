/*
 * Runs a networked turkey cargo whose physics runs on the server, plus the ship nail it can be
 * tied to. On each physics step the server frees the shore mooring while the turkey is being
 * dragged, drops a cleat whose rope condition has reached zero, and re-anchors a joint leash. The
 * anchor is chosen in this order: the shore point, the tied nail, then the dragging handler's
 * hand. Unless a transition is running, the server then drifts agitation and steers the body away
 * from the nearest player, with hops and deck-relative motion. Every peer draws the rope in
 * LateUpdate from the synced values. GroundSupport, OnShip and PathClear all reuse one 12-slot hit
 * buffer.
 */
using Interaction;
using PurrNet;
using Physical;
using Player;
using UnityEngine;

namespace Pirateers
{
    /// <summary>Server-authoritative turkey cargo with leash and panic.</summary>
    [DefaultExecutionOrder(100), UnityEngine.Scripting.Preserve]
    public sealed class PirateersTurkey : NetworkBehaviour, IPhysicalDragAnchorPolicy, IPhysicalDragPhysicsPolicy
    {
        /// <summary>
        /// The leash joint limit is this length minus 0.06. It is also the reach for taking the
        /// rope and the rope length used for the drawn sag.
        /// </summary>
        [Min(0.5f)] public float leashLength = 2.5f;
        /// <summary>
        /// Agitation scales running speed by up to 1.25: agitation 1 with the default 2.4 gives
        /// 3.0. Acceleration caps the steering force. The radius bounds which players count as a
        /// threat.
        /// </summary>
        [Min(0.1f)] public float fleeSpeed = 2.4f, fleeAcceleration = 8f, fleeRadius = 12f;
        /// <summary>
        /// Seconds between path decisions; MoveOnGround floors it at 0.1.
        /// </summary>
        [Min(0.1f)] public float decisionInterval = 0.25f;
        [Min(0f)] public float hopHeight = 0.25f;
        /// <summary>
        /// Hop gap bounds in seconds. MoveOnGround raises the minimum to at least 1 and the maximum
        /// to at least x + 1. The first hop after spawn ignores these and uses integer
        /// Random.Range(3, 6), which gives 3, 4 or 5 seconds.
        /// </summary>
        public Vector2 hopInterval = new Vector2(3.0f, 6.0f);
        public Transform shorePost;
        /// <summary>
        /// Synced 0..1 panic level. Frighten raises it and FixedUpdate drifts it back toward a
        /// wave-based target.
        /// </summary>
        public SyncVar<float> agitation = new SyncVar<float>(0.2f);
        public SyncVar<bool> shoreTied = new SyncVar<bool>(false);
        public SyncVar<Vector3> shoreAnchor = new SyncVar<Vector3>(default);
        public Vector3 DragAnchorLocal => new Vector3(0f, 0.9f, 0.4f);
        public bool IgnoreHandlerCollision => true;
        public bool UseSharedDragPhysics => false;
        public bool PersistentGrip => true;
        /// <summary>
        /// Has no effect off the server. Once set, TryAnchor prefers this point over any cleat or
        /// holder until FixedUpdate sees the turkey being dragged.
        /// </summary>
        public void ServerMoorAtShore(Vector3 point)
        {
            if (!isServer) return;
            shoreAnchor.value = point;
            shoreTied.value = true;
        }
        /// <summary>
        /// The rope renderer is created and toggled in LateUpdate, so this stays false until an
        /// anchor has first been found.
        /// </summary>
        public bool LeashVisible => rope && rope.enabled;

        // Shared panic model: full strength at the noise source, fading
        // linearly to zero at the given radius.
        public static float NoiseAgitation(float distance, float radius, float strength)
        {
            // Non-finite input, a non-positive radius or a non-positive strength gives 0, and a
            // negative distance counts as 0. Example: distance 3, radius 12, strength 0.8 gives
            // 0.8 × (1 − 0.25) = 0.6, and any distance of 12 or more gives 0.
            if (!float.IsFinite(distance) || !float.IsFinite(radius) || !float.IsFinite(strength) ||
                radius <= 0f || strength <= 0f) return 0f;
            return Mathf.Clamp01(strength) * Mathf.Clamp01(1f - Mathf.Max(0f, distance) / radius);
        }

        /// <summary>
        /// Runs only on the server outside transitions. Cargo that is delivered, not accepted or at
        /// zero integrity is skipped, and every other turkey gets agitation scaled by its distance
        /// from the noise.
        /// </summary>
        public static void FrightenNearby(Vector3 point, float radius, float strength)
        {
            var state = PirateersSessionState.Current;
            if (!state || !state.isServer || state.IsTransitioning) return;
            foreach (var cargo in state.Cargo)
            {
                if (!cargo || cargo.Delivered || !cargo.accepted.value || cargo.integrity.value <= 0f) continue;
                var turkey = cargo.GetComponent<PirateersTurkey>();
                if (turkey) turkey.Frighten(NoiseAgitation(Vector3.Distance(point, cargo.transform.position), radius, strength));
            }
        }
        /// <summary>
        /// Cached in Awake, except the joint and its kinematic anchor body, which UpdateLeash
        /// creates lazily on the server.
        /// </summary>
        PirateersCargo cargo; Physical.PhysicalItem item; Rigidbody body, leashPoint; Collider shape; ConfigurableJoint leash;
        bool leashActive;
        /// <summary>
        /// These schedule times are in PirateersWater.Seconds, not Unity time.
        /// </summary>
        LineRenderer rope; double nextDecision, nextWander, nextHop;
        /// <summary>
        /// Result of the last decision. While false the turkey brakes to the deck's speed and
        /// neither hops nor turns.
        /// </summary>
        bool pathClear;
        Vector3 flightDirection;
        /// <summary>
        /// Swerve angle in degrees, kept between wander refreshes so that every path candidate in
        /// one decision shares it.
        /// </summary>
        float escapeSwerve;
        /// <summary>
        /// Solver iterations are raised to at least 12 position and 8 velocity, and higher values
        /// already on the body are kept.
        /// </summary>
        void Awake()
        {
            cargo = GetComponent<PirateersCargo>();
            item = GetComponent<Physical.PhysicalItem>();
            body = GetComponent<Rigidbody>();
            shape = GetComponent<Collider>();
            if (body)
            {
                body.solverIterations = Mathf.Max(12, body.solverIterations);
                body.solverVelocityIterations = Mathf.Max(8, body.solverVelocityIterations);
            }
        }
        /// <summary>
        /// Only the server runs the behaviour schedule, and the first decision happens on the next
        /// physics step.
        /// </summary>
        protected override void OnSpawned()
        {
            if (!isServer) return;
            nextDecision = nextWander = PirateersWater.Seconds;
            nextHop = nextDecision + Random.Range(3, 6);
            flightDirection = transform.forward;
        }
        /// <summary>
        /// This is false once the cargo is missing, unaccepted, delivered or destroyed; the server
        /// then releases the leash.
        /// </summary>
        bool Alive => cargo && cargo.accepted.value && !cargo.Delivered && cargo.integrity.value > 0f;
        public Vector3 RopeAttachment =>
            body ? body.worldCenterOfMass : transform.position;
        /// <summary>
        /// When the cleat index is valid but the nail is missing, this returns false without
        /// falling back to the holder. An out-of-range cleat index falls through to the drag check,
        /// which needs both a primary holder and the Dragged state.
        /// </summary>
        bool TryAnchor(out Vector3 anchor)
        {
            if (shoreTied.value) { anchor = shoreAnchor.value; return true; }
            anchor = default;
            var state = PirateersSessionState.Current;
            if (cargo.cleat.value >= 0 && state && state.ship && cargo.cleat.value < state.ship.cleats.Length)
            {
                var nail = state.ship.cleats[cargo.cleat.value];
                if (!nail) return false;
                var mooring = nail.GetComponentInChildren<PirateersTurkeyMooring>();
                anchor = mooring ? mooring.RopePosition : nail.position;
                return true;
            }
            var handler = item.PrimaryHolder;
            if (!handler || item.State != PhysicalItemState.Dragged) return false;
            anchor = handler.DragAnchorWorld(DragAnchorLocal);
            return true;
        }
        /// <summary>
        /// The hand must be within 2 of the nail, and the animal within the length plus 0.15 of the
        /// hand. With length 2.5 the animal may be up to 2.65 away.
        /// </summary>
        public static bool CanTransferRope(Vector3 animal, Vector3 hand, Vector3 nail, float length)
        {
            const float attachRange = 2f, eyeTolerance = 0.15f;
            if (!float.IsFinite(length) || length <= 0f) return false;
            if ((hand - nail).sqrMagnitude > attachRange * attachRange) return false;
            return (animal - hand).sqrMagnitude <= (length + eyeTolerance) * (length + eyeTolerance);
        }
        public bool CanTie(Interaction.InteractionController handler, int index)
        {
            return Alive && handler && item.IsHeldBy(handler) && cargo.CanTieToCleat(index, handler);
        }
        /// <summary>
        /// The cleat tie is attempted first, and the holder drops the rope only if it succeeds, so
        /// a failed tie leaves the turkey held.
        /// </summary>
        public bool ServerTie(Interaction.InteractionController handler, int index)
        {
            if (!isServer || !CanTie(handler, index) || !cargo.ServerTieToCleat(index, handler)) return false;
            item.ServerDrop(handler);
            return true;
        }
        /// <summary>
        /// Reach is measured from the body's centre of mass to the point where the handler would
        /// grip, so a turkey farther away than leashLength cannot be picked up.
        /// </summary>
        public bool CanTakeRope(Interaction.InteractionController handler) =>
            Alive && handler && handler.HandsFree && !handler.DraggedItem &&
            Vector3.Distance(RopeAttachment, handler.DragAnchorWorld(DragAnchorLocal)) <= leashLength;
        /// <summary>
        /// The cleat is untied before pickup is attempted, and the returned value is the pickup
        /// result.
        /// </summary>
        public bool ServerTakeRope(Interaction.InteractionController handler)
        {
            if (!isServer || !CanTakeRope(handler) || !cargo.ServerUntie()) return false;
            return item.ServerPickup(handler);
        }
        public void ServerReleaseRope(Interaction.InteractionController handler)
        {
            if (isServer && handler && item.IsHeldBy(handler)) item.ServerDrop(handler);
        }
        /// <summary>
        /// The joint anchor is in the body's local space, and the connected anchor is the origin of
        /// the kinematic point. Linear motion is limited to a hard sphere with no spring or damper,
        /// rotation stays free, and the joint never breaks or collides with its point.
        /// </summary>
        public static void ConfigureLeash(ConfigurableJoint joint, Rigidbody point, Vector3 attachment, float length)
        {
            joint.autoConfigureConnectedAnchor = false;
            joint.connectedBody = point;
            joint.anchor = attachment;
            joint.connectedAnchor = Vector3.zero;
            joint.xMotion = joint.yMotion = joint.zMotion = ConfigurableJointMotion.Limited;
            joint.angularXMotion = joint.angularYMotion = joint.angularZMotion = ConfigurableJointMotion.Free;
            joint.linearLimit = new SoftJointLimit { limit = ConstraintLength(length), contactDistance = 0.01f };
            joint.linearLimitSpring = new SoftJointLimitSpring { spring = 0f, damper = 0f };
            joint.projectionMode = JointProjectionMode.PositionAndRotation;
            joint.projectionDistance = 0.005f;
            joint.enableCollision = false;
            joint.breakForce = joint.breakTorque = Mathf.Infinity;
        }
        // Leave a small margin below the leash length so joint drift does
        // not stretch the rope past its visible length.
        static float ConstraintLength(float length) => Mathf.Max(0.1f, length - 0.06f);
        /// <summary>
        /// Deactivation only frees the linear axes rather than destroying the joint, so
        /// reactivating the leash reuses it. Reconfiguring happens only on activation or when
        /// leashLength has changed.
        /// </summary>
        void UpdateLeash(bool active, Vector3 anchor)
        {
            if (!active)
            {
                if (leash && leashActive) leash.xMotion = leash.yMotion = leash.zMotion = ConfigurableJointMotion.Free;
                leashActive = false;
                return;
            }
            if (!leashPoint)
            {
                // Placed in the turkey's scene at the anchor, so the first configured limit does
                // not yank the body from the origin.
                var go = new GameObject("Turkey leash anchor (server)");
                UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(go, gameObject.scene);
                leashPoint = go.AddComponent<Rigidbody>();
                leashPoint.isKinematic = true;
                leashPoint.useGravity = false;
                leashPoint.position = anchor;
            }
            if (!leash) leash = gameObject.AddComponent<ConfigurableJoint>();
            if (!leashActive || !Mathf.Approximately(leash.linearLimit.limit, ConstraintLength(leashLength)))
                ConfigureLeash(leash, leashPoint, body.centerOfMass, leashLength);
            leashActive = true;
            // MovePosition lets the kinematic point follow a moving hand or deck through the
            // physics step.
            leashPoint.MovePosition(anchor);
        }
        /// <summary>
        /// Shared by all three casts; hits beyond 12 are dropped.
        /// </summary>
        readonly RaycastHit[] groundHits = new RaycastHit[12];
        bool GroundAt(Vector3 point)
        {
            return GroundSupport(point, out _);
        }
        /// <summary>
        /// Casts down from 0.15 above the point for the collider's half-height plus 0.4; with a
        /// half-height of 0.3 the ray is 0.7 long. Ground is the nearest upward hit outside this
        /// hierarchy. The ship comes from that hit alone, so the result can be true with a null
        /// ship on land.
        /// </summary>
        bool GroundSupport(Vector3 point, out PirateersShip ship)
        {
            ship = null;
            float best = Mathf.Infinity;
            float extent = shape ? shape.bounds.extents.y : 0.4f;
            int count = gameObject.scene.GetPhysicsScene().Raycast(point + Vector3.up * 0.15f, Vector3.down,
                    groundHits, extent + 0.4f, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
                {
                // A floor must be outside this animal's own hierarchy and face upward.
                if (groundHits[i].collider && !groundHits[i].collider.transform.IsChildOf(transform) &&
                    groundHits[i].normal.y > 0.6f && groundHits[i].distance < best)
                {
                    best = groundHits[i].distance;
                    ship = groundHits[i].collider.GetComponentInParent<PirateersShip>();
                }
            }
            return !float.IsPositiveInfinity(best);
        }
        /// <summary>
        /// Unlike GroundSupport this reaches 0.1 farther and accepts any upward hit belonging to
        /// the given ship, not only the nearest one.
        /// </summary>
        public bool OnShip(PirateersShip ship)
        {
            if (!ship || !body) return false;
            float extent = shape ? shape.bounds.extents.y : 0.4f;
            int count = gameObject.scene.GetPhysicsScene().Raycast(body.worldCenterOfMass + Vector3.up * 0.15f, Vector3.down,
                    groundHits, extent + 0.5f, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
                {
                if (groundHits[i].collider && groundHits[i].collider.GetComponentInParent<PirateersShip>() == ship &&
                    groundHits[i].normal.y > 0.6f) return true;
            }
            return false;
        }
        /// <summary>
        /// The threat is the nearest living player inside fleeRadius, compared as squared
        /// distances. With a threat, the away direction is turned by a swerve refreshed every
        /// 0.8–1.6 s. Without one, a random whole-degree heading is picked every 1.5–3 s, and
        /// between those times the previous direction is kept.
        /// </summary>
        void ChooseFlight(double now)
        {
            NetworkPlayer threat = null;
            float best = fleeRadius * fleeRadius;
            foreach (var player in NetworkPlayer.LivePlayers)
            {
                if (!player || player.IsDead) continue;
                float distance = (player.transform.position - body.position).sqrMagnitude;
                if (distance < best) { best = distance; threat = player; }
            }
            if (threat)
            {
                // Refresh the randomized side change on a coarser cadence.
                // Updating Quaternion.Euler's random input every few ms applied
                // its full ±55 degree range to each path-search candidate.
                if (now >= nextWander)
                {
                    nextWander = now + Random.Range(0.8f, 1.6f);
                    escapeSwerve = Random.Range(-55f, 55f);
                }
                flightDirection = Quaternion.Euler(0f, escapeSwerve, 0f) *
                    FlightDirection(body.position, threat.transform.position, transform.forward);
            }
            else if (now >= nextWander)
            {
                nextWander = now + Random.Range(1.5f, 3f);
                flightDirection = Quaternion.Euler(0f, Random.Range(0, 360), 0f) * Vector3.forward;
            }
        }
        /// <summary>
        /// When the threat is almost straight above or below, the flattened fallback is used. A
        /// vertical fallback flattens to a zero vector, which MoveOnGround checks before turning.
        /// </summary>
        public static Vector3 FlightDirection(Vector3 animal, Vector3 threat, Vector3 fallback)
        {
            Vector3 away = Vector3.ProjectOnPlane(animal - threat, Vector3.up);
            return away.sqrMagnitude > 0.001f ? away.normalized : Vector3.ProjectOnPlane(fallback, Vector3.up).normalized;
        }
        /// <summary>
        /// The path is blocked if there is no ground 0.5 ahead, or if a 0.18-radius sweep over 0.55
        /// hits a foreign surface whose normal has an up component below 0.6, meaning steeper than
        /// about 53 degrees.
        /// </summary>
        bool PathClear(Vector3 direction)
        {
            if (!GroundAt(body.worldCenterOfMass + direction * 0.5f)) return false;
            int count = gameObject.scene.GetPhysicsScene().SphereCast(
                body.worldCenterOfMass + Vector3.up * 0.1f, 0.18f, direction,
                groundHits, 0.55f, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                // Upward-facing support and this animal's own colliders are not walls.
                if (groundHits[i].collider && !groundHits[i].collider.transform.IsChildOf(transform) &&
                    Vector3.Dot(groundHits[i].normal, Vector3.up) < 0.6f) return false;
            }
            return true;
        }
        void FixedUpdate()
        {
            // Clients only render; all forces, leash updates and synced writes happen here on the
            // server.
            if (!isServer || !isSpawned || !body) return;
            var state = PirateersSessionState.Current;
            if (!state || !Alive || body.isKinematic)
            {
                UpdateLeash(false, default);
                return;
            }
            // Being led by a holder on the rope clears any shore mooring.
            if (shoreTied.value && item.State == PhysicalItemState.Dragged && item.PrimaryHolder) shoreTied.value = false;
            // A broken ship line unties the turkey from its cleat.
            if (cargo.cleat.value >= 0 && cargo.ropeCondition.value <= 0f) cargo.cleat.value = -1;
            // This runs before the transition check, so the leash keeps holding while movement is
            // paused.
            UpdateLeash(TryAnchor(out var anchor), anchor);
            if (state.IsTransitioning) return;
            float waveAmplitude = PirateersWater.Current ? PirateersWater.Current.Amplitude(body.position) : 0f;
            // Agitation moves 0.04 per second toward 0.15 plus the wave amplitude. With a wave of
            // 0.25 the target is 0.4, and a frightened level of 1.0 takes about 15 s to settle
            // back there.
            agitation.value = Mathf.MoveTowards(agitation.value, Mathf.Clamp01(0.15f + waveAmplitude), Time.fixedDeltaTime * 0.04f);
            MoveOnGround(PirateersWater.Seconds, Time.fixedDeltaTime);
        }
        void MoveOnGround(double now, float dt)
        {
            // Each path decision first re-picks a heading, then probes whether that heading is
            // clear.
            if (now >= nextDecision)
            {
                nextDecision = now + Mathf.Max(0.1f, decisionInterval);
                ChooseFlight(now);
                var candidate = flightDirection;
                pathClear = PathClear(candidate);
                // A blocked forward path should not freeze every panicked
                // animal into the same wall. Prefer 45 degree deflections and
                // leave it stationary only when no ground arc is available.
                for (int step = 1; !pathClear && step <= 4; step++)
                    for (int side = 0; side < 2; side++)
                    {
                        // Candidates are tried in the order +45, −45, +90, −90 and so on up to
                        // ±180. The break only leaves the inner loop, but the outer condition
                        // stops once pathClear is set.
                        var deflected = Quaternion.Euler(0f, (side == 0 ? 1 : -1) * 45 * step, 0f) * candidate;
                        if (!PathClear(deflected)) continue;
                        flightDirection = deflected; pathClear = true; break;
                    }
            }
            // On a ship, the turkey travels with the current deck surface.
            if (!GroundSupport(body.worldCenterOfMass, out var ship)) return;
            var deckVelocity = ship ? ship.PointVelocity(body.position) : Vector3.zero;
            var relativeVelocity = Vector3.ProjectOnPlane(body.linearVelocity - deckVelocity, Vector3.up);
            // Running speed is measured relative to the ground below.
            var desired = pathClear ? flightDirection * fleeSpeed * (1f + agitation.value * 0.25f) : Vector3.zero;
            // This is a proportional gain of 6, capped at fleeAcceleration. Starting from rest
            // toward 3 m/s gives 18, which is clamped to the default 8 m/s².
            body.AddForce(Vector3.ClampMagnitude((desired - relativeVelocity) * 6f,
                Mathf.Max(0.1f, fleeAcceleration)), ForceMode.Acceleration);
            // A hop only starts when the body is not already rising more than 0.2 faster than the
            // deck.
            if (pathClear && now >= nextHop && hopHeight > 0f && body.linearVelocity.y - deckVelocity.y < 0.2f)
            {
                nextHop = now + Random.Range(Mathf.Max(1f, hopInterval.x),
                    Mathf.Max(hopInterval.x + 1f, hopInterval.y));
                // Launch speed is sqrt(2gh): with h 0.25 and g 9.81 that is about 2.21 m/s, enough
                // to reach hopHeight.
                body.AddForce(Vector3.up * Mathf.Sqrt(2f * Mathf.Abs(Physics.gravity.y) * hopHeight),
                    ForceMode.VelocityChange);
            }
            // Turns toward the heading at up to 240 degrees per second.
            if (pathClear && flightDirection.sqrMagnitude > 0.001f)
                body.MoveRotation(Quaternion.RotateTowards(body.rotation,
                    Quaternion.LookRotation(flightDirection), 240f * dt));
        }
        /// <summary>Midpoint of the shortest visually sagging segment.</summary>
        public static Vector3 RopeMidpoint(Vector3 a, Vector3 b, float length)
        {
            // The sag is half the rope's slack, sqrt(length² − span²), capped at 0.25. Points 2
            // apart with length 2.5 give 0.75, capped to 0.25, while a taut rope gives the plain
            // midpoint. A vertical span makes the projected down zero, so it gets no sag.
            var span = b - a;
            float half = Mathf.Sqrt(Mathf.Max(0f, length * length - span.sqrMagnitude)) * 0.5f;
            var down = span.sqrMagnitude > 0.001f ? Vector3.ProjectOnPlane(Vector3.down, span).normalized : Vector3.down;
            return (a + b) * 0.5f + down * Mathf.Min(0.25f, half);
        }
        /// <summary>
        /// Runs on every peer, so the rope and post follow synced state and local drag state.
        /// </summary>
        void LateUpdate()
        {
            if (shorePost)
            {
                shorePost.gameObject.SetActive(shoreTied.value);
                // The post sits 0.12 toward world −Z from the anchor with a fixed rotation, not
                // facing the turkey.
                shorePost.position = shoreAnchor.value - Vector3.forward * 0.12f;
                shorePost.rotation = Quaternion.identity;
            }
            // A shore-tied turkey still shows its rope after it stops being Alive. Any peer where
            // no anchor resolves hides the rope.
            if ((!Alive && !shoreTied.value) || !TryAnchor(out _))
            {
                if (rope) rope.enabled = false;
                return;
            }
            TryAnchor(out var anchor);
            if (!rope)
            {
                // Created once as a child of the turkey and reused; three points are enough for
                // the single sag midpoint.
                var go = new GameObject("Turkey leash");
                go.transform.SetParent(transform, false);
                rope = go.AddComponent<LineRenderer>();
                rope.positionCount = 3;
                rope.widthMultiplier = 0.025f;
                rope.sharedMaterial = PirateersPresentation.RopeMaterial;
            }
            rope.enabled = true;
            rope.SetPosition(0, RopeAttachment);
            rope.SetPosition(1, RopeMidpoint(RopeAttachment, anchor, leashLength));
            rope.SetPosition(2, anchor);
        }
        /// <summary>
        /// Only the server changes agitation; negative amounts are ignored and the sum is clamped
        /// to 1.
        /// </summary>
        public void Frighten(float amount)
        {
            if (isServer) agitation.value = Mathf.Clamp01(agitation.value + Mathf.Max(0f, amount));
        }
        /// <summary>
        /// The anchor object is not parented to the turkey, so it must be destroyed explicitly.
        /// Null checks make the second call, from OnDestroy after OnDespawned, harmless.
        /// </summary>
        void ClearLeash()
        {
            if (leash) UnityProxy.Destroy(leash);
            if (leashPoint) UnityProxy.Destroy(leashPoint.gameObject);
            leash = null; leashPoint = null; leashActive = false;
        }

        protected override void OnDespawned() { ClearLeash(); base.OnDespawned(); }
        protected override void OnDestroy() { ClearLeash(); base.OnDestroy(); }
    }

    /// <summary>Ship nail where a turkey rope can be tied or taken back.</summary>
    [UnityEngine.Scripting.Preserve]
    public sealed class PirateersTurkeyMooring : NetworkInteraction
    {
        /// <summary>
        /// The nail is actionable only when this ship is the session's current ship.
        /// </summary>
        public PirateersShip ship;
        /// <summary>
        /// Cleat index compared against each cargo's synced cleat value.
        /// </summary>
        public int index;
        public Vector3 RopePosition => transform.position;
        public override InteractionMode Mode => InteractionMode.Instant;
        public override bool AcceptsTriggerHits => true;
        public override string Prompt => Tied ? "Take turkey rope from nail" : "Tie turkey rope to nail";
        /// <summary>
        /// Returns the first cargo on this cleat that carries a turkey. It is null when this nail's
        /// ship is not the session ship.
        /// </summary>
        PirateersTurkey Tied
        {
            get
            {
                var state = PirateersSessionState.Current;
                if (!state || state.ship != ship) return null;
                foreach (var cargo in state.Cargo)
                    if (cargo && cargo.cleat.value == index) { var turkey = cargo.GetComponent<PirateersTurkey>(); if (turkey) return turkey; }
                return null;
            }
        }
        public override bool IsActionable => PirateersSessionState.Current && !PirateersSessionState.Current.IsTransitioning &&
            PirateersSessionState.Current.ship == ship;
        /// <summary>
        /// The reason text is overwritten along each branch, so a failure reports the last
        /// requirement it reached.
        /// </summary>
        protected override bool CanInteractWith(Interaction.InteractionController player, out string reason)
        {
            reason = "Hold a turkey rope first.";
            if (!IsActionable || !player) return false;
            var tied = Tied;
            if (tied) { reason = "Free your hand and move closer to the turkey."; return tied.CanTakeRope(player); }
            var turkey = player.DraggedItem ? player.DraggedItem.GetComponent<PirateersTurkey>() : null;
            if (!turkey) return false;
            // This is an early, informative rejection; ServerTie repeats the
            // check before the cargo becomes cleated.
            reason = "Bring the turkey onto the deck and closer to this free nail."; return turkey.CanTie(player, index);
        }
        protected override void OnInteractionCompleted(Interaction.InteractionController player)
        {
            // The server repeats the full check, which also guarantees DraggedItem is set in the
            // tie branch.
            if (!isServer || !CanInteractWith(player, out _)) return;
            var tied = Tied;
            if (tied) tied.ServerTakeRope(player);
            else player.DraggedItem.GetComponent<PirateersTurkey>().ServerTie(player, index);
        }
        /// <summary>
        /// Every hit uses id 1. The hit is accepted only on colliders inside this nail's hierarchy,
        /// stored in local space so it survives ship motion.
        /// </summary>
        public override bool TryCreateInteractionHit(RaycastHit hit, out ushort id, out Vector3 localPoint)
        {
            id = 1;
            localPoint = transform.InverseTransformPoint(hit.point);
            return hit.collider && hit.collider.transform.IsChildOf(transform);
        }
        /// <summary>
        /// The stored point is rebuilt in world space. It is rejected for any other id, non-finite
        /// input, a missing or disabled collider, or a distance of more than 3 cm from the
        /// collider; points inside the collider pass.
        /// </summary>
        public override bool TryResolveInteractionHit(ushort id, Vector3 localPoint, Vector3 requested,
            out Vector3 point, out Rigidbody body)
        {
            point = transform.TransformPoint(localPoint); body = null;
            const float tolerance = 0.03f;
            var collider = GetComponent<Collider>();
            if (id != 1 || !float.IsFinite(localPoint.x) || !float.IsFinite(localPoint.y) ||
                !float.IsFinite(localPoint.z) || !collider || !collider.enabled ||
                (collider.ClosestPoint(point) - point).sqrMagnitude > tolerance * tolerance) return false;
            body = collider.attachedRigidbody;
            return true;
        }
    }
}
