/*
 * Tracks one player's interactions and inventory on both the server and the owning client, linking
 * input, held items and networked interaction targets. Server entry points such as
 * ServerBeginHandAction check an input tick and an aim ray, install that aim as the action aim
 * while the target's ServerBegin or ServerTick runs, and restore the previous aim in a finally
 * block. The owning client can predict inventory contents for a short window through
 * PredictInventory. While that prediction is live, HeldItem, SlotItem and the cursor read it, and
 * once it expires they fall back to networked values. During a drag the owner streams its
 * position, yaw and velocities at up to 30 per second, and the server extrapolates them for at
 * most 0.12 seconds to place drag anchors.
 */
using System.Collections.Generic;
using Physical;
using Player;
using PurrNet;
using UnityEngine;
using UnityEngine.InputSystem;
namespace Interaction
{
    [UnityEngine.Scripting.Preserve]
    public sealed partial class InteractionController : NetworkBehaviour
    {
        /// <summary>
        /// Several properties below fall back to neutral values when one of these references is
        /// missing: the player transform for aim, carryAnchor and look direction, zero motion
        /// without motor or networkPlayer, zero view motion without presentation, and two hands
        /// without dismemberment.
        /// </summary>
        [SerializeField] PlayerMotor motor;
        [SerializeField] NetworkPlayer networkPlayer;
        [SerializeField] PlayerPresentation presentation;
        [SerializeField] NetworkDismemberment dismemberment;
        [SerializeField] Transform aim;
        [SerializeField] Transform carryAnchor;
        InputAction mainInteract;
        InputAction secondaryInteract;
        InputAction releaseItemAction;
        InputAction dropItemAction;
        InputAction slotScrollAction;
        InputAction reloadAction;
        InputAction holsterAction;
        InputAction[] slotActions;
        NetworkInteraction activeTarget;
        NetworkInteraction localTarget;
        InteractionChannel localChannel;
        float releasePressedAt;
        bool releaseArmed;
        bool releaseLegacyTapDrop;
        PhysicalItem chargeItem;
        NetworkIdentity serverReleaseItem;
        float serverReleasePressedAt;
        uint nextActionId;
        /// <summary>
        /// The owner attaches pendingActionId to drag-anchor sends, and the server accepts a send
        /// only when it equals serverActiveActionId, so anchors from an older action are ignored.
        /// </summary>
        uint pendingActionId;
        uint serverActiveActionId;
        uint serverReleaseActionId;
        float nextDragAnchorSend;
        /// <summary>
        /// Last drag anchor accepted from the owner. Velocity is clamped to 10 units per second and
        /// yaw rate to ±720 degrees per second, and DragAnchorWorld extrapolates from these values.
        /// </summary>
        Vector3 remoteDragPosition;
        float remoteDragYaw;
        Vector3 remoteDragVelocity;
        float remoteDragYawRate;
        int actionHistoryNext;
        int actionHistoryCount;
        float nextClockSampleAt;
        double clientTickOffset;
        bool hasClientTickOffset;
        bool ragdollLocked;
        bool lifeLocked;
        bool droppingUnholdable;
        /// <summary>
        /// While serverActionAimValid is true, ActionOrigin and ActionDirection return the stored
        /// server aim instead of AimRay. It is set only for the duration of a server begin or tick
        /// call.
        /// </summary>
        bool serverActionAimValid;
        bool serverActiveAimValid;
        double serverActionInputTick;
        IInventoryStowPolicy[] stowPolicies;
        Vector3 serverActionOrigin;
        Vector3 serverActionDirection;
        Vector3 serverActiveAimOrigin;
        Vector3 serverActiveAimDirection;
        const float MaximumActionOriginError = 1.5f;
        const float MaximumPushContactError = 0.6f;
        public const float PickupAimAssistRadius = 0.02f;
        float localHoldStartedAt;
        NetworkInteraction localProgressTarget;
        PhysicalItem predictedHeld;
        /// <summary>
        /// Client-side copy of slot contents, built by PredictInventory and read by SlotItem until
        /// inventoryPredictionExpiresAt passes.
        /// </summary>
        PhysicalItem[] predictedSlots;
        float inventoryPredictionExpiresAt;
        bool predictingInventory;
        float swingBufferedUntil;
        public IIndependentHands IndependentHands { get; private set; }
        /// <summary>
        /// With a single hand, a pickup is possible only when nothing is held. With
        /// IndependentHands set, that object decides for each item.
        /// </summary>
        public bool CanPickupInHands(PhysicalItem item)
        {
            return IndependentHands == null ? !HeldItem : IndependentHands.CanPickup(item);
        }

        public PhysicalItem ItemInHand(int hand)
        {
            return IndependentHands == null ? HeldItem : IndependentHands.ItemInHand(hand);
        }

        public Vector3 ItemCarryPosition(PhysicalItem item, Vector3 fallback)
        {
            return IndependentHands == null ? fallback : IndependentHands.CarryPosition(item, fallback);
        }

        public bool IsChargingItem(PhysicalItem item)
        {
            // In single-hand mode this is true only while a throw is charging and the item is the
            // held item.
            return IndependentHands == null ? IsChargingThrow && HeldItem == item : IndependentHands.IsCharging(item);
        }

        public float ItemThrowCharge(PhysicalItem item)
        {
            return IndependentHands == null ? ThrowCharge : IndependentHands.Charge(item);
        }

        /// <summary>
        /// The server recalculates constraints before listeners run. The events fire on every peer.
        /// </summary>
        internal void NotifyHandsChanged()
        {
            if (isServer) RecalculateConstraints();
            InventoryChanged?.Invoke(); PromptStateChanged?.Invoke();
        }
        internal void RefreshHandOptions() { RefreshOptions(); }
        /// <summary>
        /// Does nothing on clients. It drops from both hands when IndependentHands is set, and
        /// otherwise drops the single held item.
        /// </summary>
        internal void ServerDropHeldItems() { if (!isServer) return; if (IndependentHands != null) IndependentHands.ServerDropAll(); else HeldItem?.ServerDrop(this); }

        /// <summary>
        /// Returns true when the interaction keeps running (reported through running) or completed
        /// at once. It rejects calls on a client, a null target, blocked interaction, an input tick
        /// outside the rewind window, or aim that fails validation.
        /// </summary>
        internal bool ServerBeginHandAction(NetworkInteraction target, Vector3 hitPoint, ushort subTarget, Vector3 localPoint, NetworkInteraction focus, Ray aimRay, double inputTick, uint action, out bool running)
        {
            running = false; if (!isServer || !target || !CanStartInteraction || !ValidHandInputTick(inputTick) || !TryValidateActionAim(aimRay.origin, aimRay.direction, out Vector3 origin, out Vector3 direction, ServerInputTick(inputTick))) return false;
            // The old aim is saved so the finally block can restore it. Reads of ActionOrigin
            // after this call then see the state from before it.
            bool oldValid = serverActionAimValid; Vector3 oldOrigin = serverActionOrigin, oldDirection = serverActionDirection;
            // The input tick used for rewind is capped at the current tick, so a claim from the
            // future cannot pass the present. Non-owners see other players interpolated, so their
            // view tick is moved back by viewInterpolationTicks, and then clamped between the
            // deepest allowed rewind and now.
            serverActionAimValid = true; serverActionOrigin = origin; serverActionDirection = direction; double serverTick = ServerInputTick(inputTick); serverActionInputTick = System.Math.Min(serverTick, CurrentInputTick); serverActionViewTick = ClampViewTick(serverTick - (isOwner ? 0f : viewInterpolationTicks), CurrentInputTick - maximumRewindSeconds / Mathf.Max(.0001f, networkManager?.tickModule?.tickDelta ?? .0333f), CurrentInputTick); serverActionViewAt = Time.time;
            try
            {
                Rigidbody body = null;
                // A held-item interaction starts only from the item held in the active slot, and
                // its hit point is replaced by the item's own InteractionPosition. Other targets
                // get a hit point and body rewritten by TryValidateInteractionHit.
                if (target is HeldItemInteraction held) { PhysicalItem heldItem = held.GetComponent<PhysicalItem>(); if (!heldItem || !IsActiveSlotItem(heldItem) || HeldItem != heldItem) return false; if (held.RequiresFocusedTarget && !TryCaptureFocusedTarget(held, focus, subTarget, hitPoint, localPoint)) return false; hitPoint = held.InteractionPosition; }
                else if (!TryValidateInteractionHit(target, hitPoint, subTarget, localPoint, out hitPoint, out body)) return false;
                // The emote is cancelled only after every check has passed, so a rejected request
                // leaves it playing.
                networkPlayer?.ServerCancelEmote();
                if (target is MeleeInteraction melee) melee.ServerPrepareAim(action);
                running = target.ServerBegin(this, hitPoint, body, out bool immediate);
                // A held-item interaction that neither keeps running nor completes releases its
                // focused target, so a capture made above does not outlive the attempt.
                if (!running && !immediate && target is HeldItemInteraction oneShot) oneShot.ServerReleaseFocusedTarget();
                // The pickup is recorded under the client's action id only when a physical item
                // was taken immediately.
                if (immediate && target is PhysicalItem item) item.ServerRecordPickupAction(action, this);
                return running || immediate;
            }
            finally { serverActionAimValid = oldValid; serverActionOrigin = oldOrigin; serverActionDirection = oldDirection; }
        }

        /// <summary>
        /// The window is symmetric around the current tick. Its half-width is maximumRewindSeconds
        /// divided by the tick length, with 0.0333 used when no tick module exists and Max guarding
        /// against division by zero. For example, with a 0.5 s allowance at 0.0333 s per tick the
        /// limit is about 15 ticks, so at tick 1000 only ticks 985 to 1015 pass. NaN and infinite
        /// ticks are rejected.
        /// </summary>
        internal bool ValidHandInputTick(double tick)
        {
            double serverTick = ServerInputTick(tick); float limit = maximumRewindSeconds / Mathf.Max(0.0001f, networkManager?.tickModule?.tickDelta ?? 0.0333f);
            return System.Double.IsFinite(serverTick) && serverTick >= CurrentInputTick - limit && serverTick <= CurrentInputTick + limit;
        }

        /// <summary>
        /// Converts the tick difference to seconds. At now 1000, tick 997 and delta 0.0333,
        /// secondsAgo is about 0.1, which passes when maximumAge is at least 0.1. Up to one tick in
        /// the future is tolerated and then clamped to zero. A negative maximumAge counts as zero.
        /// On failure, aim stays default and viewTick stays -1.
        /// </summary>
        internal bool TryValidateTimedAction(Ray requested, double inputTick, float maximumAge, out Ray aim, out double secondsAgo, out double viewTick)
        {
            aim = default; secondsAgo = 0; viewTick = -1;
            if (!isServer || !CanStartInteraction || !System.Double.IsFinite(inputTick)) return false;
            double tick = ServerInputTick(inputTick), now = CurrentInputTick, delta = networkManager?.tickModule?.tickDeltaDouble ?? 0.0333;
            secondsAgo = (now - tick) * delta;
            if (secondsAgo < -delta || secondsAgo > Mathf.Max(0f, maximumAge) || !TryValidateActionAim(requested.origin, requested.direction, out Vector3 origin, out Vector3 direction, tick)) return false;
            secondsAgo = System.Math.Max(0, secondsAgo);
            // The view tick here is clamped to maximumAge rather than to the general rewind
            // allowance.
            viewTick = ClampViewTick(tick - (isOwner ? 0f : viewInterpolationTicks), now - maximumAge / delta, now);
            aim = new Ray(origin, direction);
            return true;
        }

        /// <summary>
        /// Uses the same save-and-restore pattern as ServerBeginHandAction, but installs the ray as
        /// given without validating it. Time.deltaTime is passed as the step, and the reported
        /// duration is not used.
        /// </summary>
        internal bool ServerTickHandAction(NetworkInteraction target, Ray ray, out bool completed)
        {
            bool oldValid = serverActionAimValid; Vector3 oldOrigin = serverActionOrigin, oldDirection = serverActionDirection;
            serverActionAimValid = true; serverActionOrigin = ray.origin; serverActionDirection = ray.direction;
            try { return target.ServerTick(this, Time.deltaTime, out float duration, out completed); }
            finally { serverActionAimValid = oldValid; serverActionOrigin = oldOrigin; serverActionDirection = oldDirection; }
        }

        /// <summary>
        /// Moves an item from the hands into an empty slot. It fails if the item is not in the
        /// hands, the slot is out of range or occupied, or a stow policy refuses the item.
        /// </summary>
        internal bool ServerStoreHandItem(PhysicalItem item, int slot)
        {
            if (!isServer || IndependentHands == null || !IndependentHands.Contains(item) || slot < 0 || slot >= slots.Length || slots[slot] || !CanStowItem(item)) return false;
            IndependentHands.ServerClear(item); slots[slot] = item; NotifyHandsChanged(); return true;
        }

        /// <summary>
        /// SlotItem returns null for an out-of-range index, so a bad slot is rejected by the item
        /// check.
        /// </summary>
        internal bool ServerDrawHandItem(int slot)
        {
            PhysicalItem item = SlotItem(slot);
            if (!isServer || IndependentHands == null || !item || !IndependentHands.CanPickup(item)) return false;
            slots[slot] = null; IndependentHands.ServerAssign(item); NotifyHandsChanged(); return true;
        }
        internal event System.Action<NetworkInteraction,bool> InteractionFinished;
        public event System.Action OptionsChanged, PromptStateChanged, ProgressChanged;
        public IReadOnlyList<InteractionOption> CurrentOptions => options;
        public IReadOnlyList<InteractionOption> MainOptions => mainOptions;
        public IReadOnlyList<InteractionOption> SecondaryOptions => secondaryOptions;
        /// <summary>
        /// Takes the larger of the networked progress and the local estimate, so the owner's bar
        /// advances before the server's value arrives.
        /// </summary>
        public float Progress => Mathf.Max(progress.value, LocalProgress);
        public float ActiveInteractionAge => localTarget ? Mathf.Max(0f, Time.time - localHoldStartedAt) : 0f;
        /// <summary>
        /// Non-zero only for a hold-mode target or a boxing glove, and only when the progress
        /// target is the current local target. For example, 0.5 s into a 2 s EffectiveDuration
        /// gives 0.25.
        /// </summary>
        float LocalProgress => !localTarget || localTarget != localProgressTarget || localTarget.Mode != InteractionMode.Hold && !(localTarget is DwarfInn.BoxingGloveInteraction) ? 0f : Mathf.Clamp01((Time.time - localHoldStartedAt) / localTarget.EffectiveDuration);
        /// <summary>
        /// Priority order: independent hands first, then a live prediction, then the networked
        /// value. A predicted item is used when it is null, still predicting, or already held by
        /// this controller. On clients, a networked item is hidden until it reports being held by
        /// this controller.
        /// </summary>
        public PhysicalItem HeldItem
        {
            get
            {
                if (IndependentHands != null) return IndependentHands.HeldItem;
                if (IsPredictingInventory && (!predictedHeld || predictedHeld.IsPredicting || predictedHeld.IsHeldBy(this))) return predictedHeld;
                PhysicalItem serverHeld = heldItem.value as PhysicalItem;
                return isServer || !serverHeld || serverHeld.IsHeldBy(this) ? serverHeld : null;
            }
        }
        public bool HandsFree => IndependentHands == null ? !HeldItem : !IndependentHands.ItemInHand(0) && !IndependentHands.ItemInHand(1);
        public bool IsReadingNote => IsLocalOwner && HeldItem && HeldItem.GetComponent<Notes.ReadableNote>() && CanStartInteraction && !InputBlocked && !localTarget && !releaseArmed && motor && motor.InputActive && !motor.ExternalInputLocked && Application.isFocused && mainInteract != null && mainInteract.IsPressed() && !TryGetPlacementOption(out _);
        /// <summary>
        /// Reading this property has a side effect: the first read after expiry clears the
        /// prediction and raises both change events.
        /// </summary>
        bool IsPredictingInventory
        {
            get
            {
                if (!predictingInventory) return false;
                if (Time.time < inventoryPredictionExpiresAt) return true;
                ClearInventoryPrediction();
                return false;
            }
        }
        void ClearInventoryPrediction()
        {
            if (!predictingInventory) return;
            predictingInventory = false; predictedHeld = null;
            PromptStateChanged?.Invoke(); InventoryChanged?.Invoke();
        }
        /// <summary>
        /// Only the owning client predicts. It snapshots slot contents through SlotItem, then
        /// applies the clear and fill. With the default cursor of -2, the cursor moves to clearSlot
        /// when one is given and otherwise stays where it is. For example, PredictInventory(item,
        /// clearSlot: 2) empties slot 2, holds item, records origin slot 2 and moves the cursor to
        /// 2.
        /// </summary>
        void PredictInventory(PhysicalItem held, int clearSlot = -1, int fillSlot = -1, PhysicalItem fillWith = null, int cursor = -2)
        {
            if (isServer || !isOwner) return;
            if (predictedSlots == null || predictedSlots.Length != SlotCount) predictedSlots = new PhysicalItem[SlotCount];
            for (int i = 0; i < predictedSlots.Length; i++) predictedSlots[i] = SlotItem(i);
            if (clearSlot >= 0 && clearSlot < predictedSlots.Length) predictedSlots[clearSlot] = null;
            if (fillSlot >= 0 && fillSlot < predictedSlots.Length) predictedSlots[fillSlot] = fillWith;
            predictedHeld = held; predictedHeldOriginSlot = held ? clearSlot : -1;
            predictedInventoryCursor = cursor >= 0 ? cursor : clearSlot >= 0 ? clearSlot : InventoryCursor;
            // The prediction lasts pickupPredictionSeconds. After that, reads fall back to
            // networked state even if the server has not answered.
            predictingInventory = true; inventoryPredictionExpiresAt = Time.time + pickupPredictionSeconds;
            PromptStateChanged?.Invoke(); InventoryChanged?.Invoke();
        }
        public int HeldOriginSlot => IsPredictingInventory ? predictedHeldOriginSlot : heldOriginSlot.value;
        int InventoryCursor => IsPredictingInventory ? predictedInventoryCursor : inventoryCursor.value;
        /// <summary>
        /// Reports at least one slot even when the slot array is empty, while FirstFreeSlot and
        /// HoldsItem iterate slots.Length itself.
        /// </summary>
        public int SlotCount => Mathf.Max(1, slots.Length);
        public event System.Action InventoryChanged;
        /// <summary>
        /// An out-of-range index returns null. A predicted entry is hidden once it is no longer
        /// predicting and not held by this controller. A networked entry on a client is hidden
        /// until this controller holds it.
        /// </summary>
        public PhysicalItem SlotItem(int index)
        {
            if (IsPredictingInventory && predictedSlots != null && index >= 0 && index < predictedSlots.Length)
            { PhysicalItem predicted = predictedSlots[index]; return predicted && !predicted.IsPredicting && !predicted.IsHeldBy(this) ? null : predicted; }
            PhysicalItem serverItem = index >= 0 && index < slots.Length ? slots[index] as PhysicalItem : null;
            return isServer || !serverItem || serverItem.IsHeldBy(this) ? serverItem : null;
        }
        public bool IsActiveSlotItem(PhysicalItem item) => item && (IndependentHands == null ? HeldItem == item : IndependentHands.Contains(item));
        public bool HoldsItem(PhysicalItem item)
        {
            if (!item) return false;
            for (int i = 0; i < slots.Length; i++) if (SlotItem(i) == item) return true;
            return false;
        }
        public bool HasFreeSlot => FirstFreeSlot() >= 0;
        /// <summary>
        /// Ragdoll handles and drag-only items count as drag targets.
        /// </summary>
        static bool IsDragTarget(NetworkInteraction target)
        {
            return target is RagdollHandle || (target is PhysicalItem item && item.Definition && item.Definition.CarryMode == CarryMode.DragOnly);
        }

        /// <summary>
        /// Throttled on unscaled time to one send every 1/30 s. It sends while the local target is
        /// a drag target or while an item is being dragged.
        /// </summary>
        void SendDragAnchor()
        {
            if ((!localTarget || !IsDragTarget(localTarget)) && !DraggedItem) return;
            if (Time.unscaledTime < nextDragAnchorSend) return;
            nextDragAnchorSend = Time.unscaledTime + 1f / 30f;
            RequestDragAnchorServerRpc(pendingActionId, transform.position, transform.eulerAngles.y, PlanarVelocity, YawDegreesPerSecond);
        }

        [ServerRpc]
        private void RequestDragAnchorServerRpc(uint actionId, Vector3 position, float yaw, Vector3 velocity, float yawRate,
            RPCInfo info = default(RPCInfo))
        {
            // Accepts only the owner's sends, for the current action, while the active target is a
            // drag target. All values must be finite and the position within 1.5 units of where
            // the server places this player.
            if (info.sender != owner || actionId != serverActiveActionId || !activeTarget || !IsDragTarget(activeTarget) || !IsFinite(position) || !IsFinite(velocity) || !float.IsFinite(yaw) || !float.IsFinite(yawRate) || (position - transform.position).sqrMagnitude > 1.5f * 1.5f) return;
            remoteDragPosition = position;
            remoteDragYaw = yaw;
            remoteDragVelocity = Vector3.ClampMagnitude(velocity, 10f);
            remoteDragYawRate = Mathf.Clamp(yawRate, -720f, 720f);
            remoteDragReceivedAt = Time.unscaledTime;
        }

        /// <summary>
        /// The owner, clients, and data older than 0.2 s all use this transform. Otherwise the
        /// anchor is extrapolated for at most 0.12 s. For example, velocity (2,0,0) at age 0.05
        /// adds 0.1 on x, and a 90 degrees-per-second yaw rate adds 4.5 degrees. Only yaw is
        /// applied to the local anchor.
        /// </summary>
        public Vector3 DragAnchorWorld(Vector3 localAnchor)
        {
            if (!isServer || isOwner || Time.unscaledTime - remoteDragReceivedAt > 0.2f) return transform.TransformPoint(localAnchor);
            float age = Mathf.Clamp(Time.unscaledTime - remoteDragReceivedAt, 0f, 0.12f);
            Vector3 predictedPosition = remoteDragPosition + remoteDragVelocity * age;
            float predictedYaw = remoteDragYaw + remoteDragYawRate * age;
            return predictedPosition + Quaternion.Euler(0f, predictedYaw, 0f) * localAnchor;
        }

        /// <summary>
        /// Uses the same 0.2 s freshness rule as DragAnchorWorld, so position and velocity come
        /// from the same source.
        /// </summary>
        public Vector3 DragAnchorVelocity(Vector3 offset)
        {
            Vector3 planar = isServer && !isOwner && Time.unscaledTime - remoteDragReceivedAt <= .2f ? remoteDragVelocity : PlanarVelocity;
            float yaw = isServer && !isOwner && Time.unscaledTime - remoteDragReceivedAt <= .2f ? remoteDragYawRate : YawDegreesPerSecond;
            return RagdollHandle.AnchorVelocity(planar, yaw, offset);
        }

        /// <summary>
        /// Returns -1 when every slot is occupied.
        /// </summary>
        public int FirstFreeSlot()
        {
            for (int i = 0; i < slots.Length; i++) if (!SlotItem(i)) return i;
            return -1;
        }
        public bool CarriesItem(PhysicalItem item) => item && (IsActiveSlotItem(item) || HoldsItem(item));
        public PhysicalItem DraggedItem => draggedItem.value as PhysicalItem;
        public uint ActiveServerActionId => serverActiveActionId;
        public bool IsLocalOwner => isOwner;
        public OccupiedStation CurrentStation => workstation.value as OccupiedStation;
        public Gameplay.Workstation CurrentWorkstation => workstation.value as Gameplay.Workstation;
        public PlayerID? OwnerId => owner;
        /// <summary>
        /// Interaction is blocked by death or life lock, by a networked control lock, by an
        /// occupied station, or by a policy component that forbids it. A missing policy allows
        /// interaction.
        /// </summary>
        public bool CanStartInteraction => !lifeLocked && !controlLocked.value && CurrentStation == null && GetComponent<IPlayerInteractionPolicy>()?.AllowsInteraction != false;
        public bool IsLocallyControlled => isOwner;
        public int AvailableHands => dismemberment ? dismemberment.AvailableHands : 2;
        public Vector3 InteractionOrigin => aim ? aim.position : transform.position + Vector3.up * 1.6f;
        public Vector3 LookDirection => networkPlayer ? networkPlayer.LookDirection : transform.forward;
        /// <summary>
        /// On the server, for a remote player with an active target and a stored aim, that stored
        /// aim is used. Otherwise the ray comes from the crosshair, with the camera supplied only
        /// for the owner.
        /// </summary>
        public Ray AimRay => isServer && !isOwner && activeTarget && serverActiveAimValid ? new Ray(serverActiveAimOrigin,serverActiveAimDirection) : CrosshairRay(isOwner?NetworkPlayer.LocalViewCamera:null,InteractionOrigin,LookDirection);
        /// <summary>
        /// Points from the camera position through the viewport centre. Without a camera, the
        /// fallback direction is normalized, or replaced by world forward when it is near zero.
        /// </summary>
        public static Ray CrosshairRay(Camera view, Vector3 fallbackOrigin, Vector3 fallbackDirection)
        {
            if (view)
            {
                Ray viewport=view.ViewportPointToRay(new Vector3(.5f,.5f,0f));
                return new Ray(view.transform.position,viewport.direction);
            }
            return new Ray(fallbackOrigin,fallbackDirection.sqrMagnitude>.0001f?fallbackDirection.normalized:Vector3.forward);
        }
        public Vector3 PlanarVelocity => networkPlayer ? networkPlayer.AuthoritativePlanarVelocity : (motor ? motor.PlanarVelocity : Vector3.zero);
        public float YawDegreesPerSecond => networkPlayer ? networkPlayer.AuthoritativeYawDegreesPerSecond : (motor ? motor.YawDegreesPerSecond : 0f);
        public Transform CarryAnchor => carryAnchor ? carryAnchor : transform;
        public Quaternion CarryRotation { get { Vector3 look=LookDirection; return Quaternion.LookRotation(look.sqrMagnitude>.0001f?look:transform.forward,Vector3.up)*ViewMotionRotation; } }
        /// <summary>
        /// Falls back to the anchor's own position when aim or carryAnchor is missing. Otherwise it
        /// takes the anchor's offset in aim space and re-expresses it along the look direction with
        /// view motion applied.
        /// </summary>
        public Vector3 CarryPosition => !aim || !carryAnchor ? CarryAnchor.position : ResolveCarryPosition(InteractionOrigin,LookDirection,aim.InverseTransformPoint(carryAnchor.position),ViewMotionOffset,ViewMotionRotation);
        public Vector3 HandHoldInView => handHold;
        public HeldItemStyle ItemStyle { get => heldItemStyle; set => heldItemStyle=value; }
        public bool HoldsInHand => heldItemStyle==HeldItemStyle.InHand && presentation && presentation.IsRigDriven;
        public Vector3 HandHoldPosition => ResolveCarryPosition(InteractionOrigin,LookDirection,handHold,ViewMotionOffset,ViewMotionRotation);
        public bool IsInsideSightConcealment => Perception.SightConcealmentVolume.ContainsAny(transform.position);

        public Vector3 EnclosedHoldPosition => ResolveCarryPosition(InteractionOrigin,LookDirection,enclosedHold,ViewMotionOffset,ViewMotionRotation);
        Vector3 ViewMotionOffset => presentation ? presentation.ViewMotionOffset : Vector3.zero;
        Quaternion ViewMotionRotation => presentation ? presentation.ViewMotionRotation : Quaternion.identity;
        public Vector3 ActionOrigin => serverActionAimValid ? serverActionOrigin : AimRay.origin;

        /// <summary>
        /// The stored view tick is valid for one second after it was last set, and -1 afterwards.
        /// </summary>
        public double ServerActionViewTick => Time.time - serverActionViewAt < 1f ? serverActionViewTick : -1;

        [ServerRpc]
        private void RequestActionViewServerRpc(double viewTick, RPCInfo info = default(RPCInfo))
        {
            // Requests from other senders are ignored, as are calls made when no tick module
            // exists. The claimed tick is clamped to the rewind window ending at the present tick.
            if (info.sender != owner || networkManager == null || networkManager.tickModule == null) return;
            double now=networkManager.tickModule.syncedPreciseTick, deepest=now-maximumRewindSeconds/Mathf.Max(.0001f,networkManager.tickModule.tickDelta);
            serverActionViewTick = ClampViewTick(viewTick, deepest, now);
            serverActionViewAt = Time.time;
        }

        /// <summary>
        /// For example, with deepest 985 and now 1000, a claim of 1010 becomes 1000 and a claim of
        /// 970 becomes 985. A NaN claim fails both comparisons and is returned unchanged.
        /// </summary>
        public static double ClampViewTick(double claimed, double deepest, double now)
        {
            return claimed < deepest ? deepest : (claimed > now ? now : claimed);
        }
        public Vector3 ActionDirection => serverActionAimValid ? serverActionDirection : AimRay.direction;
        public static Vector3 ResolveCarryPosition(Vector3 origin,Vector3 lookDirection,Vector3 localOffset)
        {
            Vector3 look=lookDirection.sqrMagnitude>.0001f?lookDirection:Vector3.forward;
            return origin+Quaternion.LookRotation(look,Vector3.up)*localOffset;
        }
        /// <summary>
        /// The view rotation turns the offset first, the view offset is added, and the sum is
        /// rotated into the look frame. A near-zero look direction uses world forward.
        /// </summary>
        public static Vector3 ResolveCarryPosition(Vector3 origin,Vector3 lookDirection,Vector3 localOffset,Vector3 viewOffset,Quaternion viewRotation)
        {
            Vector3 look=lookDirection.sqrMagnitude>.0001f?lookDirection:Vector3.forward;
            return origin+Quaternion.LookRotation(look,Vector3.up)*(viewOffset+viewRotation*localOffset);
        }
        public bool IsHoldingInteraction => localTarget;
        public NetworkInteraction ActiveInteraction => localTarget;
        /// <summary>
        /// The owner derives this from local input and the held cleaning tool. Other peers read the
        /// networked cleaningPresentation value.
        /// </summary>
        public bool IsCleaning => isOwner ? !InputBlocked && motor && !motor.ExternalInputLocked && localTarget is DwarfInn.CleaningToolInteraction && HeldItem && localTarget.GetComponent<PhysicalItem>() == HeldItem : cleaningPresentation.value;
        public bool HasAuthoritativeInteraction => activeTarget;
        /// <summary>
        /// Non-null only while the held item's firearm component reports that it is reloading.
        /// </summary>
        public FirearmInteraction ReloadingFirearm => HeldItem && HeldItem.GetComponent<FirearmInteraction>() is FirearmInteraction f && f && f.IsReloading ? f : null;
        public bool IsReloading => ReloadingFirearm;
        /// <summary>
        /// Charging starts only 0.2 s after the carry release was armed, which matches the offset
        /// in PlayerThrowCharge.
        /// </summary>
        public bool IsChargingPlayerThrow => carryReleaseArmed && CanStartInteraction && localTarget is RagdollHandle handle && handle.IsPlayerCarry && Time.unscaledTime - carryReleaseAt > 0.2f;
        /// <summary>
        /// The charge is zero for the first 0.2 s and full after 1.2 s. For example, holding for
        /// 0.7 s gives 0.5.
        /// </summary>
        public static float PlayerThrowCharge(float heldSeconds)
        {
            return Mathf.Clamp01((heldSeconds - 0.2f) / 1f);
        }
        const float ScrollDeadzone = .01f;
        PhysicalItem primaryInputItem;
        bool primaryUseNeedsRelease, carryReleaseArmed;
        float carryReleaseAt, nextMeleeAimAcceptAt, nextContinuousAimSend, nextContinuousAimAcceptAt;
        RagdollHandle serverCarriedRelease;
        float serverCarriedReleaseAt;
        InteractionOption blockedKillingOption;
    }
}
