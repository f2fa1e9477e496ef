/*
 * Runs the owner's interaction input and the server side of every request it sends. Each frame the
 * owning client reads its input actions, predicts a local action and sends a server RPC with its
 * aim, input tick and an action id. The server checks the sender, its own state, the aim and the
 * hit again, and runs at most one active interaction. It answers through target RPCs that the
 * client matches against its pending action id. The server writes the held item, slots, origin
 * slot, cursor, progress and station into sync vars. It also records its own view origin once per
 * frame in a ring buffer, so a claimed aim can be checked against where the player was at that
 * input tick.
 */
using System.Collections.Generic;
using Physical;
using Player;
using PurrNet;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Interaction
{
    public sealed partial class InteractionController
    {
        /// <summary>
        /// The server writes these sync vars in the methods below, and clients react to several of
        /// them through the onChanged handlers hooked in OnSpawned.
        /// </summary>
        public SyncVar<NetworkIdentity> heldItem = new();
        /// <summary>
        /// A null entry is an empty slot; slotActions is sized from this length, so the actions
        /// Slot1 to Slot4 are looked up.
        /// </summary>
        public SyncArray<NetworkIdentity> slots = new(4);
        /// <summary>
        /// -1 means the held item was not drawn from a slot, for example because it was picked up
        /// straight into the hand.
        /// </summary>
        public SyncVar<sbyte> heldOriginSlot = new(-1);
        /// <summary>
        /// -1 means no slot is selected, which is the holstered position when scrolling.
        /// </summary>
        public SyncVar<int> inventoryCursor = new(-1);
        public SyncVar<NetworkIdentity> draggedItem = new();
        public SyncVar<NetworkIdentity> workstation = new();
        public SyncVar<float> progress = new();
        public SyncVar<bool> controlLocked = new();
        public SyncVar<bool> cleaningPresentation = new();
        [SerializeField, Min(0)] float reach = 2.6f;
        [SerializeField, Min(0)] float sphereRadius = .12f;
        /// <summary>
        /// ~0 sets every bit, so the occlusion raycast tests all layers by default.
        /// </summary>
        [SerializeField] int interactionMask = ~0;
        [Tooltip("How far back in time a client's input may be checked against.")]
        [SerializeField, Min(0)] float maximumRewindSeconds = .25f;
        [SerializeField, Min(0)] float viewInterpolationTicks = 2f;
        [SerializeField, Min(0)] float pickupPredictionSeconds = .75f;
        [SerializeField] Vector3 handHold = new Vector3(.28f, -.22f, .55f);
        [SerializeField] Vector3 enclosedHold = new Vector3(0f, -.12f, .42f);
        [SerializeField] HeldItemStyle heldItemStyle;
        readonly List<InteractionOption> options = new(), mainOptions = new(), secondaryOptions = new();
        readonly HashSet<NetworkInteraction> directlyAimed = new();
        readonly Dictionary<NetworkInteraction, RaycastHit> directInteractionHits = new(), pickupAimHits = new();
        /// <summary>
        /// Preallocated buffers for the non-allocating raycasts; any hits beyond 32 are not
        /// reported.
        /// </summary>
        readonly RaycastHit[] directAimHits = new RaycastHit[32], pickupAimRayHits = new RaycastHit[32], targetHits = new RaycastHit[32];
        readonly List<NetworkInteraction> hitInteractions = new();
        readonly float[] nextHandMeleeAimAcceptAt = new float[2];
        /// <summary>
        /// Ring buffer, written once per server frame, that pairs each input tick with the
        /// interaction origin at that tick; OriginAt searches it to check claimed aim origins.
        /// </summary>
        readonly double[] actionHistoryTicks = new double[64];
        readonly Vector3[] actionHistoryOrigins = new Vector3[64];
        int predictedHeldOriginSlot = -1, predictedInventoryCursor = -1;
        double serverActionViewTick;
        float serverActionViewAt = -1000f, remoteDragReceivedAt = -1000f;
        readonly HeldInputRepeater emptyHandInput = new();
        public string BlockedReason { get; private set; } = string.Empty;
        public string KillingBlockReason { get; private set; } = string.Empty;
        /// <summary>How fast the carrier may move with what it holds and drags; the motor scales by it.</summary>
        public float MovementMultiplier { get; private set; } = 1f;
        /// <summary>
        /// PunchInterval spaces out repeated empty-hand punches while Main is held;
        /// SwingBufferSeconds is how long a press made during melee recovery is kept for
        /// ReplayBufferedSwing.
        /// </summary>
        const float PunchInterval = .45f, SwingBufferSeconds = .3f;

        /// <summary>
        /// The release key was held longer than the item's tap time, so letting go throws it.
        /// </summary>
        public bool IsChargingThrow => releaseArmed && chargeItem && chargeItem == HeldItem && chargeItem.Definition &&
            chargeItem.Definition.CanThrow && Time.unscaledTime - releasePressedAt > chargeItem.Definition.DropTapDuration;
        /// <summary>
        /// Stays zero until the hold passes the item's tap duration, so a short tap never reports
        /// any charge.
        /// </summary>
        public float ThrowCharge => IsChargingThrow ? chargeItem.Definition.GetThrowCharge(Time.unscaledTime - releasePressedAt) : 0f;

        /// <summary>Steps a cursor through count positions, wrapping at both ends.</summary>
        public static int NextSlot(int cursor, int direction, int count)
        {
            // A count below 1 is raised to 1, so the modulo never divides by zero.
            count = Mathf.Max(1, count);
            // Adding count before the second modulo corrects C#'s negative remainder: cursor 0,
            // direction -1, count 5 gives ((-1 % 5) + 5) % 5 = 4.
            return ((cursor + direction) % count + count) % count;
        }

        static bool IsFinite(Vector3 value) => float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);

        void Awake()
        {
            // When present, this component takes over hand input, pickup and the movement
            // multiplier, and slot requests are refused.
            IndependentHands = GetComponent<IIndependentHands>();
            stowPolicies = GetComponents<IInventoryStowPolicy>();
        }

        protected override void OnSpawned()
        {
            // Each subscription here is removed in OnDespawned, so handlers never outlive the
            // spawn.
            heldItem.onChanged += OnHeldItemChanged;
            heldOriginSlot.onChanged += OnHeldOriginChanged;
            slots.onChanged += OnSlotsChanged;
            progress.onChanged += OnPromptValueChanged;
            workstation.onChanged += OnWorkstationChanged;
            draggedItem.onChanged += OnDraggedItemChanged;
            // Without a motor, no input actions are fetched; every handler checks its action for
            // null.
            if (!motor) return;
            mainInteract = motor.GetAction("MainInteract");
            secondaryInteract = motor.GetAction("SecondaryInteract");
            releaseItemAction = motor.GetAction("ReleaseItem");
            dropItemAction = motor.GetAction("DropItem");
            slotScrollAction = motor.GetAction("SlotScroll");
            reloadAction = motor.GetAction("Reload");
            holsterAction = motor.GetAction("Holster");
            // One action per slot, named Slot1 upward, so the action map must hold one for each
            // slot index.
            slotActions = new InputAction[slots.Length];
            for (int i = 0; i < slotActions.Length; i++) slotActions[i] = motor.GetAction($"Slot{i + 1}");
        }

        protected override void OnDespawned()
        {
            heldItem.onChanged -= OnHeldItemChanged;
            heldOriginSlot.onChanged -= OnHeldOriginChanged;
            slots.onChanged -= OnSlotsChanged;
            progress.onChanged -= OnPromptValueChanged;
            workstation.onChanged -= OnWorkstationChanged;
            draggedItem.onChanged -= OnDraggedItemChanged;
            // The server drops everything this player holds, drags or stows, and ends its action
            // and station, so nothing stays attached to a despawned player.
            if (isServer)
            {
                ServerCancelActiveInteraction();
                CurrentStation?.ServerExit(this);
                DraggedItem?.ServerDrop(this);
                ServerDropHeldItems();
                ServerDropAllSlots();
            }
            base.OnDespawned();
        }

        void Update()
        {
            if (!isSpawned) return;
            // Both locks are refreshed on every peer before the server tick and the owner's input
            // handling read them.
            lifeLocked = networkPlayer && networkPlayer.IsDead;
            ragdollLocked = GetComponent<NetworkRagdoll>() is NetworkRagdoll ragdoll && ragdoll.IsRagdolled;
            // ServerUpdate runs before the owner's input, so on a host the server's history and
            // active action are already current when input is read.
            if (isServer) ServerUpdate();
            if (!isOwner) return;
            // Any loss of input, such as an unfocused window or a locked motor, cancels the
            // pending local action and clears the options, so nothing stays half-started.
            if (!motor || !motor.InputActive || motor.ExternalInputLocked || InputBlocked || !Application.isFocused)
            {
                CancelLocal();
                ClearOptions();
                return;
            }
            // At a station, only the exit press is read; Secondary exits unless the station
            // reserves that button for its own controls.
            if (CurrentStation)
            {
                ClearOptions();
                if (IndependentHands == null && secondaryInteract != null && secondaryInteract.WasPressedThisFrame() &&
                    !(CurrentStation is IStationControlInput control && control.ReservesSecondary))
                    RequestExitStationServerRpc();
                return;
            }
            if (!CanStartInteraction) { CancelLocal(); ClearOptions(); return; }
            // Options are refreshed before any input handler runs, so presses choose from this
            // frame's aim.
            RefreshOptions();
            if (IndependentHands != null) IndependentHands.HandleInput();
            else
            {
                HandleInventoryInput();
                HandleReleaseInput();
                HandleInteractInput(InteractionChannel.Main, mainInteract);
                HandleInteractInput(InteractionChannel.Secondary, secondaryInteract);
                // Starts a swing that was pressed while the melee was still recovering, once the
                // recovery ends.
                ReplayBufferedSwing(InteractionChannel.Main);
            }
            // The drag anchor and the continuous aim are sent every frame while interacting is
            // allowed, even when no button was pressed.
            SendDragAnchor();
            SendContinuousAim();
        }

        void HandleInteractInput(InteractionChannel channel, InputAction action)
        {
            if (action == null) return;
            // Letting go of the button cancels a target that cancels on release; the pending
            // action id tells the server which action to end.
            if (localTarget && localChannel == channel && action.WasReleasedThisFrame() && localTarget.CancelsOnRelease)
            {
                RequestCancelServerRpc(pendingActionId);
                ClearLocal();
            }
            bool pressed = action.WasPressedThisFrame();
            if (!pressed)
            {
                // Holding Main with an empty hand punches again once every PunchInterval through
                // the repeater, without a new press.
                if (channel == InteractionChannel.Main && !HeldItem && emptyHandInput.Tick(false, action.IsPressed(), PunchInterval))
                    GetComponent<DwarfInn.InnUnarmedCombat>()?.PlayLocal(PlayerVisualAction.PunchLeft);
                return;
            }
            // Only one local action runs at a time, and a charging release blocks new actions.
            if (localTarget || releaseArmed) return;
            NetworkInteraction focus = null;
            InteractionOption option;
            // Presses resolve in a fixed order: placement, killing (only when no block reason is
            // set), the held item's use, the best world option allowed with the held item, and
            // finally an empty-hand punch.
            if (channel == InteractionChannel.Main && TryGetPlacementOption(out option)) BeginLocal(option);
            else if (channel == InteractionChannel.Main && TryGetKillingOption(out option))
            {
                if (KillingBlockReason.Length == 0) BeginLocal(option);
            }
            else if (TryGetHeldUseOption(channel, out option, out focus))
            {
                // A swing pressed during recovery is buffered for SwingBufferSeconds instead of
                // starting now.
                if (option.Target is MeleeInteraction swing && swing.IsLocallyRecovering) swingBufferedUntil = Time.time + SwingBufferSeconds;
                else BeginLocal(option, focus);
            }
            else if (GetBestOptionData(channel) is InteractionOption best && best.Target && AllowsWithHeldItem(best.Target)) BeginLocal(best);
            else if (channel == InteractionChannel.Main && !HeldItem && emptyHandInput.Tick(true, true, PunchInterval))
                GetComponent<DwarfInn.InnUnarmedCombat>()?.PlayLocal(PlayerVisualAction.PunchLeft);
        }

        void HandleReleaseInput()
        {
            PhysicalItem held = HeldItem;
            // The drop key lets go at once, without any charge, and disarms a release that is in
            // progress.
            if (dropItemAction != null && dropItemAction.WasPressedThisFrame() && held)
            {
                releaseArmed = false;
                RequestDropServerRpc(held);
                return;
            }
            if (releaseItemAction == null) return;
            // If the held item changed since the press, the charge belonged to the old item and is
            // dropped.
            if (releaseArmed && chargeItem != held) releaseArmed = false;
            // The press records the unscaled time for the local charge display and asks the server
            // to start its own timer, which it uses to clamp the claimed duration.
            if (releaseItemAction.WasPressedThisFrame() && held && !localTarget)
            {
                releaseArmed = true;
                chargeItem = held;
                releasePressedAt = Time.unscaledTime;
                RequestReleaseBeginServerRpc(held);
            }
            // On release, the claimed hold time, aim, input tick and a new action id go to the
            // server, which decides between a drop and a throw.
            if (!releaseArmed || !releaseItemAction.WasReleasedThisFrame()) return;
            releaseArmed = false;
            Ray ray = AimRay;
            RequestReleaseServerRpc(chargeItem, Time.unscaledTime - releasePressedAt, ray.origin, ray.direction, CurrentInputTick, ++nextActionId);
        }

        void HandleInventoryInput()
        {
            if (localTarget || releaseArmed) return;
            // The first slot key pressed this frame wins; the holster key sends -1.
            for (int i = 0; slotActions != null && i < slotActions.Length; i++)
                if (slotActions[i] != null && slotActions[i].WasPressedThisFrame()) { RequestSlotServerRpc(i); return; }
            if (holsterAction != null && holsterAction.WasPressedThisFrame()) { RequestSlotServerRpc(-1); return; }
            if (reloadAction != null && reloadAction.WasPressedThisFrame() && HeldItem && HeldItem.GetComponent<FirearmInteraction>()) RequestReloadServerRpc();
            float scroll = slotScrollAction != null ? slotScrollAction.ReadValue<float>() : 0f;
            // Small scroll values inside the deadzone are ignored.
            if (Mathf.Abs(scroll) <= ScrollDeadzone) return;
            // The extra position past the last slot stands for holstering.
            int next = NextSlot(InventoryCursor < 0 ? SlotCount : InventoryCursor, scroll > 0f ? -1 : 1, SlotCount + 1);
            RequestSlotServerRpc(next == SlotCount ? -1 : next);
        }

        /// <summary>
        /// With an item in hand, the player acts on the item's own use, a socket that takes it, or a
        /// world target that the world-tool policy lets that item work.
        /// </summary>
        bool AllowsWithHeldItem(NetworkInteraction target)
        {
            PhysicalItem held = HeldItem;
            // A held-item interaction counts only if it sits under the held item's transform.
            return !held || target is HeldItemInteraction && target.transform.IsChildOf(held.transform) || target is ItemSocket socket && socket.Accepts(held)
                || GetComponent<IPlayerWorldToolPolicy>()?.AllowsWorldTool(held, target) == true;
        }

        /// <summary>
        /// Drops the local prediction and tells the prompt UI to redraw.
        /// </summary>
        void ClearLocal()
        {
            localTarget = null;
            localProgressTarget = null;
            PromptStateChanged?.Invoke();
        }

        /// <summary>
        /// Also stops the punch repeat and any charge; the server is told only when a local action
        /// is pending.
        /// </summary>
        void CancelLocal()
        {
            emptyHandInput.StopRepeating();
            releaseArmed = false;
            if (!localTarget) return;
            RequestCancelServerRpc(pendingActionId);
            ClearLocal();
        }

        void ServerUpdate()
        {
            // Stores this frame's tick and origin at the write index; the count saturates at 64.
            // After 70 frames the index is 6 and the count is 64.
            actionHistoryTicks[actionHistoryNext] = CurrentInputTick;
            actionHistoryOrigins[actionHistoryNext] = InteractionOrigin;
            actionHistoryNext = (actionHistoryNext + 1) % actionHistoryTicks.Length;
            actionHistoryCount = Mathf.Min(actionHistoryCount + 1, actionHistoryTicks.Length);
            PhysicalItem held = HeldItem;
            // An item that needs more hands than are now available is dropped; the flag is raised
            // only for the length of that forced drop.
            if (held && !droppingUnholdable && held.RequiredHands > AvailableHands)
            {
                droppingUnholdable = true;
                held.ServerDrop(this);
                droppingUnholdable = false;
            }
            cleaningPresentation.value = activeTarget is DwarfInn.CleaningToolInteraction;
            if (!activeTarget) return;
            float elapsed = 0f;
            bool completed = false;
            // The action ends when it can no longer start or when ServerTick returns false. In the
            // first case completed stays false, so the target is cancelled.
            bool keep = CanStartInteraction && activeTarget.ServerTick(this, Time.deltaTime, out elapsed, out completed);
            if (keep)
            {
                // Hold actions report elapsed over the effective duration: 1.5 s of 3 s gives 0.5.
                // Other modes show 0.
                progress.value = activeTarget.Mode == InteractionMode.Hold ? Mathf.Clamp01(elapsed / activeTarget.EffectiveDuration) : 0f;
                return;
            }
            ServerEndActive(completed);
        }

        /// <summary>
        /// State is cleared before the target and listeners are called, so they already see no
        /// active action. The target is cancelled only if it did not complete, and the owner is
        /// told using the action id.
        /// </summary>
        void ServerEndActive(bool completed)
        {
            NetworkInteraction target = activeTarget;
            activeTarget = null;
            serverActiveAimValid = false;
            progress.value = 0f;
            if (!target) return;
            if (!completed) target.ServerCancel(this);
            InteractionFinished?.Invoke(target, completed);
            if (owner.HasValue) EndTargetRpc(owner.Value, serverActiveActionId);
        }

        [ServerRpc(requireOwnership: false)]
        void RequestBeginServerRpc(NetworkInteraction target, InteractionChannel channel, Vector3 hitPoint, ushort subTargetId, Vector3 localHitPoint,
            NetworkInteraction focus, Vector3 aimOrigin, Vector3 aimDirection, uint actionId, double inputTick, RPCInfo info = default)
        {
            // Ownership is not enforced by the RPC attribute, so every request checks the sender
            // against the owner here.
            if (info.sender != owner) return;
            bool running = false;
            // One action at a time; the begin runs every check again on the server.
            bool accepted = !activeTarget && target && AllowsWithHeldItem(target) && ServerBeginHandAction(target, hitPoint, subTargetId, localHitPoint, focus,
                new Ray(aimOrigin, aimDirection), inputTick, actionId, out running);
            InteractionLatencyTelemetry.Record(actionId, accepted ? "begin.server" : "begin.refused", target);
            // An accepted instant action does not become active; only running actions hold the
            // slot.
            if (accepted && running)
            {
                activeTarget = target;
                serverActiveActionId = actionId;
                // The aim is checked against the server's view at the input tick and kept for the
                // running action to use.
                serverActiveAimValid = TryValidateActionAim(aimOrigin, aimDirection, out serverActiveAimOrigin, out serverActiveAimDirection, ServerInputTick(inputTick));
                progress.value = 0f;
            }
            // The server always answers, so the client can clear or undo its prediction.
            BeginResultTargetRpc(owner.Value, actionId, accepted, running);
        }

        [TargetRpc]
        void BeginResultTargetRpc(PlayerID player, uint actionId, bool accepted, bool running)
        {
            // Answers for an earlier action are ignored.
            if (actionId != pendingActionId) return;
            // A refused pickup undoes the carry the client had predicted.
            if (!accepted && localTarget is PhysicalItem item) item.CancelPredictedCarry();
            if (!running) ClearLocal();
        }

        [TargetRpc]
        void EndTargetRpc(PlayerID player, uint actionId)
        {
            // Only the action still pending locally is cleared.
            if (actionId == pendingActionId && localTarget) ClearLocal();
        }

        [ServerRpc(requireOwnership: false)]
        void RequestCancelServerRpc(uint actionId, RPCInfo info = default)
        {
            // The cancel must name the active action id, so a late cancel for an older action
            // cannot end a newer one.
            if (info.sender == owner && actionId == serverActiveActionId && activeTarget) ServerEndActive(false);
        }

        [ServerRpc(requireOwnership: false)]
        void RequestExitStationServerRpc(RPCInfo info = default)
        {
            if (info.sender == owner) CurrentStation?.ServerExit(this);
        }

        [ServerRpc(requireOwnership: false)]
        void RequestDropServerRpc(NetworkIdentity item, RPCInfo info = default)
        {
            // A drop is accepted only for the item actually held and only while interacting is
            // allowed.
            if (info.sender == owner && item && item == HeldItem && CanStartInteraction) HeldItem.ServerDrop(this);
        }

        [ServerRpc(requireOwnership: false)]
        void RequestReleaseBeginServerRpc(NetworkIdentity item, RPCInfo info = default)
        {
            // The server starts its own hold timer for the item the client pressed on.
            if (info.sender != owner || !item || item != HeldItem) return;
            serverReleaseItem = item;
            serverReleasePressedAt = Time.time;
        }

        [ServerRpc(requireOwnership: false)]
        void RequestReleaseServerRpc(NetworkIdentity item, float seconds, Vector3 origin, Vector3 direction, double inputTick, uint actionId, RPCInfo info = default)
        {
            PhysicalItem held = HeldItem;
            // A release without a matching begin, or for an item that is no longer held, is
            // ignored.
            if (info.sender != owner || !held || item != held || serverReleaseItem != item || !CanStartInteraction || !float.IsFinite(seconds)) return;
            serverReleaseItem = null;
            // The client's hold time may differ from the server's by at most 0.15 s.
            float measured = Mathf.Max(0f, Time.time - serverReleasePressedAt);
            // With 1.0 s measured, a claim of 2.0 s becomes 1.15 s and a claim of 0.5 s becomes
            // 0.85 s.
            seconds = Mathf.Clamp(seconds, Mathf.Max(0f, measured - .15f), measured + .15f);
            // A tap, or an item that cannot be thrown now, is dropped. A longer hold throws with
            // the charge capped at the full charge duration, but only if the input tick and the
            // aim pass their checks; otherwise the item stays in hand.
            if (!held.CanThrowNow || !held.Definition || seconds <= held.Definition.DropTapDuration) held.ServerDrop(this);
            else if (ValidHandInputTick(inputTick) && TryValidateActionAim(origin, direction, out Vector3 aimOrigin, out Vector3 aimDirection, ServerInputTick(inputTick)))
                held.ServerThrow(this, Mathf.Min(seconds, held.Definition.FullChargeDuration), new Ray(aimOrigin, aimDirection), actionId);
        }

        [ServerRpc(requireOwnership: false)]
        void RequestSlotServerRpc(int slot, RPCInfo info = default)
        {
            // Requests are refused while an action runs, when independent hands manage the items,
            // or when the slot is outside -1 to the last index.
            if (info.sender != owner || !CanStartInteraction || activeTarget || IndependentHands != null || slot < -1 || slot >= slots.Length) return;
            PhysicalItem held = HeldItem;
            // Choosing the slot the held item came from, or holstering, puts it away.
            if (slot == -1 || held && slot == heldOriginSlot.value)
            {
                // The cursor is cleared only if the stow succeeds.
                if (held && ServerStow(held, slot >= 0 ? slot : heldOriginSlot.value)) inventoryCursor.value = -1;
                return;
            }
            PhysicalItem drawn = SlotItem(slot);
            // The held item is stowed first; if it cannot be stowed, the draw is abandoned. An
            // empty chosen slot then only moves the cursor, leaving the hands empty.
            if (held && !ServerStow(held, heldOriginSlot.value)) return;
            if (drawn)
            {
                slots[slot] = null;
                heldItem.value = drawn;
                heldOriginSlot.value = (sbyte)slot;
            }
            inventoryCursor.value = slot;
            RecalculateConstraints();
        }

        bool ServerStow(PhysicalItem item, int preferred)
        {
            // The preferred slot is used if it is in range and empty, otherwise the first free
            // slot, where -1 means none.
            int slot = preferred >= 0 && preferred < slots.Length && !slots[preferred] ? preferred : FirstFreeSlot();
            if (slot < 0 || !CanStowItem(item)) return false;
            heldItem.value = null;
            heldOriginSlot.value = -1;
            slots[slot] = item;
            RecalculateConstraints();
            return true;
        }

        /// <summary>Puts an item picked up on the server in this player's hands; false when they are full.</summary>
        internal bool ServerTakeItem(PhysicalItem item)
        {
            // Items already carried anywhere by this player are refused, so the same item is never
            // taken twice.
            if (!isServer || !item || CarriesItem(item)) return false;
            // Registered and Stored items go straight into a free slot, not the hands.
            if (item.Definition && item.Definition.CarryMode is CarryMode.Registered or CarryMode.Stored)
            {
                int free = FirstFreeSlot();
                if (free < 0) return false;
                slots[free] = item;
            }
            else if (IndependentHands != null)
            {
                if (!IndependentHands.CanPickup(item)) return false;
                IndependentHands.ServerAssign(item);
            }
            else if (heldItem.value) return false;
            else { heldItem.value = item; heldOriginSlot.value = -1; }
            NotifyHandsChanged();
            return true;
        }

        /// <summary>Forgets an item this player let go of, wherever it was held.</summary>
        internal void ServerForgetItem(PhysicalItem item)
        {
            if (!isServer || !item) return;
            // Every place the item could be referenced is cleared, including a pending release, so
            // a later release request for it fails.
            if (heldItem.value == item) { heldItem.value = null; heldOriginSlot.value = -1; }
            if (draggedItem.value == item) draggedItem.value = null;
            for (int i = 0; i < slots.Length; i++) if (slots[i] == item) slots[i] = null;
            if (IndependentHands != null && IndependentHands.Contains(item)) IndependentHands.ServerClear(item);
            if (serverReleaseItem == item) serverReleaseItem = null;
            NotifyHandsChanged();
        }

        /// <summary>The stow policies must all allow it, and only items carried in one hand fit a slot.</summary>
        bool CanStowItem(PhysicalItem item)
        {
            if (!item || !item.Definition || item.Definition.CarryMode is CarryMode.Heavy or CarryMode.TwoPlayer or CarryMode.DragOnly) return false;
            foreach (IInventoryStowPolicy policy in stowPolicies) if (policy != null && !policy.CanStow(item)) return false;
            return true;
        }

        void RecalculateConstraints()
        {
            PhysicalItem held = HeldItem, dragged = DraggedItem;
            // Independent hands give their own multiplier; otherwise the held item's definition
            // does, with 1 when nothing is held. The dragged item can only lower it: held 0.8 and
            // dragged 0.5 give 0.5.
            float multiplier = IndependentHands != null ? IndependentHands.MovementMultiplier : held && held.Definition ? held.Definition.MovementMultiplier : 1f;
            if (dragged && dragged.Definition) multiplier = Mathf.Min(multiplier, dragged.Definition.MovementMultiplier);
            MovementMultiplier = Mathf.Clamp01(multiplier);
        }

        Vector3 OriginAt(double tick)
        {
            // A negative tick or an empty history falls back to the current origin.
            if (tick < 0 || actionHistoryCount == 0) return InteractionOrigin;
            int best = 0;
            // A linear scan of up to 64 entries picks the recorded tick nearest the requested one.
            for (int i = 1; i < actionHistoryCount; i++)
                if (System.Math.Abs(actionHistoryTicks[i] - tick) < System.Math.Abs(actionHistoryTicks[best] - tick)) best = i;
            return actionHistoryOrigins[best];
        }

        /// <summary>
        /// A claimed aim must be finite and start within 1.5 m of where this player's view was at
        /// that tick (or now); its direction is normalised.
        /// </summary>
        public bool TryValidateActionAim(Vector3 requestedOrigin, Vector3 requestedDirection, out Vector3 origin, out Vector3 direction, double inputTick = -1)
        {
            origin = direction = Vector3.zero;
            if (!IsFinite(requestedOrigin) || !IsFinite(requestedDirection) || requestedDirection.sqrMagnitude < 1e-6f) return false;
            float limit = MaximumActionOriginError * MaximumActionOriginError;
            // The origin passes if it is near either the recorded origin for that tick or the
            // current one; both tests compare squared distances.
            if ((requestedOrigin - OriginAt(inputTick)).sqrMagnitude > limit && (requestedOrigin - InteractionOrigin).sqrMagnitude > limit) return false;
            origin = requestedOrigin;
            direction = requestedDirection.normalized;
            return true;
        }

        /// <summary>
        /// The target must resolve the claimed hit, lie within reach of the validated aim, and have
        /// nothing solid between the two but its own parts and what it lets through.
        /// </summary>
        bool TryValidateInteractionHit(NetworkInteraction target, Vector3 hitPoint, ushort subTarget, Vector3 localPoint, out Vector3 validatedPoint, out Rigidbody body)
        {
            validatedPoint = Vector3.zero; body = null;
            if (!target || !IsFinite(hitPoint) || !target.TryResolveInteractionHit(subTarget, localPoint, hitPoint, out validatedPoint, out body)) return false;
            Vector3 origin = ActionOrigin, toPoint = validatedPoint - origin;
            float distance = toPoint.magnitude;
            if (!IsFinite(validatedPoint) || distance > reach + MaximumActionOriginError) return false;
            // Within 5 cm there is nothing to test for occlusion.
            if (distance < .05f) return true;
            // The ray stops 5 cm short of the point, so the target's own surface is not counted as
            // an occluder.
            int count = Physics.RaycastNonAlloc(origin, toPoint / distance, targetHits, distance - .05f, interactionMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Transform hit = targetHits[i].collider ? targetHits[i].collider.transform : null;
                // The player's own colliders, the target's parts and any occluders the target
                // allows are skipped.
                if (!hit || hit.IsChildOf(transform) || hit.IsChildOf(target.transform) || target.IgnoresOccluder(hit)) continue;
                if (HeldItem && hit.IsChildOf(HeldItem.transform)) continue;
                return false;
            }
            return true;
        }

        bool TryCaptureFocusedTarget(HeldItemInteraction held, NetworkInteraction focus, ushort subTarget, Vector3 hitPoint, Vector3 localPoint)
        {
            // The focus must be another target whose claimed hit passes the same reach and
            // occlusion checks as a direct interaction.
            if (!held || !focus || focus == held || !TryValidateInteractionHit(focus, hitPoint, subTarget, localPoint, out Vector3 point, out _)) return false;
            if (!held.IsValidFocusedTarget(this, new InteractionOption(focus, Vector3.Distance(ActionOrigin, point), point, subTarget, localPoint))) return false;
            held.ServerCaptureFocusedTarget(focus, point);
            return true;
        }

        public void ServerSetStation(OccupiedStation station)
        {
            if (!isServer) return;
            // Entering a station cancels the running action; leaving with null does not.
            if (station) ServerCancelActiveInteraction();
            workstation.value = station;
            RecalculateConstraints();
        }

        public void ServerPlaceAt(Transform point, bool keepVelocity) => ServerPlaceAt(point.position, point.rotation, keepVelocity);
        public void ServerPlaceAt(Vector3 position, Quaternion rotation, bool keepVelocity)
        {
            // Non-finite positions are ignored; with a motor the teleport goes through it,
            // otherwise the transform is set directly.
            if (!isServer || !IsFinite(position)) return;
            if (motor) motor.ServerTeleport(position, rotation, keepVelocity);
            else transform.SetPositionAndRotation(position, rotation);
        }

        public void ServerCancelActiveInteraction()
        {
            if (!isServer) return;
            // Independent-hand actions are cancelled as well as the single active target.
            IndependentHands?.ServerCancelActions();
            if (activeTarget) ServerEndActive(false);
        }

        public void ServerDropAllSlots()
        {
            if (!isServer) return;
            // Live items in slots are dropped; other entries are cleared directly.
            for (int i = 0; i < slots.Length; i++)
                if (slots[i] is PhysicalItem item && item) item.ServerDrop(this);
                else slots[i] = null;
            inventoryCursor.value = -1;
        }
    }
}
