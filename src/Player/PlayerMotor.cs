using System.Collections.Generic;
using Interaction;
using Physical;
using PurrNet;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Player
{
    /// <summary>
    /// Moves the owner's body with its CharacterController: look turns the body and pitches the view,
    /// movement walks it, and it rides a moving surface it stands on. A movement mode on the player may
    /// take over, and a station holds the body at its seat.
    /// </summary>
    public class PlayerMotor : NetworkBehaviour
    {
        /// <summary>The view's pitch in degrees, positive looking down.</summary>
        public SyncVar<float> pitch = new(0f, 0f, true);
        [Min(0)] public float walkSpeed = 4f;
        [Min(0)] public float sprintSpeed = 6.5f;
        [Min(0)] public float crouchSpeed = 2f;
        [Min(0)] public float jumpSpeed = 5f;
        [Tooltip("Degrees turned for each unit of look input.")]
        [Min(0)] public float lookSensitivity = .1f;
        [Tooltip("Crouched height as a share of the standing height.")]
        [Range(.3f, 1f)] public float crouchHeight = .6f;
        [Tooltip("How fast the body goes to a station's seat.")]
        [Min(0)] public float seatSpeed = 4f;
        [Tooltip("How fast carried-over velocity dies away on the ground, in m/s².")]
        [Min(0)] public float groundFriction = 10f;
        [Tooltip("How fast an external push dies away, per second.")]
        [Min(0)] public float pushDamping = 4f;
        const float MaximumPitch = 85f, StickSpeed = 2f;
        readonly Dictionary<string, InputAction> actions = new();
        readonly RaycastHit[] groundHits = new RaycastHit[16];
        CharacterController body;
        NetworkPlayer player;
        InteractionController interactions;
        NetworkRagdoll ragdoll;
        IPlayerMovementMode mode;
        bool inputEnabled, crouching;
        float standHeight;
        Vector3 standCenter;
        float vertical;
        // Velocity kept from a launch, a jump or a surface left; relative to the surface while on one.
        Vector3 carried;
        Vector3 push;
        Vector3? dismount;
        bool dismountKeepsVelocity;
        Transform surface;
        IMovingSurface surfaceSource;
        Vector3 surfaceLocal, surfaceVelocity, groundNormal = Vector3.up;
        Quaternion surfaceRelative;
        Vector3 lastPosition;
        float lastYaw;

        public bool InputActive => isSpawned && isOwner && (!player || !player.IsDead && !player.gameplayLocked.value);
        /// <summary>A gameplay lock that holds the player's controls from outside.</summary>
        public bool ExternalInputLocked => player && player.gameplayLocked.value;
        public bool IsEmoteWheelOpen => false;
        public Vector3 PlanarVelocity { get; private set; }
        public float YawDegreesPerSecond { get; private set; }
        public bool JumpedThisFrame { get; private set; }
        public bool IsGrounded { get; private set; }
        /// <summary>The moving surface the body stands on and rides.</summary>
        public Transform MovingSurface => surface;
        /// <summary>The body's measured velocity, surface motion included.</summary>
        internal Vector3 Velocity { get; private set; }
        /// <summary>Planar speed of the body's own steps, without the surface it rides.</summary>
        internal float StepSpeed { get; private set; }
        /// <summary>How far crouching has lowered the head.</summary>
        internal float HeadDrop => body ? standHeight - body.height : 0f;

        public InputAction GetAction(string name) => name != null && actions.TryGetValue(name, out InputAction action) ? action : null;

        void Awake()
        {
            Add("Move", InputActionType.Value, "<Gamepad>/leftStick");
            Add("Look", InputActionType.Value, "<Mouse>/delta", "<Gamepad>/rightStick");
            Add("Jump", InputActionType.Button, "<Keyboard>/space", "<Gamepad>/buttonSouth");
            Add("Crouch", InputActionType.Button, "<Keyboard>/leftCtrl", "<Gamepad>/rightStickPress");
            Add("Sprint", InputActionType.Button, "<Keyboard>/leftShift", "<Gamepad>/leftStickPress");
            Add("MainInteract", InputActionType.Button, "<Mouse>/leftButton", "<Gamepad>/rightTrigger");
            Add("SecondaryInteract", InputActionType.Button, "<Mouse>/rightButton", "<Gamepad>/leftTrigger");
            Add("SecureCargo", InputActionType.Button, "<Keyboard>/f", "<Gamepad>/buttonNorth");
            Add("ReleaseItem", InputActionType.Button, "<Keyboard>/q", "<Gamepad>/buttonWest");
            Add("DropItem", InputActionType.Button, "<Keyboard>/g", "<Gamepad>/dpad/down");
            Add("SlotScroll", InputActionType.Value, "<Mouse>/scroll/y");
            Add("Reload", InputActionType.Button, "<Keyboard>/r", "<Gamepad>/dpad/left");
            Add("Holster", InputActionType.Button, "<Keyboard>/h", "<Gamepad>/dpad/up");
            for (int i = 1; i <= 4; i++) Add($"Slot{i}", InputActionType.Button, $"<Keyboard>/{i}");
        }

        void Add(string name, InputActionType type, params string[] bindings)
        {
            var action = new InputAction(name, type, bindings[0]);
            for (int i = 1; i < bindings.Length; i++) action.AddBinding(bindings[i]);
            actions[name] = action;
        }

        protected override void OnSpawned()
        {
            base.OnSpawned();
            body = GetComponent<CharacterController>();
            player = GetComponent<NetworkPlayer>();
            interactions = GetComponent<InteractionController>();
            ragdoll = GetComponent<NetworkRagdoll>();
            mode = GetComponent<IPlayerMovementMode>();
            if (body) { standHeight = body.height; standCenter = body.center; }
            lastPosition = transform.position;
            lastYaw = transform.eulerAngles.y;
        }

        protected override void OnDestroy()
        {
            foreach (InputAction action in actions.Values) action.Dispose();
            base.OnDestroy();
        }

        void Update()
        {
            JumpedThisFrame = false;
            bool own = isSpawned && isOwner;
            if (own != inputEnabled)
            {
                inputEnabled = own;
                foreach (InputAction action in actions.Values) if (own) action.Enable(); else action.Disable();
            }
            float dt = Time.deltaTime;
            if (own && body && body.enabled && dt > 0f && (!player || !player.IsDead)) Drive(dt);
            Measure(dt);
        }

        void Drive(float dt)
        {
            StepSpeed = 0f;
            bool active = InputActive, downed = ragdoll && ragdoll.IsRagdolled;
            OccupiedStation station = interactions ? interactions.CurrentStation : null;
            if (downed)
            {
                // The body lies in its ragdoll; the root stays where it fell.
                ForgetSurface();
                vertical = 0f; carried = push = Vector3.zero;
                mode?.TryMove(body, Vector2.zero, false, false, true, dt, out _);
                IsGrounded = false;
                return;
            }
            // The surface's own motion first, so a turn of the view is not undone by it.
            RideSurface(dt);
            Look(active, station);
            Vector2 move = active ? GetAction("Move").ReadValue<Vector2>() : Vector2.zero;
            bool sprint = active && GetAction("Sprint").IsPressed();
            Crouch(active && !station && GetAction("Crouch").IsPressed(), dt);
            if (mode != null && mode.TryMove(body, move, sprint, active && GetAction("Jump").IsPressed(), !active || ExternalInputLocked, dt, out Vector3 velocity))
            {
                // The mode moved the body itself; its velocity carries on when it hands back.
                carried = new Vector3(velocity.x, 0f, velocity.z);
                vertical = velocity.y;
                UpdateGround();
            }
            else if (station)
            {
                ForgetSurface();
                vertical = 0f; carried = push = Vector3.zero;
                IsGrounded = false;
                Vector3 seat = station.SeatAnchor.position;
                // Glides to the seat, then is held on it as it moves.
                transform.position = (seat - transform.position).sqrMagnitude < .25f ? seat : Vector3.MoveTowards(transform.position, seat, seatSpeed * dt);
            }
            else
            {
                Walk(move, sprint, active && GetAction("Jump").WasPressedThisFrame(), dt);
                UpdateGround();
            }
        }

        void Look(bool active, OccupiedStation station)
        {
            Vector2 look = active ? GetAction("Look").ReadValue<Vector2>() : Vector2.zero;
            if (station is IStationControlInput control) look = control.FilterLook(look);
            look *= lookSensitivity;
            if (look.x != 0f) transform.rotation = Quaternion.AngleAxis(look.x, Vector3.up) * transform.rotation;
            if (look.y != 0f) pitch.value = Mathf.Clamp(pitch.value - look.y, -MaximumPitch, MaximumPitch);
        }

        void Crouch(bool crouch, float dt)
        {
            crouching = crouch;
            float target = standHeight * (crouch ? crouchHeight : 1f);
            if (body.height == target) return;
            // Lowered from the top: the feet stay where they are.
            body.height = Mathf.MoveTowards(body.height, target, dt * standHeight * 3f);
            body.center = standCenter - Vector3.up * ((standHeight - body.height) * .5f);
        }

        void Walk(Vector2 move, bool sprint, bool jump, float dt)
        {
            if (dismount.HasValue)
            {
                Vector3 launch = dismount.Value;
                dismount = null;
                ForgetSurface();
                if (!dismountKeepsVelocity) carried = Vector3.zero;
                carried += new Vector3(launch.x, 0f, launch.z);
                vertical = launch.y;
                IsGrounded = false;
                JumpedThisFrame = true;
            }
            float speed = (crouching ? crouchSpeed : sprint ? sprintSpeed : walkSpeed) * (interactions ? interactions.MovementMultiplier : 1f);
            Vector3 wish = Quaternion.Euler(0f, transform.eulerAngles.y, 0f) * Vector3.ClampMagnitude(new Vector3(move.x, 0f, move.y), 1f) * speed;
            if (IsGrounded)
            {
                // On a sloped surface the steps follow its slope.
                if (groundNormal != Vector3.up) wish = Vector3.ProjectOnPlane(wish, groundNormal).normalized * wish.magnitude;
                carried = Vector3.MoveTowards(carried, Vector3.zero, groundFriction * dt);
                if (jump)
                {
                    vertical = jumpSpeed;
                    JumpedThisFrame = true;
                }
                else vertical = -StickSpeed;
            }
            else vertical += Physics.gravity.y * dt;
            push *= Mathf.Exp(-pushDamping * dt);
            Vector3 before = transform.position;
            CollisionFlags flags = body.Move((wish + carried + push) * dt + Vector3.up * (vertical * dt));
            if ((flags & CollisionFlags.Above) != 0 && vertical > 0f) vertical = 0f;
            Vector3 stepped = transform.position - before;
            StepSpeed = new Vector2(stepped.x, stepped.z).magnitude / dt;
        }

        /// <summary>Carries the body along with the surface it stood on since the last frame.</summary>
        void RideSurface(float dt)
        {
            surfaceVelocity = Vector3.zero;
            if (!surface) { surface = null; surfaceSource = null; return; }
            Vector3 position = surface.TransformPoint(surfaceLocal);
            float turn = Mathf.DeltaAngle(transform.eulerAngles.y, (surface.rotation * surfaceRelative).eulerAngles.y);
            // A body parented to the surface has moved with it already, and both are then zero.
            Vector3 delta = position - transform.position;
            transform.position = position;
            if (turn != 0f) transform.rotation = Quaternion.AngleAxis(turn, Vector3.up) * transform.rotation;
            surfaceVelocity = surfaceSource is IMovingSurfaceVelocity moving ? moving.PointVelocity(transform.position) : delta / dt;
        }

        /// <summary>
        /// Finds the ground under the feet; a moving surface also holds the body across the gap it
        /// allows. Velocity changes frame as the body lands on or leaves a moving surface.
        /// </summary>
        void UpdateGround()
        {
            IMovingSurface found = null;
            bool grounded = false;
            if (vertical <= 0f)
            {
                float radius = body.radius * .9f;
                Vector3 foot = transform.TransformPoint(body.center) - Vector3.up * (body.height * .5f - body.radius);
                float reach = body.skinWidth + body.radius * .1f + .05f;
                int count = Physics.SphereCastNonAlloc(foot, radius, Vector3.down, groundHits, reach + 1f, ~0, QueryTriggerInteraction.Ignore);
                RaycastHit ground = default;
                for (int i = 0; i < count; i++)
                {
                    Collider hit = groundHits[i].collider;
                    if (!hit || hit.transform.IsChildOf(transform) || ground.collider && groundHits[i].distance >= ground.distance) continue;
                    ground = groundHits[i];
                }
                if (ground.collider)
                {
                    found = ground.collider.GetComponentInParent<IMovingSurface>();
                    float allowed = reach + (found is IMovingSurfaceSupport support ? support.MaximumGroundGap : 0f);
                    grounded = body.isGrounded || ground.distance <= allowed;
                    if (!grounded) found = null;
                }
                else grounded = body.isGrounded;
            }
            IsGrounded = grounded;
            Transform next = found != null ? found.SurfaceTransform : null;
            if (next != surface)
            {
                if (surface)
                {
                    carried += new Vector3(surfaceVelocity.x, 0f, surfaceVelocity.z);
                    vertical += Mathf.Max(0f, surfaceVelocity.y);
                }
                if (found is IMovingSurfaceVelocity landing)
                {
                    Vector3 frame = landing.PointVelocity(transform.position);
                    carried -= new Vector3(frame.x, 0f, frame.z);
                }
                surface = next;
                surfaceSource = found;
            }
            groundNormal = found is IMovingSurfaceGrounding grounding ? grounding.GroundNormal.normalized : Vector3.up;
            if (!surface) return;
            surfaceLocal = surface.InverseTransformPoint(transform.position);
            surfaceRelative = Quaternion.Inverse(surface.rotation) * transform.rotation;
        }

        void ForgetSurface()
        {
            surface = null;
            surfaceSource = null;
            groundNormal = Vector3.up;
        }

        void Measure(float dt)
        {
            Vector3 position = transform.position;
            float yaw = transform.eulerAngles.y;
            if (dt > 0f)
            {
                Velocity = (position - lastPosition) / dt;
                PlanarVelocity = new Vector3(Velocity.x, 0f, Velocity.z);
                YawDegreesPerSecond = Mathf.DeltaAngle(lastYaw, yaw) / dt;
            }
            lastPosition = position;
            lastYaw = yaw;
        }

        /// <summary>
        /// A jump off a station on the next move: the jump's lift and this velocity, on top of what
        /// the body carries.
        /// </summary>
        public void QueueDismountJump(Vector3 velocity)
        {
            dismount = velocity + Vector3.up * jumpSpeed;
            dismountKeepsVelocity = true;
        }

        /// <summary>A launch off a station on the next move, with exactly this world velocity.</summary>
        public void QueueDismountLaunch(Vector3 velocity)
        {
            dismount = velocity;
            dismountKeepsVelocity = false;
        }
        /// <summary>A shove that dies away.</summary>
        public void AddExternalPush(Vector3 velocity) => push += velocity;

        /// <summary>The body carries on with this world velocity, as if thrown off what it was on.</summary>
        public void InheritSurfaceVelocity(Vector3 velocity)
        {
            ForgetSurface();
            carried = new Vector3(velocity.x, 0f, velocity.z);
            vertical = velocity.y;
        }

        /// <summary>Forgets the surface's last pose, so a surface that was placed anew does not drag the body with it.</summary>
        public void ResetMovingSurfaceTracking() => ForgetSurface();

        internal void ServerTeleport(Vector3 position, Quaternion rotation, bool keepVelocity)
        {
            // The controller is switched off while placed, so it does not keep its old position.
            bool wasEnabled = body && body.enabled;
            if (wasEnabled) body.enabled = false;
            transform.SetPositionAndRotation(position, rotation);
            if (wasEnabled) body.enabled = true;
            ForgetSurface();
            lastPosition = position;
            lastYaw = rotation.eulerAngles.y;
            if (!keepVelocity)
            {
                vertical = 0f;
                carried = push = Vector3.zero;
                dismount = null;
                Velocity = PlanarVelocity = Vector3.zero;
                YawDegreesPerSecond = 0f;
            }
            if (player) player.ResetMotionSample();
        }
    }
}
