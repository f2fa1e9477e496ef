using System.Collections.Generic;
using Interaction;
using Physical;
using PurrNet;
using UnityEngine;

namespace Pirateers
{
    /// <summary>
    /// Deck harpoon gun. The occupant aims where they look and fires the loaded bolt with LMB. With
    /// a recovery line fitted the bolt stays on the line: it hooks a swimmer, catches an item that
    /// has a PirateersHarpoonCatch, or sticks in what it hit, and the reel winds it home.
    /// </summary>
    public sealed class PirateersHarpoon : PirateersHandControl
    {
        static readonly HashSet<PirateersHarpoon> live = new();
        public static IReadOnlyCollection<PirateersHarpoon> Live => live;
        public SyncVar<bool> loaded = new(), caught = new(), lineFitted = new();
        public SyncVar<PirateersHarpoonBolt> activeBolt = new();
        public SyncVar<PhysicalItem> target = new();
        public Transform leftHand, rightHand;
        /// <summary>Turns with the aim; the muzzle and grips sit under it.</summary>
        public Transform barrel, muzzle, returnAnchor;
        public LineRenderer line;
        [Min(1)] public float launchSpeed = 40f, lineLength = 30f;
        [Min(.1f)] public float reelSpeed = 2.5f;
        /// <summary>Aim in degrees from the mount's forward; pitch is positive upward.</summary>
        SyncVar<float> yaw = new(), pitch = new();
        const float YawLimit = 80f, MinimumPitch = -20f, MaximumPitch = 45f;
        PirateersHarpoonBolt chambered;
        PirateersSwimmer hooked;
        PirateersHarpoonReel reel;
        float nextSend;
        bool firstFrame = true;

        public new bool IsOccupied => base.IsOccupied;
        /// <summary>Winding only counts while the line is out and the bolt has stopped flying.</summary>
        public bool Reeling => reel && reel.Winding && lineFitted.value && activeBolt.value &&
            !activeBolt.value.flying.value && !caught.value;
        public Vector3 LineOrigin => muzzle ? muzzle.position : transform.position;
        public PirateersShip Vessel
        {
            get
            {
                // An installed gun belongs to the ship of its socket; a loose one to the deck it
                // stands on.
                var item = GetComponent<PhysicalItem>();
                if (item && item.Socket) return item.Socket.GetComponentInParent<PirateersShip>();
                var parent = GetComponentInParent<PirateersShip>();
                return parent ? parent : PirateersShip.SurfaceAt(transform.position);
            }
        }
        public Transform ReturnAnchor => returnAnchor ? returnAnchor : muzzle ? muzzle : transform;
        /// <summary>A bolt that came home rests with its tip here, turned as the return anchor.</summary>
        public Vector3 ReturnContact => ReturnAnchor.position;
        internal Quaternion AimRotation => Mount.rotation * Quaternion.Euler(-pitch.value, yaw.value, 0);
        Transform Mount => barrel && barrel.parent ? barrel.parent : transform;

        public override string LeaveNoun => "harpoon gun";
        public override string Prompt => "Man harpoon gun";
        public override string ControlHint => "Look: aim · LMB: fire · RMB or X: leave";
        public override bool ReservesSecondary => false;
        protected override bool ClaimsVesselControl => false;
        /// <summary>The gun is worked where it stands or is mounted, never while carried.</summary>
        protected override bool Available => GetComponent<PhysicalItem>() is not { } item ||
            item.State is PhysicalItemState.Free or PhysicalItemState.Socketed;

        void Awake() => reel = GetComponentInChildren<PirateersHarpoonReel>();
        void OnEnable() => live.Add(this);
        void OnDisable() => live.Remove(this);

        protected override void OnInteractionCompleted(InteractionController player)
        {
            ship = Vessel;
            base.OnInteractionCompleted(player);
        }

        protected override void Operate(Player.PlayerMotor motor)
        {
            // The click that manned the gun does not also fire it.
            bool fire = !firstFrame && motor.GetAction("MainInteract").WasPressedThisFrame();
            firstFrame = false;
            // Aim is sent at most every 0.05 s; a shot is sent at once.
            if (!fire && Time.unscaledTime < nextSend) return;
            nextSend = Time.unscaledTime + .05f;
            var controller = motor.GetComponent<InteractionController>();
            InputServerRpc(controller ? controller.AimRay.direction : motor.transform.forward, fire);
        }

        [ServerRpc(requireOwnership: false)]
        void InputServerRpc(Vector3 aim, bool fire, RPCInfo info = default)
        {
            if (!Authorized(info) || !float.IsFinite(aim.x) || !float.IsFinite(aim.y) ||
                !float.IsFinite(aim.z) || aim.sqrMagnitude < .0001f) return;
            Vector3 local = Quaternion.Inverse(Mount.rotation) * aim.normalized;
            yaw.value = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -YawLimit, YawLimit);
            pitch.value = Mathf.Clamp(Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg,
                MinimumPitch, MaximumPitch);
            if (fire) Fire();
        }

        void Fire()
        {
            PirateersHarpoonBolt bolt = chambered;
            if (!loaded.value || !bolt) return;
            chambered = null; loaded.value = false;
            Vector3 origin = LineOrigin, direction = AimRotation * Vector3.forward;
            PirateersShip vessel = Vessel;
            caught.value = false; target.value = null; activeBolt.value = bolt;
            // The bolt leaves with the deck's own motion added, and its flight skips the ship.
            bolt.Launch(origin, direction * launchSpeed + (vessel ? vessel.PointVelocity(origin) : Vector3.zero),
                vessel ? vessel.transform : null);
            ShotObserversRpc(origin, direction);
        }

        [ObserversRpc(runLocally: true)]
        void ShotObserversRpc(Vector3 origin, Vector3 direction) =>
            PirateersProjectileEffects.Burst(origin, direction, .3f, new Color(.8f, .78f, .7f, 1));

        [ObserversRpc(runLocally: true)]
        void KnotObserversRpc() => PirateersMechanismAudio.Emit(LineOrigin, "Knot");

        public void Load(PirateersHarpoonBolt bolt)
        {
            if (!isServer || !bolt || bolt.spent.value || loaded.value ||
                activeBolt.value && !(caught.value && !target.value)) return;
            // A broken bolt still waiting at the return anchor is let go, and its line comes
            // back into stock.
            if (activeBolt.value)
            {
                PirateersHarpoonBolt old = activeBolt.value;
                activeBolt.value = null; caught.value = false;
                RecoverLine(); old.Free();
            }
            var item = bolt.GetComponent<PhysicalItem>();
            if (item && item.PrimaryHolder) item.ServerDrop(item.PrimaryHolder);
            if (item && item.Socket) item.Socket.ServerRelease(item);
            Chamber(bolt);
        }

        void Chamber(PirateersHarpoonBolt bolt)
        {
            bolt.Hold(this);
            chambered = bolt; loaded.value = true;
        }

        public void Unload(InteractionController player)
        {
            if (!isServer || !loaded.value || !player) return;
            PirateersHarpoonBolt bolt = chambered;
            chambered = null; loaded.value = false;
            // A line tied to the bolt comes off with it and goes back into stock.
            RecoverLine();
            if (!bolt) return;
            bolt.Free();
            bolt.GetComponent<PhysicalItem>()?.ServerPickup(player);
        }

        public void TakeReturned(InteractionController player)
        {
            PirateersHarpoonBolt bolt = activeBolt.value;
            if (!isServer || !caught.value || !bolt || !player) return;
            if (target.value) CollectCatch();
            caught.value = false; activeBolt.value = null;
            RecoverLine();
            bolt.Free();
            bolt.GetComponent<PhysicalItem>()?.ServerPickup(player);
        }

        /// <summary>
        /// Lets the caught object go where it hangs at the return anchor, moving with the deck; the
        /// broken bolt stays there for TakeReturned or the next Load.
        /// </summary>
        public void CollectCatch()
        {
            PhysicalItem item = target.value;
            if (!isServer || !caught.value || !item) return;
            target.value = null;
            item.GetComponent<PirateersHarpoonCatch>()?.RestoreBody();
            var body = item.GetComponent<Rigidbody>();
            PirateersShip vessel = Vessel;
            if (body && !body.isKinematic && vessel) body.linearVelocity = vessel.PointVelocity(body.position);
        }

        /// <summary>
        /// Cuts the line: the catch or swimmer is let go, the line is lost and the spent bolt stays
        /// where it sticks or falls where it is.
        /// </summary>
        public void Release()
        {
            PirateersHarpoonBolt bolt = activeBolt.value;
            if (!isServer || !bolt) return;
            bool swimmer = hooked;
            Unhook();
            PhysicalItem item = target.value;
            target.value = null; caught.value = false; activeBolt.value = null;
            if (item) item.GetComponent<PirateersHarpoonCatch>()?.RestoreBody();
            lineFitted.value = false;
            bolt.spent.value = true;
            // A bolt in a swimmer comes away with the line.
            if (bolt.embedded.value && !swimmer) bolt.gun.value = null;
            else bolt.Free();
        }

        /// <summary>Planar pull toward the gun for a swimmer on the line, carried with the deck.</summary>
        public Vector3 CrewPull(Vector3 position)
        {
            Vector3 toward = Vector3.ProjectOnPlane(LineOrigin - position, Vector3.up);
            PirateersShip vessel = Vessel;
            Vector3 carry = vessel ? Vector3.ProjectOnPlane(vessel.PointVelocity(LineOrigin), Vector3.up) : Vector3.zero;
            return carry + (toward.sqrMagnitude > .01f ? toward.normalized * reelSpeed : Vector3.zero);
        }

        /// <summary>Fits a rope from the session's stock to the loaded bolt.</summary>
        internal void Tie()
        {
            var session = PirateersSessionState.Current;
            if (!isServer || !session) return;
            int ropes = session.ropes.value;
            if (!PirateersBallistics.FitLine(loaded.value, lineFitted.value, ref ropes)) return;
            session.ropes.value = ropes; lineFitted.value = true;
            KnotObserversRpc();
        }

        /// <summary>Takes the line off a bolt that has not been fired.</summary>
        internal void Untie()
        {
            if (isServer && !activeBolt.value) RecoverLine();
        }

        void RecoverLine()
        {
            var session = PirateersSessionState.Current;
            bool fitted = lineFitted.value;
            int ropes = session ? session.ropes.value : 0;
            if (!PirateersBallistics.RecoverLine(ref fitted, ref ropes)) return;
            lineFitted.value = fitted;
            if (session) session.ropes.value = ropes;
        }

        /// <summary>
        /// Where a bolt that struck a collider sticks. On a line it hooks a swimmer or catches a
        /// free item that can be caught.
        /// </summary>
        internal Transform Strike(Collider hit)
        {
            Transform struck = hit.attachedRigidbody ? hit.attachedRigidbody.transform : hit.transform;
            if (!lineFitted.value) return struck;
            var swimmer = hit.GetComponentInParent<PirateersSwimmer>();
            if (swimmer && !swimmer.harpoon.value)
            {
                hooked = swimmer; swimmer.harpoon.value = this;
                return swimmer.transform;
            }
            var harpoonCatch = hit.GetComponentInParent<PirateersHarpoonCatch>();
            var item = harpoonCatch ? harpoonCatch.GetComponent<PhysicalItem>() : null;
            // An item already held by another gun's line stays with that gun.
            if (item && item.State == PhysicalItemState.Free && (!harpoonCatch.gun || harpoonCatch.gun == this || harpoonCatch.gun.target.value != item))
            {
                harpoonCatch.gun = this; target.value = item;
                return item.transform;
            }
            return struck;
        }

        /// <summary>
        /// The flight ended. Without a line the gun lets the bolt go: it stays stuck, falls, or is
        /// lost when it sank.
        /// </summary>
        internal void Stopped(PirateersHarpoonBolt bolt, bool sank)
        {
            if (lineFitted.value || activeBolt.value != bolt) return;
            activeBolt.value = null;
            if (sank) { bolt.GetComponent<PirateersItem>()?.DestroyItem(); return; }
            if (bolt.embedded.value) bolt.gun.value = null;
            else bolt.Free();
        }

        void Unhook()
        {
            if (hooked && hooked.harpoon.value == this) hooked.harpoon.value = null;
            hooked = null;
        }

        /// <summary>
        /// The line came home: a broken bolt waits at the return anchor (caught); a whole one goes
        /// back into the gun with its line.
        /// </summary>
        void Home(PirateersHarpoonBolt bolt)
        {
            if (bolt.spent.value) { caught.value = true; return; }
            activeBolt.value = null;
            Chamber(bolt);
        }

        void FixedUpdate()
        {
            if (!isServer || !isSpawned) return;
            if (loaded.value && !chambered) loaded.value = false;
            PirateersHarpoonBolt bolt = activeBolt.value;
            if (!bolt)
            {
                // The bolt is gone: nothing is left on the line.
                if (hooked || target.value || caught.value) { Unhook(); target.value = null; caught.value = false; }
                return;
            }
            if (bolt.flying.value || caught.value) return;
            float dt = Time.fixedDeltaTime;
            Vector3 home = ReturnContact;
            if (hooked)
            {
                // A swimmer is let go once they are alongside or out of the water; the bolt comes
                // back into the gun.
                if (hooked.harpoon.value != this || !bolt.embedded.value) { Unhook(); bolt.Loosen(); }
                else if (!hooked.swimming.value ||
                    Vector3.ProjectOnPlane(hooked.transform.position - LineOrigin, Vector3.up).magnitude < 3f)
                {
                    Unhook(); bolt.Loosen(); Home(bolt);
                }
                return;
            }
            PhysicalItem item = target.value;
            if (item)
            {
                if (item.State != PhysicalItemState.Free || !bolt.embedded.value)
                {
                    target.value = null;
                    bolt.Loosen();
                    return;
                }
                var body = item.GetComponent<Rigidbody>();
                if (Reeling && body && !body.isKinematic)
                {
                    PirateersShip vessel = Vessel;
                    Vector3 span = home - bolt.LineEnd;
                    body.linearVelocity = (span.sqrMagnitude > .0001f ? span.normalized * reelSpeed : Vector3.zero) +
                        (vessel ? vessel.PointVelocity(home) : Vector3.zero);
                }
                if (Vector3.Distance(bolt.LineEnd, home) < .75f) caught.value = true;
                return;
            }
            if (!Reeling) return;
            // Winding tears a bolt out of whatever it stuck in and drags it home along the line.
            if (bolt.embedded.value) bolt.Loosen();
            Vector3 next = Vector3.MoveTowards(bolt.transform.position, home, reelSpeed * dt);
            Vector3 delta = home - next;
            bolt.transform.SetPositionAndRotation(next, delta.sqrMagnitude > .0001f
                ? Quaternion.LookRotation(-delta) : ReturnAnchor.rotation);
            if (delta.magnitude < .75f) Home(bolt);
        }

        protected override void Update()
        {
            base.Update();
            if (!IsOccupied) firstFrame = true;
            if (barrel) barrel.localRotation = Quaternion.Euler(-pitch.value, yaw.value, 0);
            if (!line) return;
            PirateersHarpoonBolt bolt = activeBolt.value;
            line.enabled = lineFitted.value && bolt && !caught.value;
            if (!line.enabled) return;
            line.positionCount = 2;
            line.SetPosition(0, LineOrigin);
            line.SetPosition(1, bolt.LineEnd);
        }

        protected override void OnDespawned()
        {
            if (isServer)
            {
                Release();
                if (chambered) chambered.Free();
                chambered = null;
            }
            base.OnDespawned();
        }
    }
}
