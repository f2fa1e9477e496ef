/*
 * Simulates a grabbable rope as a pendulum that the server runs in the local space of the rope's
 * pivot, and adds a small flickering torch effect. The occupying player's client reads input in
 * Operate and sends three kinds of server RPC: throttled pump and descend input, alternating-hand
 * climb strokes, and a jump-off request. The server integrates the rope in FixedUpdate through
 * Step and publishes the result in the offset, velocity and climbed SyncVars. It also undoes any
 * step that would drive the hanging body into a collider. On exit, the server computes a launch
 * velocity and sends it only to the actor's owner, while Update on every peer poses the grip and
 * line from the synced offset.
 */
using System;
using Interaction;
using Player;
using PurrNet;
using PurrNet.Modules;
using PurrNet.Packing;
using UnityEngine;
using UnityEngine.Scripting;

namespace Pirateers
{
    /// <summary>
    /// Tuning asset for the rope: the server's FixedUpdate and Step read the pumping, damping,
    /// speed and angle limits, and the climb RPC reads the climb step, interval and minimum hang.
    /// </summary>
    [CreateAssetMenu(menuName = "Project S/Pirateers/Swing rope")]
    public sealed class PirateersSwingConfig : ScriptableObject
    {
        [Min(0)] public float pumpingAcceleration = 8;
        [Min(0)] public float damping = .15f;
        [Range(1, 10)] public float maximumSpeed = 10;
        [Range(10, 85)] public float maximumAngle = 70;
        [Min(.5f)] public float handHeight = 1.25f;
        [Range(0, .3f)] public float grabBufferSeconds = .1f;
        [Min(.05f)] public float climbStep = .3f;
        [Min(.05f)] public float climbStrokeInterval = .2f;
        [Min(.1f)] public float descendSpeed = 1;
        [Min(.1f)] public float minimumHangLength = 2;
        [Min(0)] public float jumpUpSpeed = 3;
        [Min(0)] public float jumpForwardSpeed = 1;
    }

    [PreserveAttribute]
    public sealed class PirateersSwingRope : PirateersHandControl
    {
        public const float GrabLength = 1.6f, GrabRadius = .18f;
        public PirateersSwingConfig config;
        public float ropeLength = 8;
        public Transform grip;
        public LineRenderer line;
        /// <summary>
        /// Vector from the pivot (this transform) to the grip end, in this transform's local space;
        /// its length is the current hang length, and the server writes it every physics step.
        /// </summary>
        public SyncVar<Vector3> offset = new(new(0, -8, 0));
        /// <summary>
        /// Linear velocity of the grip end in the same local space, kept tangent to the rope by
        /// Step.
        /// </summary>
        public SyncVar<Vector3> velocity = new();
        /// <summary>
        /// Rope length climbed from the bottom; it shortens HangLength and is reset to zero on
        /// release.
        /// </summary>
        public SyncVar<float> climbed = new();
        int lastClimbHand;
        double lastClimbStroke;
        bool descending, wasOperating;
        readonly RaycastHit[] hits = new RaycastHit[16];
        /// <summary>
        /// pump is the last wished swing direction in rope-local space, at most length 1;
        /// priorCarrier is the ship point velocity from the previous physics step.
        /// </summary>
        Vector3 pump, priorCarrier;
        /// <summary>
        /// Server time of the last push input; drive and descent only apply within .25 seconds of
        /// it.
        /// </summary>
        double lastInput;
        float nextSend;
        bool jumpRelease;
        bool hadCarrier;
        public override string LeaveNoun => "swing rope";
        public override string Prompt => "Grab swinging rope · free hands";

        public override string ControlHint =>
            "WASD: pump swing · alternate RMB / LMB: climb · Ctrl: descend · Space: jump off";

        protected override bool UsesReleaseKey => false;
        /// <summary>
        /// With ropeLength 8 and climbed 6.5 this gives 1.5; the floor of 1 keeps the pendulum from
        /// collapsing to zero length.
        /// </summary>
        public float HangLength => Mathf.Max(1, ropeLength - climbed.value);
        protected override bool Available => config;

        protected override bool HasGameplayContext =>
            PirateersIslandEncounter.Current || base.HasGameplayContext;

        protected override bool ClaimsVesselControl => false;
        public override bool AcceptsTriggerHits => true;

        public override Vector3 InteractionPosition =>
            grip ? grip.position : transform.position;

        public override Transform SeatAnchor
        {
            get
            {
                // Moves the anchor to the rope tip lowered by handHeight, so the occupant hangs
                // below the point their hands hold.
                if (!seatAnchor || !config) return base.SeatAnchor;
                seatAnchor.position =
                    transform.TransformPoint(offset.value) - Vector3.up * config.handHeight;
                return seatAnchor;
            }
        }

        protected override void OnSpawned()
        {
            base.OnSpawned();
            if (isServer)
            {
                // Starts the rope hanging straight down at full length and at rest.
                offset.value = Vector3.down * ropeLength;
                velocity.value = Vector3.zero;
            }

            // Cleared so the first physics step after spawning does not difference against a stale
            // carrier velocity.
            hadCarrier = false;
        }

        protected override void Claimed()
        {
            lastInput = PirateersWater.Seconds;
            pump = Vector3.zero;
            // A previous hand of -1 and a stroke time far in the past let either hand make the
            // first climb stroke at once.
            lastClimbHand = -1;
            lastClimbStroke = -10;
            descending = false;
            Interaction.InteractionController actor = Controller;
            PlayerMotor motor = actor ? actor.GetComponent<PlayerMotor>() : null;
            // Carries the player's run-up into the swing: their planar velocity, less the ship's
            // velocity at their position, is turned into rope-local space and capped at
            // maximumSpeed.
            if (motor)
                velocity.value = Vector3.ClampMagnitude(
                    transform.InverseTransformDirection(
                        motor.PlanarVelocity -
                        (ship ? ship.PointVelocity(actor.transform.position) : Vector3.zero)),
                    config.maximumSpeed
                );
        }

        protected override void Operate(PlayerMotor motor)
        {
            PirateersHandInput hands = motor.GetComponent<PirateersHandInput>();
            if (motor.GetAction("Jump").WasPressedThisFrame())
            {
                DetachServerRpc(true);
                return;
            }

            // wasOperating is false on the first operated frame after grabbing, so a click on that
            // frame is not taken as a climb stroke.
            if (wasOperating && hands && !hands.ClicksConsumed)
            {
                bool left = hands.Click(0).WasPressedThisFrame();
                bool right = hands.Click(1).WasPressedThisFrame();
                if (left || right)
                {
                    // Clicks are consumed even when both buttons are pressed on the same frame,
                    // but that case sends no stroke.
                    hands.ConsumeClicks();
                    // Ordinary left and right clicks are the two hands.
                    if (left != right) ClimbServerRpc(left ? 0 : 1);
                }
            }

            wasOperating = true;
            // Sends input at most every .05 seconds, which is well inside the server's .25-second
            // freshness window.
            if (Time.unscaledTime < nextSend) return;
            nextSend = Time.unscaledTime + .05f;
            Vector2 stick = motor.GetAction("Move").ReadValue<Vector2>();
            PushServerRpc(
                motor.transform.forward * stick.y + motor.transform.right * stick.x,
                motor.GetAction("Crouch").IsPressed()
            );
        }

        [MakePublic, ServerRpc(requireOwnership: false)]
        void PushServerRpc(Vector3 wish, bool down, RPCInfo info = default)
        {
            if (!Authorized(info) || !float.IsFinite(wish.x) ||
                !float.IsFinite(wish.y) || !float.IsFinite(wish.z)) return;
            // The wish arrives in world space and is stored rope-local, so pumping stays aligned
            // as the ship turns.
            pump = transform.InverseTransformDirection(Vector3.ClampMagnitude(wish, 1));
            descending = down;
            lastInput = PirateersWater.Seconds;
        }

        [MakePublic, ServerRpc(requireOwnership: false)]
        void ClimbServerRpc(int hand, RPCInfo info = default)
        {
            if (!Authorized(info) || !config) return;
            double now = PirateersWater.Seconds;
            if (!CanClimbStroke(
                    hand, lastClimbHand, now, lastClimbStroke,
                    config.climbStrokeInterval
                )) return;
            lastClimbHand = hand;
            lastClimbStroke = now;
            climbed.value = ClampClimb(
                climbed.value + config.climbStep, ropeLength,
                config.minimumHangLength
            );
        }

        /// <summary>
        /// Example: hand 1 after hand 0, with now 1.0, then .85 and interval .2, fails because only
        /// .15 seconds have passed; the same hand twice always fails.
        /// </summary>
        public static bool CanClimbStroke(
            int hand, int previous, double now, double then, float interval)
        {
            // `hand` is a wire value. Only the two explicit hands are valid;
            // everything else is ignored before any state comparison.
            return hand is 0 or 1 && hand != previous &&
                    now - then >= interval;
        }

        /// <summary>
        /// Example: climbed 7, length 8, minimum 2 gives an upper bound of 6, so the result is 6
        /// and HangLength becomes 2; a minimum below 1 is treated as 1.
        /// </summary>
        public static float ClampClimb(float climbed, float length, float minimum)
        {
            return Mathf.Clamp(
                climbed, 0,
                Mathf.Max(0, length - Mathf.Max(1, minimum))
            );
        }

        [MakePublic, ServerRpc(requireOwnership: false)]
        void DetachServerRpc(bool jump, RPCInfo info = default)
        {
            if (!Authorized(info)) return;
            // This flag tells ServerExit to add jump speed; RPC-free exits leave it false.
            jumpRelease = jump;
            ServerExit(Controller);
        }

        internal override void ServerExit(Interaction.InteractionController actor)
        {
            // Only the current occupant can be released, and only on the server.
            if (!isServer || !actor || actor.OwnerId != Occupant) return;
            // Computed before base.ServerExit runs, from the rope tip's swing velocity plus the
            // ship's motion at the anchor.
            Vector3 exitVelocity =
                transform.TransformDirection(velocity.value) +
                (ship ? ship.PointVelocity(SeatAnchor.position) : Vector3.zero);
            bool wasJump = jumpRelease;
            if (wasJump && config)
                exitVelocity = JumpVelocity(
                    exitVelocity,
                    actor.transform.forward,
                    config.jumpUpSpeed,
                    config.jumpForwardSpeed
                );
            // Cleared so that a later ordinary exit does not inherit a jump.
            jumpRelease = false;
            base.ServerExit(actor);
            if (actor.OwnerId is PlayerID player)
                ReleaseTargetRpc(player, actor, exitVelocity, wasJump);
        }

        [MakePublic, TargetRpc]
        void ReleaseTargetRpc(
            PlayerID owner, Interaction.InteractionController actor,
            Vector3 launch, bool jump)
        {
            if (!actor || !actor.IsLocallyControlled) return;
            PlayerMotor motor = actor.GetComponent<PlayerMotor>();
            if (!motor) return;
            // A jump queues a dismount launch; a plain release only hands the motor the rope's
            // velocity as surface velocity.
            if (jump) motor.QueueDismountLaunch(launch);
            else motor.InheritSurfaceVelocity(launch);
        }

        /// <summary>
        /// The forward direction is flattened to horizontal first, so looking up adds no extra
        /// lift. Example: velocity zero, forward (0, .6, .8), up 3 and ahead 1 give (0, 3, 1).
        /// </summary>
        public static Vector3 JumpVelocity(
            Vector3 velocity, Vector3 forward, float up, float ahead)
        {
            return velocity + Vector3.up * Mathf.Max(0, up) +
                Vector3.ProjectOnPlane(forward, Vector3.up).normalized *
                Mathf.Max(0, ahead);
        }

        protected override void Released()
        {
            pump = Vector3.zero;
            descending = false;
            if (offset.value.sqrMagnitude > .001f)
            {
                // Runs before climbed is reset, so HangLength still holds the climbed length.
                // Scaling by ropeLength over HangLength keeps the angular rate when the tip snaps
                // back to full length: hang 4 on a rope of 8 turns speed 2 into 4, then caps it.
                velocity.value = Vector3.ClampMagnitude(
                    velocity.value * ropeLength / HangLength,
                    config ? config.maximumSpeed : 10
                );
                offset.value = offset.value.normalized * ropeLength;
            }

            climbed.value = 0;
        }

        /// <summary>
        /// Advances one pendulum step for a tip at position on a rope of the given length, with the
        /// pivot at the origin. Only the part of gravity and drive tangent to the rope accelerates
        /// the tip.
        /// </summary>
        public static void Step(
            ref Vector3 position, ref Vector3 speed, Vector3 gravity, Vector3 drive,
            float length, float maximumSpeed, float maximumAngle, float damping, float dt)
        {
            length = Mathf.Max(1, length);
            // Falls back to straight down when the tip is at the pivot, where normalizing would
            // fail.
            Vector3 direction = position.sqrMagnitude > .001f ?
                position.normalized : Vector3.down;
            speed += Vector3.ProjectOnPlane(gravity + drive, direction) * dt;
            // Exponential decay: damping .15 over a .02 step scales speed by about .997,
            // independent of frame size.
            speed *= Mathf.Exp(-Mathf.Max(0, damping) * dt);
            speed = Vector3.ClampMagnitude(speed, maximumSpeed);

            Vector3 predicted = (position + speed * dt).normalized;
            // The swing limit is capped at 85 degrees away from straight down. With 70 degrees, a
            // predicted direction whose dot product with down is below cos 70 (about .34) is
            // limited.
            float angle = Mathf.Clamp(maximumAngle, 0, 85) * Mathf.Deg2Rad;
            bool limited = Vector3.Dot(Vector3.down, predicted) < Mathf.Cos(angle);
            Vector3 next = limited
                ? Vector3.RotateTowards(Vector3.down, predicted, angle, 0)
                : predicted;
            // At the limit, the tip is placed on the limit cone and its outward horizontal speed
            // is removed, so it swings back instead of sticking.
            if (limited)
            {
                Vector3 outward = Vector3.ProjectOnPlane(predicted, Vector3.down).normalized;
                speed -= outward * Mathf.Max(0, Vector3.Dot(speed, outward));
            }

            position = next * length;
            // Re-projecting onto the new tangent plane keeps speed perpendicular to the rope after
            // the direction changes.
            speed = Vector3.ClampMagnitude(Vector3.ProjectOnPlane(speed, next), maximumSpeed);
        }

        void FixedUpdate()
        {
            // Only the server simulates; a frozen ship or a session transition pauses the rope
            // entirely.
            if (!isSpawned || !isServer || !config || !ship || ship.Frozen) return;
            PirateersSessionState session = PirateersSessionState.Current;
            if (session && session.IsTransitioning) return;

            float dt = Time.fixedDeltaTime;
            Vector3 carrier = ship.PointVelocity(transform.position);
            // The ship's acceleration is estimated from the change in its point velocity and
            // capped at 10. Subtracting it from gravity makes the rope lag behind a ship that
            // accelerates or turns.
            Vector3 carrierAcceleration = hadCarrier
                ? Vector3.ClampMagnitude(
                    (carrier - priorCarrier) / Mathf.Max(.001f, dt), 10
                )
                : Vector3.zero;
            priorCarrier = carrier;
            hadCarrier = true;
            Vector3 local = offset.value, speed = velocity.value;
            Vector3 hand = transform.TransformPoint(local) - Vector3.up * config.handHeight;
            // The climbed amount is recovered from the current offset length, so a blocked step
            // can restore the length that matches the restored offset.
            float climbedBefore = Mathf.Max(
                0, ropeLength - local.magnitude
            );
            // Descending needs fresh input; if pushes stop arriving, the occupant stops sliding
            // down.
            if (IsOccupied && descending && PirateersWater.Seconds - lastInput < .25)
                climbed.value = Mathf.Max(
                    0, climbed.value - config.descendSpeed * dt
                );

            Vector3 drive = IsOccupied && PirateersWater.Seconds - lastInput < .25
                ? pump * config.pumpingAcceleration
                : Vector3.zero;
            Step(
                ref local, ref speed,
                transform.InverseTransformDirection(
                    Physics.gravity - carrierAcceleration
                ),
                drive, HangLength,
                config.maximumSpeed, config.maximumAngle, config.damping, dt
            );

            // Displacement of the hanging body's hand point across this step, used to sweep the
            // body for collisions.
            Vector3 handDelta =
                (transform.TransformPoint(local) - Vector3.up * config.handHeight) -
                hand;
            if (IsOccupied && handDelta.sqrMagnitude > .000001f)
            {
                // Sweeps a capsule above the hand point along the motion, into the fixed 16-hit
                // buffer, ignoring triggers.
                int hitCount = gameObject.scene.GetPhysicsScene().CapsuleCast(
                    hand + Vector3.up * .35f, hand + Vector3.up * 1.45f, .3f,
                    handDelta.normalized, hits, handDelta.magnitude, ~0,
                    QueryTriggerInteraction.Ignore
                );
                InteractionController controller = Controller;
                for (int i = 0; i < hitCount; i++)
                {
                    var hit = hits[i];
                    // Hits on the occupant's own colliders or on the rope's own colliders are
                    // skipped.
                    if (!hit.collider ||
                        (controller &&
                         hit.collider.transform.IsChildOf(controller.transform)) ||
                        hit.collider.transform.IsChildOf(transform)) continue;
                    // On a real hit, the step is undone: offset and climbed return to their prior
                    // values, and speed keeps only its part along the surface, cut to 20 percent.
                    local = offset.value;
                    climbed.value = climbedBefore;
                    speed = Vector3.ProjectOnPlane(
                        speed, transform.InverseTransformDirection(hit.normal)
                    ) * .2f;
                    break;
                }
            }

            offset.value = local;
            velocity.value = speed;
        }

        protected override void Update()
        {
            // Resets while empty so the next grab starts with the first-frame click skip in
            // Operate.
            if (!IsOccupied) wasOperating = false;
            base.Update();
            if (grip)
            {
                grip.position = transform.TransformPoint(offset.value);
                // Points the grip's up axis back toward the pivot along the rope.
                grip.rotation = Quaternion.FromToRotation(
                    Vector3.up, -transform.TransformDirection(offset.value.normalized)
                );
            }

            if (line)
            {
                line.positionCount = 2;
                line.SetPosition(0, transform.position);
                // The line always spans the full rope length along the offset direction, so
                // climbing moves the grip up the line without shortening the line itself.
                line.SetPosition(
                    1, transform.TransformPoint(offset.value.normalized * ropeLength)
                );
            }
        }

        public override bool TryCreateInteractionHit(RaycastHit hit, out ushort id, out Vector3 point)
        {
            // The single grab part uses id 1, and the point is stored in grip-local space.
            id = 1;
            point = grip ? grip.InverseTransformPoint(hit.point) : Vector3.zero;
            return grip && hit.collider &&
                hit.collider.transform.IsChildOf(grip);
        }

        public override bool TryResolveInteractionHit(
            ushort id, Vector3 point, Vector3 requested,
            out Vector3 world, out Rigidbody body)
        {
            world = default;
            body = null;
            // Only the grip part may drive this moving body. A crafted id
            // or a point away from the grip is rejected.
            if (!grip || id != 1 || !ValidGrabPoint(point)) return false;
            // The point goes back through the grip's current transform, and the ship's rigidbody
            // is reported as the body that moves.
            world = grip.TransformPoint(point);
            body = ship ? ship.GetComponent<Rigidbody>() : null;
            return true;
        }

        public static bool ValidGrabPoint(Vector3 point)
        {
            if (!float.IsFinite(point.x) || !float.IsFinite(point.y) ||
                !float.IsFinite(point.z)) return false;
            // Accepts points within a squared distance of .0441 of the grip's local up axis,
            // between heights 0 and GrabLength. Example: (.1, 2, 0) clamps to (0, 1.6, 0), is .17
            // away squared, and is rejected.
            Vector3 closest = Vector3.up * Mathf.Clamp(point.y, 0, GrabLength);
            return (point - closest).sqrMagnitude <= .044100005f;
        }
    }

    public sealed class PirateersTorch : MonoBehaviour
    {
        public ParticleSystem flame;
        public Transform fireVisual;
        public Light glow;
        public bool lit = true;

        void Update()
        {
            // The sum of two sines at different rates gives an irregular flicker in the range
            // -1.35 to 1.35, which drives scale, rotation and light intensity.
            float flicker = Mathf.Sin(Time.time * 13) + Mathf.Sin(Time.time * 21) * .35f;
            if (fireVisual)
            {
                fireVisual.gameObject.SetActive(lit);
                fireVisual.localScale = new Vector3(
                    1 + flicker * .05f,
                    1 + flicker * .13f,
                    1 - flicker * .05f
                );
                fireVisual.localRotation = Quaternion.Euler(
                    flicker * 4, Time.time * 15, flicker * 3
                );
            }

            if (glow)
            {
                glow.enabled = lit;
                glow.intensity = 1.3f + flicker * .2f;
            }
            if (!flame) return;
            // Play and Stop are called only when the state changes, so the particle system is not
            // restarted every frame.
            if (lit && !flame.isPlaying) flame.Play();
            else if (!lit && flame.isPlaying) flame.Stop();
        }
    }
}
