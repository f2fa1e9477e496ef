/*
 * Holds an item's synced state, its holder list, its socket and its shop lock, and moves the
 * rigidbody between four modes. Free is ordinary physics. Carried or co-carried makes it kinematic
 * and places it at the holders' carry pose on every FixedUpdate and LateUpdate. Dragged pulls it
 * with spring forces on the server, and Socketed pins it to the socket pose. Pickup and drag start
 * from the interaction callbacks. Drop, throw, socketing, shop locking, teleport and despawn
 * preparation all release holders through ServerLetGo or ServerLetGoOfAll and then ServerSetFree.
 * On clients, prediction fields let the acting player see a carry, drag or throw before the server
 * answers, and the synced pickupAction id clears that prediction once the server confirms it.
 */
using System.Collections.Generic;
using Interaction;
using Player;
using PurrNet;
using UnityEngine;

namespace Physical
{
    /// <summary>
    /// A body players pick up, carry, drag, throw and put in sockets. Light, heavy, registered and
    /// stored items are taken at once; drag-only items are pulled along while the input is held;
    /// two-player items take a second carrier. While held, the holder drives the pose and the body
    /// is kinematic; an item kept in a slot rather than in hand is stowed out of sight.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public class PhysicalItem : NetworkInteraction
    {
        /// <summary>
        /// When this is null, the carry mode falls back to Light and throwing is refused.
        /// </summary>
        public PhysicalItemDefinition definition;
        public SyncVar<PhysicalItemState> state = new();
        /// <summary>
        /// Index 0 is the primary holder, whose carry pose and drag anchor are used. A second entry
        /// exists only when a two-player item is co-carried.
        /// </summary>
        public SyncList<InteractionController> holders = new();
        public SyncVar<ItemSocket> socket = new();
        /// <summary>
        /// While true, pickups are refused and a free body stays kinematic, because ServerSetFree
        /// copies this value into isKinematic.
        /// </summary>
        public SyncVar<bool> shopLocked = new();
        /// <summary>The action whose pickup the server granted last, so a predicting client can tell it was confirmed.</summary>
        public SyncVar<uint> pickupAction = new();
        /// <summary>
        /// Filled on spawn and emptied on despawn and destroy; removing an item twice does nothing
        /// in a HashSet.
        /// </summary>
        static readonly HashSet<PhysicalItem> live = new();
        /// <summary>
        /// The spring pulls 60 m/s² per metre of offset and the damper removes 14 m/s² per m/s of
        /// relative velocity, with the sum clamped to 40. For example, a 0.5 m offset at rest gives
        /// 30, while a 1 m offset gives 60, which is clamped to 40. A drag breaks beyond 2.5 m,
        /// which is compared as the squared distance 6.25.
        /// </summary>
        const float DragSpring = 60f, DragDamping = 14f, DragMaximumAcceleration = 40f, DragBreakDistance = 2.5f, PredictionSeconds = .75f;
        Rigidbody body;
        /// <summary>
        /// dragAnchor lies in the dragger's local space and dragGrip in the item's, so both follow
        /// their owners as they move.
        /// </summary>
        Vector3 dragAnchor, dragGrip;
        InteractionController thrower, predictedCarrier, predictedDragger;
        /// <summary>
        /// A prediction lasts while unscaled time is below predictedUntil. While it is below
        /// releasedUntil, the predicted carrier no longer drives the pose.
        /// </summary>
        float predictedUntil, releasedUntil;
        uint predictedAction;
        /// <summary>
        /// These lists hold only what SetStowed itself turned off, so renderers and colliders that
        /// were already disabled stay disabled when the item comes out.
        /// </summary>
        readonly List<Renderer> hiddenRenderers = new();
        readonly List<Collider> hiddenColliders = new();
        bool stowed;

        public static IReadOnlyCollection<PhysicalItem> LiveItems => live;
        /// <summary>An item in flight passes through its thrower; collisions with it return when the throw ends.</summary>
        InteractionController ThrownBy
        {
            get => thrower;
            set
            {
                // Collisions with the previous thrower come back before the new one is ignored, so
                // setting null only restores them.
                if (thrower) IgnoreHolder(thrower, false);
                thrower = value;
                if (value) IgnoreHolder(value, true);
            }
        }
        public PhysicalItemDefinition Definition => definition;
        public PhysicalItemState State => state.value;
        public int HolderCount => holders.Count;
        public InteractionController PrimaryHolder => holders.Count > 0 ? holders[0] : null;
        public ItemSocket Socket => socket.value;
        public HeldItemInteraction HeldInteraction => GetComponentInChildren<HeldItemInteraction>(true);
        /// <summary>Its pose follows a holder (or a predicted one) rather than physics.</summary>
        public bool IsPoseDriven => State is PhysicalItemState.Carried or PhysicalItemState.CoCarried || IsPredicting && predictedCarrier;
        /// <summary>A client shows a pickup or drag before the server answers, until the prediction expires.</summary>
        public bool IsPredicting => (predictedCarrier || predictedDragger) && Time.unscaledTime < predictedUntil;
        public bool CanThrowNow
        {
            get
            {
                if (!Definition || !Definition.CanThrow) return false;
                // Every throw policy must allow the throw; a single refusal blocks it.
                foreach (IPhysicalThrowPolicy policy in GetComponents<IPhysicalThrowPolicy>()) if (!policy.AllowsThrow) return false;
                return true;
            }
        }
        public override int RequiredHands => CarryMode is CarryMode.Heavy or CarryMode.TwoPlayer ? 2 : 1;
        public override InteractionMode Mode => CarryMode == CarryMode.DragOnly ? InteractionMode.Continuous : InteractionMode.Instant;
        /// <summary>
        /// Shows "Help carry" only while a second carrier would be accepted.
        /// </summary>
        public override string Prompt => CarryMode == CarryMode.DragOnly ? "Drag" : SecondCarrierFits ? "Help carry" : "Pick up";
        public override string TargetDisplayName => !string.IsNullOrEmpty(base.TargetDisplayName) ? base.TargetDisplayName : Definition ? Definition.DisplayName : null;
        CarryMode CarryMode => Definition ? Definition.CarryMode : CarryMode.Light;
        /// <summary>
        /// True only for a two-player item held by exactly one carrier in the Carried state; a
        /// dragged or already co-carried item does not qualify.
        /// </summary>
        bool SecondCarrierFits => CarryMode == CarryMode.TwoPlayer && State == PhysicalItemState.Carried && HolderCount == 1;

        void Awake() => body = GetComponent<Rigidbody>();

        public bool IsHeldBy(InteractionController controller) => controller && IndexOfHolder(controller) >= 0;

        int IndexOfHolder(InteractionController controller)
        {
            for (int i = 0; i < holders.Count; i++) if (holders[i] == controller) return i;
            return -1;
        }

        protected override bool CanInteractWith(InteractionController player, out string reason)
        {
            reason = string.Empty;
            // A current holder is refused with an empty reason, so no message is shown to them.
            if (IsHeldBy(player)) return false;
            if (shopLocked.value) { reason = "Not for sale yet."; return false; }
            if (HolderCount > 0 && !SecondCarrierFits) { reason = "Someone else has it."; return false; }
            if (Socket && Socket.IsLocked) { reason = "Locked in place."; return false; }
            if (IsAttached) { reason = "It is attached."; return false; }
            // The first refusing policy stops the checks, and its reason is the one shown.
            foreach (IPhysicalItemPolicy policy in GetComponents<IPhysicalItemPolicy>())
                if (!policy.CanPickup(out reason)) return false;
            // Registered and stored items need a free slot. Others need the player to drag nothing
            // and to have room in their hands.
            bool fits = CarryMode is CarryMode.Registered or CarryMode.Stored ? player.HasFreeSlot : !player.DraggedItem && player.CanPickupInHands(this);
            reason = fits ? string.Empty : "Your hands are full.";
            return fits;
        }

        protected override void OnInteractionStarted(InteractionController player, Vector3 hitPoint, Rigidbody hitBody)
        {
            // Drag-only items are continuous, so the drag begins when the interaction starts and
            // ends on cancel.
            if (CarryMode == CarryMode.DragOnly) ServerBeginDrag(player, hitPoint);
        }

        protected override void OnInteractionCompleted(InteractionController player)
        {
            // Instant items are taken only when the interaction completes.
            if (CarryMode != CarryMode.DragOnly) ServerPickup(player);
        }

        /// <summary>Letting go of the input ends a drag, unless the item keeps its grip.</summary>
        protected override void OnInteractionCancelled(InteractionController player)
        {
            // A persistent grip keeps the drag alive after the input is released; otherwise
            // letting go drops the item.
            if (State == PhysicalItemState.Dragged && IsHeldBy(player) && GetComponent<IPhysicalDragPhysicsPolicy>() is not { PersistentGrip: true })
                ServerDrop(player);
        }

        /// <summary>
        /// A hit policy fully replaces the default encoding of the hit into a sub-target and local
        /// point.
        /// </summary>
        public override bool TryCreateInteractionHit(RaycastHit hit, out ushort subTargetId, out Vector3 localHitPoint) =>
            GetComponent<IPhysicalItemHitPolicy>() is IPhysicalItemHitPolicy policy
                ? policy.CreateHit(hit, out subTargetId, out localHitPoint)
                : base.TryCreateInteractionHit(hit, out subTargetId, out localHitPoint);

        public override bool TryResolveInteractionHit(ushort subTargetId, Vector3 localHitPoint, Vector3 requestedWorldPoint, out Vector3 worldPoint, out Rigidbody hitBody) =>
            GetComponent<IPhysicalItemHitPolicy>() is IPhysicalItemHitPolicy policy
                ? policy.ResolveHit(subTargetId, localHitPoint, out worldPoint, out hitBody)
                : base.TryResolveInteractionHit(subTargetId, localHitPoint, requestedWorldPoint, out worldPoint, out hitBody);

        /// <summary>
        /// Puts the item in the controller's hands (or a slot), out of any socket or attachment; a
        /// drag-only item is dragged instead. A two-player item takes a second carrier.
        /// </summary>
        public bool ServerPickup(InteractionController controller)
        {
            if (!isServer || !controller || IsHeldBy(controller) || shopLocked.value) return false;
            // A drag-only item asked to be picked up is dragged from its centre of mass instead.
            if (CarryMode == CarryMode.DragOnly) return ServerBeginDrag(controller, body.worldCenterOfMass);
            if (HolderCount > 0 && !SecondCarrierFits) return false;
            // The socket and attachments are released before the controller is asked to take the
            // item.
            if (Socket) Socket.ServerRelease(this);
            ServerDetachAttachments();
            if (!controller.ServerTakeItem(this)) return false;
            holders.Add(controller);
            // Adding a second carrier makes the count 2, which gives CoCarried; the first carrier
            // gives Carried.
            state.value = HolderCount > 1 ? PhysicalItemState.CoCarried : PhysicalItemState.Carried;
            ThrownBy = null;
            body.isKinematic = true;
            // Holder collisions are ignored so the kinematic item, placed inside the holder's
            // reach, does not push them. FollowHolders then snaps it into place at once.
            IgnoreHolder(controller, true);
            FollowHolders();
            return true;
        }

        public void ServerRecordPickupAction(uint actionId, InteractionController controller)
        {
            // Only a pickup by a current holder is recorded. Changing the synced id runs
            // OnPickupConfirmed on the clients.
            if (!isServer || !IsHeldBy(controller)) return;
            pickupAction.value = actionId;
            InteractionLatencyTelemetry.Record(actionId, "pickup.server", this);
        }

        bool ServerBeginDrag(InteractionController controller, Vector3 point)
        {
            // A drag needs an item nobody holds and a controller that is dragging nothing else.
            if (!isServer || HolderCount > 0 || controller.DraggedItem) return false;
            if (Socket) Socket.ServerRelease(this);
            ServerDetachAttachments();
            SetDragPoints(controller, point);
            holders.Add(controller);
            state.value = PhysicalItemState.Dragged;
            ThrownBy = null;
            // The body stays physical so Pull's forces can move it.
            body.isKinematic = false;
            if (GetComponent<IPhysicalDragAnchorPolicy>() is { IgnoreHandlerCollision: true }) IgnoreHolder(controller, true);
            // The controller's synced dragged-item field is set here, along with the holder list,
            // so both sides agree.
            controller.draggedItem.value = this;
            controller.NotifyHandsChanged();
            return true;
        }

        /// <summary>The anchor is in the dragger's space, the grip in the item's: the policy's anchor and the centre of mass, or the grabbed point.</summary>
        void SetDragPoints(InteractionController controller, Vector3 point)
        {
            IPhysicalDragAnchorPolicy anchor = GetComponent<IPhysicalDragAnchorPolicy>();
            // With an anchor policy, the fixed anchor is paired with the centre of mass. Otherwise
            // the grabbed world point is stored in both spaces, so the grip starts exactly on the
            // anchor with no offset.
            dragAnchor = anchor != null ? anchor.DragAnchorLocal : controller.transform.InverseTransformPoint(point);
            dragGrip = anchor != null ? body.centerOfMass : transform.InverseTransformPoint(point);
        }

        /// <summary>
        /// Lets go for that holder. The last holder to let go leaves it free and physical, moving
        /// with the policy's release velocity or the carrier's own.
        /// </summary>
        public void ServerDrop(InteractionController controller)
        {
            if (!isServer || !IsHeldBy(controller)) return;
            // The release velocity is read before letting go; a dragged item just keeps its own
            // physical velocity.
            bool carried = State != PhysicalItemState.Dragged;
            Vector3 velocity = carried ? ReleaseVelocity(controller) : body.linearVelocity;
            ServerLetGo(controller);
            // When one of two co-carriers drops, the other keeps carrying alone.
            if (HolderCount > 0) { state.value = PhysicalItemState.Carried; return; }
            ServerSetFree();
            // A shop-locked item stays kinematic after ServerSetFree, so no velocity is given to
            // it.
            if (carried && !body.isKinematic) body.linearVelocity = velocity;
        }

        /// <summary>A drop that launches the item along the aim, faster the longer the release was held.</summary>
        public void ServerThrow(InteractionController controller, float seconds, Ray aim, uint actionId)
        {
            if (!isServer || !IsHeldBy(controller)) return;
            // Throwing first drops. If a co-carrier still holds the item, or it stays kinematic,
            // the state check below stops the launch.
            ServerDrop(controller);
            if (State != PhysicalItemState.Free || body.isKinematic || !Definition) return;
            // The launch is added on top of the release velocity that ServerDrop set.
            body.linearVelocity += aim.direction.normalized * Definition.ThrowSpeed(seconds);
            // ServerLetGo restored collisions with the thrower, so they are ignored again until
            // the first impact.
            ThrownBy = controller;
            InteractionLatencyTelemetry.Record(actionId, "throw.server", this);
        }

        Vector3 ReleaseVelocity(InteractionController controller) =>
            GetComponent<IPhysicalItemPolicy>() is IPhysicalItemPolicy policy ? policy.ReleaseVelocity(body.worldCenterOfMass) : controller.PlanarVelocity;

        /// <summary>Removes one holder: the controller forgets the item, collisions with it return and its running drag or use ends.</summary>
        void ServerLetGo(InteractionController controller)
        {
            int index = IndexOfHolder(controller);
            if (index < 0) return;
            holders.RemoveAt(index);
            controller.ServerForgetItem(this);
            IgnoreHolder(controller, false);
            // The item's own interaction and the held-use interaction are both cancelled for this
            // controller, so no action continues after the item is let go.
            ServerCancel(controller);
            HeldItemInteraction use = HeldInteraction;
            if (use) use.ServerCancel(controller);
        }

        void ServerLetGoOfAll()
        {
            // Holders are taken from the end. Destroyed holders are removed directly, because
            // ServerLetGo needs a live controller.
            while (HolderCount > 0)
            {
                InteractionController holder = holders[HolderCount - 1];
                if (holder) ServerLetGo(holder);
                else holders.RemoveAt(HolderCount - 1);
            }
        }

        void ServerSetFree()
        {
            state.value = PhysicalItemState.Free;
            SetStowed(false);
            // A free body is physical unless it is shop-locked.
            body.isKinematic = shopLocked.value;
        }

        internal void ServerEnterSocket(ItemSocket into)
        {
            // Moving straight from one socket to another first releases the old socket.
            if (Socket && Socket != into) Socket.ServerRelease(this);
            ServerLetGoOfAll();
            SetStowed(false);
            socket.value = into;
            state.value = PhysicalItemState.Socketed;
            ThrownBy = null;
            body.isKinematic = true;
            // The item snaps to the socket pose at once instead of waiting for the next update.
            FollowHolders();
        }

        internal void ServerLeaveSocket(ItemSocket from)
        {
            // Releases that come from a socket other than the current one are ignored.
            if (Socket != from) return;
            socket.value = null;
            // The item is freed only if it still sits in a socket.
            if (State == PhysicalItemState.Socketed) ServerSetFree();
        }

        public void ServerUnsocket()
        {
            if (isServer && Socket) Socket.ServerRelease(this);
        }

        bool IsAttached
        {
            get
            {
                foreach (IPhysicalAttachmentPolicy attachment in GetComponents<IPhysicalAttachmentPolicy>()) if (attachment.IsAttached) return true;
                return false;
            }
        }

        void ServerDetachAttachments()
        {
            foreach (IPhysicalAttachmentPolicy attachment in GetComponents<IPhysicalAttachmentPolicy>()) if (attachment.IsAttached) attachment.ServerDetach();
        }

        /// <summary>A locked item is on show: nobody can take it and it stays put.</summary>
        public void ServerSetShopLocked(bool locked)
        {
            // Setting the same value does nothing.
            if (!isServer || shopLocked.value == locked) return;
            shopLocked.value = locked;
            if (!locked)
            {
                // Unlocking wakes only a free item; held or socketed items keep their state.
                if (State == PhysicalItemState.Free) body.isKinematic = false;
                return;
            }
            // Locking takes the item from every holder and freezes it in place, unless it sits in
            // a socket.
            ServerLetGoOfAll();
            if (State != PhysicalItemState.Socketed) ServerSetFree();
        }

        public void ServerMarkShopPurchased() => ServerSetShopLocked(false);

        public void ServerReturnToShopDisplay(Vector3 position, Quaternion rotation)
        {
            if (!isServer) return;
            // The order matters: the item leaves its socket, is placed and stilled, and is locked
            // last, which makes it kinematic at the display pose.
            ServerUnsocket();
            ServerTeleport(position, rotation);
            ServerSetShopLocked(true);
        }

        /// <summary>Every holder lets go and the body stops where it is put.</summary>
        public void ServerTeleport(Vector3 position, Quaternion rotation)
        {
            if (!isServer) return;
            ServerLetGoOfAll();
            if (State != PhysicalItemState.Socketed) ServerSetFree();
            ThrownBy = null;
            Place(position, rotation);
            // Kinematic bodies keep no velocity, so zeroing is skipped for them.
            if (body.isKinematic) return;
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
        }

        /// <summary>Lets go of holders, drags, socket and attachments, so the despawn leaves nothing pointing at the item.</summary>
        public void ServerPrepareForDespawn()
        {
            if (!isServer) return;
            ServerLetGoOfAll();
            ServerUnsocket();
            ServerDetachAttachments();
            ThrownBy = null;
            // A socketed or held state is always cleared, so the despawned object holds no
            // pose-driving state.
            if (State != PhysicalItemState.Free) ServerSetFree();
        }

        public void PredictCarriedBy(InteractionController controller, float seconds, uint actionId)
        {
            // The server never predicts. Resetting releasedUntil shows the predicted carry at
            // once.
            if (isServer || !controller) return;
            predictedCarrier = controller;
            predictedAction = actionId;
            predictedUntil = Time.unscaledTime + seconds;
            releasedUntil = 0f;
        }

        public void PredictReleased(float seconds)
        {
            if (isServer) return;
            predictedCarrier = predictedDragger = null;
            // Clearing both predicted holders while setting a release window hides any carry pose
            // during that window.
            releasedUntil = Time.unscaledTime + seconds;
        }

        public void CancelPredictedCarry()
        {
            predictedCarrier = predictedDragger = null;
            predictedUntil = releasedUntil = 0f;
        }

        public void BeginOwnerThrow(Ray ray, float seconds, uint actionId, InteractionController controller)
        {
            // The throw is shown at once on the client: the body becomes physical with the
            // carrier's planar velocity plus the aim times the throw speed, and the predicted
            // carry is suppressed for 0.75 s.
            if (isServer || !controller || !Definition) return;
            PredictReleased(PredictionSeconds);
            body.isKinematic = false;
            body.linearVelocity = controller.PlanarVelocity + ray.direction.normalized * Definition.ThrowSpeed(seconds);
            InteractionLatencyTelemetry.Record(actionId, "throw.visible", this);
        }

        public void EndOwnerThrow() => releasedUntil = 0f;

        public void BeginOwnerDrag(InteractionController controller, Vector3 hitPoint, uint actionId)
        {
            if (isServer || !controller) return;
            SetDragPoints(controller, hitPoint);
            predictedDragger = controller;
            predictedAction = actionId;
            // A drag prediction always lasts 0.75 s unless the server confirms it first.
            predictedUntil = Time.unscaledTime + PredictionSeconds;
        }

        void OnPickupConfirmed(uint actionId)
        {
            // Only the confirmation of this client's own last action ends its prediction.
            if (actionId == predictedAction) CancelPredictedCarry();
        }

        protected override void OnSpawned()
        {
            live.Add(this);
            // The confirmation is watched from spawn until despawn.
            pickupAction.onChanged += OnPickupConfirmed;
        }

        protected override void OnDespawned()
        {
            pickupAction.onChanged -= OnPickupConfirmed;
            live.Remove(this);
            base.OnDespawned();
        }

        protected override void OnDestroy()
        {
            live.Remove(this);
            base.OnDestroy();
        }

        void FixedUpdate()
        {
            // Poses are set before physics steps here and again in LateUpdate, so rendering sees
            // the pose after any movement in between.
            FollowHolders();
            // The server pulls for its primary dragger. A client pulls only for its own predicted
            // drag.
            if (isServer && State == PhysicalItemState.Dragged && PrimaryHolder) Pull(PrimaryHolder);
            else if (!isServer && IsPredicting && predictedDragger) Pull(predictedDragger);
        }

        void LateUpdate() => FollowHolders();

        /// <summary>
        /// A socketed item sits at its socket; a carried one at its carrier's hold (between both
        /// carriers when two share it), stowed while the carrier keeps it in a slot. An attachment
        /// that holds the item places it itself.
        /// </summary>
        void FollowHolders()
        {
            if (State == PhysicalItemState.Socketed && Socket)
            {
                // The socket pose overrides everything else while the item is socketed.
                if (!body.isKinematic) body.isKinematic = true;
                Pose pose = Socket.PlacementPose(this);
                Place(pose.position, pose.rotation);
                return;
            }
            // On a client, a predicted carrier is used only after any release window has passed.
            InteractionController carrier = State is PhysicalItemState.Carried or PhysicalItemState.CoCarried ? PrimaryHolder
                : !isServer && IsPredicting && Time.unscaledTime >= releasedUntil ? predictedCarrier : null;
            if (!carrier)
            {
                SetStowed(false);
                return;
            }
            // A single carrier who holds the item outside the active slot keeps it stowed.
            SetStowed(State == PhysicalItemState.Carried && carrier.HoldsItem(this) && !carrier.IsActiveSlotItem(this));
            // An attachment that holds the item places it itself, so the carry placement is
            // skipped.
            if (IsAttached) return;
            if (!body.isKinematic) body.isKinematic = true;
            Vector3 position = CarryPositionFor(carrier);
            // A co-carried item sits at the midpoint of both carry positions. For example,
            // positions of (0,1,0) and (2,1,0) give (1,1,0).
            if (State == PhysicalItemState.CoCarried && HolderCount > 1 && holders[1]) position = (position + CarryPositionFor(holders[1])) * .5f;
            Quaternion rotation = carrier.CarryRotation;
            // A root carry-pose policy takes precedence over a plain carry-pose policy; only one
            // adjusts the rotation.
            if (GetComponent<IPhysicalRootCarryPosePolicy>() is IPhysicalRootCarryPosePolicy root) rotation = root.CarryRotation(rotation);
            else if (GetComponent<IPhysicalCarryPosePolicy>() is IPhysicalCarryPosePolicy pose) rotation = pose.CarryRotation(rotation);
            Place(position, rotation);
        }

        /// <summary>Both hands hold it before the body, one hand in the rig's hand or before the view.</summary>
        Vector3 CarryPositionFor(InteractionController carrier)
        {
            // The fallback is the root policy's position, or the two-handed enclosed hold, or the
            // in-hand or hand-hold position. The controller may still override it with an
            // item-specific carry position.
            Vector3 fallback = GetComponent<IPhysicalRootCarryPosePolicy>() is IPhysicalRootCarryPosePolicy root ? root.CarryPosition(carrier.transform, carrier.LookDirection)
                : RequiredHands > 1 ? carrier.EnclosedHoldPosition
                : carrier.HoldsInHand ? carrier.CarryPosition : carrier.HandHoldPosition;
            return carrier.ItemCarryPosition(this, fallback);
        }

        void Place(Vector3 position, Quaternion rotation)
        {
            // The body and the transform are both set, so the pose applies at once rather than
            // after the next physics step.
            body.position = position;
            body.rotation = rotation;
            transform.SetPositionAndRotation(position, rotation);
        }

        /// <summary>Pulls the grip toward the dragger's anchor with a spring and damper, unless a policy moves the item itself.</summary>
        void Pull(InteractionController dragger)
        {
            if (body.isKinematic) return;
            IPhysicalDragPhysicsPolicy physics = GetComponent<IPhysicalDragPhysicsPolicy>();
            // A drag-physics policy that opts out of the shared physics moves the item itself.
            if (physics != null && !physics.UseSharedDragPhysics) return;
            Vector3 target = dragger.DragAnchorWorld(dragAnchor), grip = transform.TransformPoint(dragGrip), offset = target - grip;
            // Past 2.5 m the server drops the drag, unless the grip is persistent. For example, a
            // 3 m offset is 9 against 6.25, so the drag ends.
            if (isServer && offset.sqrMagnitude > DragBreakDistance * DragBreakDistance && physics is not { PersistentGrip: true })
            {
                ServerDrop(dragger);
                return;
            }
            // Velocity is taken relative to the anchor's own motion, so the damper resists the gap
            // between them rather than any motion at all.
            Vector3 relative = body.GetPointVelocity(grip) - dragger.DragAnchorVelocity(target - dragger.transform.position);
            // The force is applied in acceleration mode at the grip, so it ignores mass and can
            // also turn the item about its grip.
            body.AddForceAtPosition(Vector3.ClampMagnitude(offset * DragSpring - relative * DragDamping, DragMaximumAcceleration), grip, ForceMode.Acceleration);
        }

        void IgnoreHolder(InteractionController holder, bool ignore)
        {
            // Every collider of the item is paired with every collider of the holder, inactive
            // ones included.
            Collider[] theirs = holder.GetComponentsInChildren<Collider>(true);
            foreach (Collider mine in GetComponentsInChildren<Collider>(true))
                foreach (Collider other in theirs)
                    Physics.IgnoreCollision(mine, other, ignore);
        }

        /// <summary>A stowed item is out of sight and out of reach: its renderers and colliders are off until it comes out.</summary>
        void SetStowed(bool value)
        {
            // Repeated calls with the same value do nothing, which keeps the hidden lists from
            // growing.
            if (stowed == value) return;
            stowed = value;
            if (value)
            {
                foreach (Renderer shown in GetComponentsInChildren<Renderer>()) if (shown.enabled) { shown.enabled = false; hiddenRenderers.Add(shown); }
                foreach (Collider solid in GetComponentsInChildren<Collider>()) if (solid.enabled) { solid.enabled = false; hiddenColliders.Add(solid); }
                return;
            }
            foreach (Renderer hidden in hiddenRenderers) if (hidden) hidden.enabled = true;
            foreach (Collider hidden in hiddenColliders) if (hidden) hidden.enabled = true;
            hiddenRenderers.Clear();
            hiddenColliders.Clear();
        }

        /// <summary>The first thing a thrown item hits, other than its thrower, may be taken as its landing impact.</summary>
        void OnCollisionEnter(Collision collision)
        {
            // Only the server handles this, and only while the item is thrown; contacts with the
            // thrower are ignored.
            if (!isServer || !ThrownBy || !collision.collider || collision.collider.transform.IsChildOf(ThrownBy.transform)) return;
            // The throw ends on the first contact, so only that contact is offered to the impact
            // policies; the first policy that accepts it stops the rest.
            ThrownBy = null;
            foreach (IPhysicalThrownImpactPolicy policy in GetComponents<IPhysicalThrownImpactPolicy>())
                if (policy.ResolveThrownImpact(collision)) return;
        }
    }
}
