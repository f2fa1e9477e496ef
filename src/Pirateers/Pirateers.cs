/*
 * Drives a harpoon gun's deck interactions, the rope it fires and what it reels back. All
 * behaviour reads the shared gun's synced state (loaded, caught, target, activeBolt, lineFitted)
 * to decide what is offered, and only the server acts, through gun calls such as Load, Unload,
 * TakeReturned and CollectCatch. The catch component pins a reeled-in item to the gun's return
 * point each frame. The traverse control moves a player along the straight line from the gun to
 * the embedded bolt. Landmarks keep a static set of enabled instances.
 */
using System.Collections.Generic;
using Interaction;
using Physical;
using PurrNet;
using Player;
using UnityEngine;
using UnityEngine.Scripting;

namespace Pirateers
{
    [CreateAssetMenu(menuName = "Project S/Pirateers/Harpoon ammunition")]
    public sealed class PirateersHarpoonAmmoConfig : ScriptableObject
    {
        [Min(0)] public float impactDamage = 35f;
        [Min(.1f)] public float attachmentSeconds = 60f;
    }

    /// <summary>
    /// Order 9900 runs this LateUpdate after most others, so the pose it writes from the gun's
    /// anchors is the last one set this frame.
    /// </summary>
    [DefaultExecutionOrder(9900)]
    public sealed class PirateersHarpoonCatch : MonoBehaviour, IPhysicalAttachmentPolicy
    {
        public PirateersHarpoon gun;
        Rigidbody body;
        NetworkRigidbody networkBody;
        NetworkTransform networkTransform;
        bool applied, restoreBody, restoreTransform, restoreKinematic;

        /// <summary>
        /// Attached only while the gun reports a catch whose target is this object's PhysicalItem
        /// and a bolt is still active; once any of these fails, the next LateUpdate hands the body
        /// back.
        /// </summary>
        public bool IsAttached =>
            gun && gun.caught.value && gun.target.value == GetComponent<PhysicalItem>() &&
            gun.activeBolt.value;

        void LateUpdate()
        {
            if (!IsAttached)
            {
                RestoreBody();
                return;
            }
            // On the first attached frame, save the kinematic flag and which sync components were
            // on, then switch sync off and make the body kinematic so neither physics nor
            // replication fights the pose set below. Without a Rigidbody nothing is applied and
            // the lookup repeats every frame.
            if (!applied)
            {
                body = GetComponent<Rigidbody>();
                networkBody = GetComponent<NetworkRigidbody>();
                networkTransform = GetComponent<NetworkTransform>();
                if (!body) return;
                applied = true;
                restoreKinematic = body.isKinematic;
                restoreBody = networkBody && networkBody.enabled;
                restoreTransform = networkTransform && networkTransform.enabled;
                if (networkBody) networkBody.enabled = false;
                if (networkTransform) networkTransform.enabled = false;
                body.isKinematic = true;
            }
            PirateersHarpoonBolt bolt = gun.activeBolt.value;
            // This rotation carries the bolt's stored facing onto the return anchor. The bolt's
            // contact point, used as a local point of this object, is scaled, rotated the same way
            // and subtracted from ReturnContact, so that point lands on the gun's return contact.
            Quaternion offset = gun.ReturnAnchor.rotation * Quaternion.Inverse(bolt.facing.value);
            transform.SetPositionAndRotation(
                gun.ReturnContact - offset * Vector3.Scale(bolt.contact.value, transform.lossyScale),
                offset);
        }

        public void ServerDetach()
        {
            // On clients this does nothing; the body is restored once IsAttached turns false.
            if (gun && gun.isServer) gun.CollectCatch();
        }

        public void RestoreBody()
        {
            // The applied flag makes repeat calls harmless and restores exactly the saved states;
            // components destroyed since then are skipped.
            if (!applied) return;
            applied = false;
            if (networkBody) networkBody.enabled = restoreBody;
            if (networkTransform) networkTransform.enabled = restoreTransform;
            if (body) body.isKinematic = restoreKinematic;
        }

        /// <summary>
        /// Without this, disabling mid-catch would leave sync off and the body kinematic.
        /// </summary>
        void OnDisable() => RestoreBody();
    }

    [PreserveAttribute]
    public sealed class PirateersHarpoonLoading : PirateersDeckInteraction
    {
        public PirateersHarpoon gun;
        public override InteractionChannel Channel => InteractionChannel.Main;
        public override int RequiredHands => 1;
        public override bool AcceptsTriggerHits => true;
        public override string Prompt => "Load harpoon at muzzle";
        /// <summary>
        /// Loadable only when the gun is idle and unloaded, and either no bolt is out or a catch is
        /// flagged with no target recorded.
        /// </summary>
        public override bool IsActionable => gun && !gun.IsOccupied && !gun.loaded.value &&
            (!gun.activeBolt.value || (gun.caught.value && !gun.target.value));

        /// <summary>
        /// The gun's own colliders don't count as occluders, so the muzzle stays reachable through
        /// its model.
        /// </summary>
        protected override bool IgnoreInteractionOccluder(Transform hit) =>
            base.IgnoreInteractionOccluder(hit) || (gun && hit.IsChildOf(gun.transform));

        protected override bool CanInteractWith(InteractionController player,
            out string reason)
        {
            PirateersHarpoonBolt bolt = player.HeldItem
                ? player.HeldItem.GetComponent<PirateersHarpoonBolt>() : null;
            // Checks run in order and the first failure becomes the reason; an empty reason means
            // all passed. A held bolt is expected to carry a PirateersItem.
            reason = !IsActionable ? "Harpoon is in use."
                : !bolt ? "Hold a new harpoon or plunger."
                : bolt.spent.value ? "Broken ammunition cannot be loaded."
                : bolt.GetComponent<PirateersItem>().Unpaid ? "Buy the ammunition first."
                : "";
            return reason.Length == 0;
        }

        protected override void OnInteractionCompleted(InteractionController player)
        {
            // The server re-runs the same checks, so a completion that no longer passes them loads
            // nothing.
            if (isServer && CanInteractWith(player, out string reason))
                gun.Load(player.HeldItem.GetComponent<PirateersHarpoonBolt>());
        }
    }

    [PreserveAttribute]
    public sealed class PirateersHarpoonTraverse : PirateersHandControl
    {
        public PirateersHarpoon gun;
        public BoxCollider grip;
        [Min(.1f)] public float travelSpeed = 2.5f;
        public SyncVar<float> progress = new(0);
        float input, nextSend;
        double lastInput;
        protected override bool ClaimsVesselControl => false;
        /// <summary>
        /// Gripping needs a fitted rope, an embedded bolt and no catch; CanCut drops the embedded
        /// requirement, so the grip collider appears as soon as a bolt is out on a fitted line.
        /// </summary>
        protected override bool Available => gun && gun.lineFitted.value && !gun.caught.value &&
            gun.activeBolt.value && gun.activeBolt.value.embedded.value;
        public bool CanCut => gun && gun.lineFitted.value && gun.activeBolt.value && !gun.caught.value;
        public override bool AcceptsTriggerHits => true;
        public override string LeaveNoun => "harpoon rope";
        public override string Prompt => "Grip harpoon rope";
        public override string ControlHint => "W/S: move along rope · Space: let go · X: leave";

        public override Transform SeatAnchor
        {
            get
            {
                // The seat follows progress along the line from LineOrigin to the bolt, 1.5 units
                // below it, mirroring the 1.5 added in Claimed.
                if (!seatAnchor || !Available) return transform;
                Vector3 a = gun.LineOrigin, b = gun.activeBolt.value.transform.position;
                seatAnchor.position = Vector3.Lerp(a, b, progress.value) - Vector3.up * 1.5f;
                return seatAnchor;
            }
        }

        protected override void OnInteractionCompleted(InteractionController player)
        {
            ship = gun ? gun.Vessel : null;
            base.OnInteractionCompleted(player);
        }

        protected override void Claimed()
        {
            InteractionController player = Controller;
            Vector3 a = gun.LineOrigin, delta = gun.activeBolt.value.transform.position - a;
            Vector3 point = player ? player.transform.position + Vector3.up * 1.5f : a;
            // Projects the point 1.5 above the player onto the rope and clamps to 0..1. Example:
            // origin (0,0,0), bolt (10,0,0), player (4,-1.5,0): point (4,0,0), dot 40 over 100
            // gives 0.4. The .01 floor guards a zero-length rope.
            progress.value = Mathf.Clamp01(
                Vector3.Dot(point - a, delta) / Mathf.Max(.01f, delta.sqrMagnitude));
            input = 0f;
            lastInput = PirateersWater.Seconds;
        }

        protected override void Operate(PlayerMotor motor)
        {
            bool release = motor.GetAction("Jump").WasPressedThisFrame();
            // Move input goes out at most every 0.05 s, but a let-go press skips the throttle so
            // it is never held back.
            if (!release && Time.unscaledTime < nextSend) return;
            nextSend = Time.unscaledTime + .05f;
            MoveServerRpc(motor.GetAction("Move").ReadValue<Vector2>().y, release);
        }

        [ServerRpc(requireOwnership: false)]
        void MoveServerRpc(float axis, bool release, RPCInfo info = default)
        {
            // Drops unauthorised callers and NaN or infinite axes, which would otherwise corrupt
            // progress.
            if (!Authorized(info) || !float.IsFinite(axis)) return;
            if (release) ServerExit(Controller);
            else
            {
                input = Mathf.Clamp(axis, -1, 1);
                // Update applies input only while it is under 0.2 s old, so if sends stop the
                // climber halts instead of drifting.
                lastInput = PirateersWater.Seconds;
            }
        }

        protected override void Update()
        {
            base.Update();
            // The server ejects the climber as soon as gripping becomes unavailable, such as when
            // the bolt stops being embedded or a catch starts.
            if (isServer && IsOccupied && !Available)
            {
                if (Controller) ServerExit(Controller);
                return;
            }
            if (grip)
            {
                grip.enabled = CanCut;
                if (CanCut)
                {
                    // The grip box spans the rope from LineOrigin to the bolt's LineEnd: centred
                    // at the midpoint, facing along it, as long as the rope (at least 0.1). A
                    // near-zero span keeps the gun's rotation, since LookRotation needs a non-zero
                    // direction.
                    Vector3 a = gun.LineOrigin, b = gun.activeBolt.value.LineEnd, span = b - a;
                    transform.SetPositionAndRotation((a + b) * .5f,
                        span.sqrMagnitude > .0001f
                            ? Quaternion.LookRotation(span.normalized) : gun.transform.rotation);
                    grip.center = Vector3.zero;
                    grip.size = new(.3f, .3f, Mathf.Max(.1f, span.magnitude));
                }
            }
            // Progress is a fraction of the rope, so speed is divided by its length (at least
            // 0.5). Example: travelSpeed 2.5, 10-unit rope, input 1, deltaTime 0.02 adds 0.005 per
            // frame, crossing in 4 seconds.
            if (isServer && IsOccupied && Available && PirateersWater.Seconds - lastInput < .2)
                progress.value = Mathf.Clamp01(progress.value + input * travelSpeed * Time.deltaTime
                    / Mathf.Max(.5f, Vector3.Distance(gun.LineOrigin, gun.activeBolt.value.transform.position)));
        }
    }

    [PreserveAttribute]
    public sealed class PirateersHarpoonUnload : PirateersDeckInteraction
    {
        public PirateersHarpoon gun;
        /// <summary>
        /// Uses the assigned gun or, when sitting on a bolt, the gun that bolt refers to.
        /// </summary>
        PirateersHarpoon Gun => gun ? gun : GetComponent<PirateersHarpoonBolt>()?.gun.value;
        public override InteractionChannel Channel => InteractionChannel.Main;
        public override string Prompt => Gun && Gun.caught.value
            ? "Pick up Broken harpoon" : "Take loaded harpoon bolt";
        public override int RequiredHands => 1;
        /// <summary>
        /// Either a bolt sits loaded in an idle gun, or this object is the active bolt of a gun
        /// flagged as caught.
        /// </summary>
        public override bool IsActionable => Gun && !Gun.IsOccupied &&
            (Gun.loaded.value || (Gun.caught.value && Gun.activeBolt.value == GetComponent<PirateersHarpoonBolt>()));

        protected override bool CanInteractWith(InteractionController player, out string reason)
        {
            reason = !IsActionable ? "No idle loaded bolt." : !player.HandsFree ? "Free your hand first." : "";
            return reason.Length == 0;
        }

        protected override void OnInteractionCompleted(InteractionController player)
        {
            if (isServer && CanInteractWith(player, out string reason))
            {
                // Server only, after re-checking: a caught gun goes through TakeReturned,
                // otherwise the loaded bolt is unloaded to the player.
                if (Gun.caught.value) Gun.TakeReturned(player);
                else Gun.Unload(player);
            }
        }
    }

    public sealed class PirateersMapLandmark : MonoBehaviour
    {
        /// <summary>
        /// Every enabled landmark, kept current by OnEnable and OnDisable so lookups need no scene
        /// search.
        /// </summary>
        public static readonly HashSet<PirateersMapLandmark> Live = new();
        public PirateersLandmarkKind kind;

        void OnEnable() => Live.Add(this);

        void OnDisable() => Live.Remove(this);
    }

    /// <summary>
    /// Explicit values fix each kind's integer, which is what Unity stores for serialized enum
    /// fields.
    /// </summary>
    public enum PirateersLandmarkKind
    {
        Skull = 0,
        Tree = 1,
        OldShip = 2,
        PointyRocks = 3,
        UFO = 4,
        Volcano = 5,
        Devil = 6,
    }
}
