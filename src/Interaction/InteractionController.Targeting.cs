/*
 * Builds and ranks what the player can interact with, starts local interactions with prediction,
 * and streams aim and clock data to the server. Each refresh casts a direct ray, a narrow pickup
 * sphere and a wider sphere along the aim ray, then filters, deduplicates, sorts and splits the
 * hits into main and secondary channel lists. Best, placement, killing and held-focus options are
 * all read from that sorted list. Beginning an action predicts the swing, pickup or drag locally
 * and sends a begin request carrying the synced tick. Server RPCs accept only the owner,
 * rate-limit aim, map client ticks onto the server timeline through a smoothed offset, and
 * validate aim before storing or forwarding it.
 */
using System;
using System.Collections.Generic;
using PurrNet;
using UnityEngine;

namespace Interaction
{
    public sealed partial class InteractionController : NetworkBehaviour
    {
        /// <summary>
        /// Fractional synced tick used to timestamp input; it falls back to 0 when the network
        /// manager or its tick module is missing.
        /// </summary>
        private double CurrentInputTick => networkManager?.tickModule?.syncedPreciseTick ?? 0d;
        /// <summary>
        /// Streams aim only while the local target is a continuous interaction, at most once every
        /// 0.05 s of unscaled time (about 20 sends per second). The pending action id lets the
        /// server discard aim meant for an action it no longer runs.
        /// </summary>
        private void SendContinuousAim()
        {
            if (!localTarget || localTarget.Mode != InteractionMode.Continuous ||
                Time.unscaledTime < nextContinuousAimSend)
            {
                return;
            }

            nextContinuousAimSend = Time.unscaledTime + 0.05f;
            Ray aim = AimRay;
            UpdateContinuousAimServerRpc(
                pendingActionId, aim.origin, aim.direction, CurrentInputTick);
        }

        /// <summary>
        /// Ownership is not enforced by the attribute, so the first check compares the sender with
        /// the owner.
        /// </summary>
        [ServerRpc(requireOwnership: false)]
        private void UpdateContinuousAimServerRpc(
            uint actionId, Vector3 requestedOrigin, Vector3 requestedDirection,
            double inputTick, RPCInfo info = default)
        {
            // Drops aim from non-owners, for a non-continuous or missing target, for a stale
            // action id, with a NaN or infinite tick, or arriving inside the throttle window.
            if (info.sender != owner || !activeTarget ||
                activeTarget.Mode != InteractionMode.Continuous || actionId != serverActiveActionId ||
                !double.IsFinite(inputTick) || Time.unscaledTime < nextContinuousAimAcceptAt)
            {
                return;
            }

            // The 0.045 s gap is a little shorter than the client's 0.05 s send interval, so a
            // packet that arrives slightly early is not dropped. The window is set before
            // validation, so rejected aim still uses it up.
            nextContinuousAimAcceptAt = Time.unscaledTime + 0.045f;
            // The tick must be on the server timeline before TryValidateActionAim gets it.
            inputTick = ServerInputTick(inputTick);
            if (!TryValidateActionAim(requestedOrigin, requestedDirection, out Vector3 origin,
                    out Vector3 direction, inputTick))
            {
                return;
            }

            // All three fields change together and only after validation passes; rejected aim
            // leaves the last accepted aim in place.
            serverActiveAimOrigin = origin;
            serverActiveAimDirection = direction;
            serverActiveAimValid = true;
        }

        /// <summary>
        /// Called for the melee weapon during a swing. Only the owner sends, and there is no
        /// client-side throttle; the server RPC rate-limits.
        /// </summary>
        internal void StreamMeleeAim(Physical.MeleeInteraction weapon, uint actionId)
        {
            if (!isOwner)
            {
                return;
            }

            Ray aim = AimRay;
            UpdateMeleeAimServerRpc(weapon, actionId, aim.origin, aim.direction, CurrentInputTick);
        }

        [ServerRpc(requireOwnership: false)]
        private void UpdateMeleeAimServerRpc(
            Physical.MeleeInteraction weapon, uint actionId, Vector3 requestedOrigin,
            Vector3 requestedDirection, double inputTick, RPCInfo info = default)
        {
            // The weapon must be the item in the active slot, and the controller must currently be
            // allowed to start an interaction.
            if (info.sender != owner || !weapon || !IsActiveSlotItem(weapon.GetComponent<Physical.PhysicalItem>()) ||
                !CanStartInteraction || !double.IsFinite(inputTick))
            {
                return;
            }

            // With independent hands each hand has its own throttle. Index 0 is used only when
            // hand 0 holds this weapon; every other case uses slot 1.
            if (IndependentHands != null)
            {
                int hand = IndependentHands.ItemInHand(0) == weapon.GetComponent<Physical.PhysicalItem>()
                    ? 0
                    : 1;
                // Both melee throttles use scaled game time.
                if (Time.time < nextHandMeleeAimAcceptAt[hand])
                {
                    return;
                }
                nextHandMeleeAimAcceptAt[hand] = Time.time + 0.045f;
            }
            else
            {
                if (Time.time < nextMeleeAimAcceptAt)
                {
                    return;
                }
                nextMeleeAimAcceptAt = Time.time + 0.045f;
            }
            // The rewind window below needs the tick module, so aim is dropped without one.
            var tickModule = networkManager?.tickModule;
            if (tickModule == null)
            {
                return;
            }

            inputTick = ServerInputTick(inputTick);
            double present = tickModule.syncedPreciseTick;
            // The window is converted from seconds to ticks. Example: maximumRewindSeconds 0.5
            // with tickDelta 0.02 gives 25 ticks, so at present tick 1000 the earliest accepted
            // tick is 975. The 0.0001 floor prevents division by zero.
            double earliest = present - maximumRewindSeconds / Mathf.Max(0.0001f, tickModule.tickDelta);
            // Ticks older than the rewind window, or more than 2 ticks ahead of the present, are
            // rejected before validation.
            if (inputTick < earliest || inputTick > present + 2d ||
                !TryValidateActionAim(requestedOrigin, requestedDirection, out Vector3 origin, out Vector3 direction,
                    inputTick))
            {
                return;
            }

            // A remote sender's view is rolled back by viewInterpolationTicks. Example: input tick
            // 1000 with 3 interpolation ticks gives 997. The result then goes through
            // ClampViewTick with the same earliest and present bounds.
            double viewTick = ClampViewTick(
                inputTick - (isOwner ? 0f : viewInterpolationTicks), earliest, present);
            weapon.ServerSteerAim(this, actionId, origin, direction, viewTick);
        }

        /// <summary>
        /// Receives the owner's current tick so the server can keep a running offset between the
        /// two timelines.
        /// </summary>
        [ServerRpc(requireOwnership: false)]
        private void RequestClockSampleServerRpc(double inputTick, RPCInfo info = default)
        {
            if (info.sender != owner || !double.IsFinite(inputTick) || networkManager?.tickModule == null)
            {
                return;
            }

            // A positive offset means the server is ahead. Example: server 1000 and client 990
            // give +10.
            double offset = CurrentInputTick - inputTick;
            // Samples more than 300 ticks apart are discarded as implausible.
            if (Math.Abs(offset) > 300d)
            {
                return;
            }
            // The first sample, or a jump of more than 5 ticks from the stored offset, replaces it
            // outright. Smaller differences are halved in, so a stored 10 and a sample of 12 give
            // 11.
            if (!hasClientTickOffset || Math.Abs(offset - clientTickOffset) > 5d)
            {
                clientTickOffset = offset;
                hasClientTickOffset = true;
            }
            else
            {
                clientTickOffset += (offset - clientTickOffset) * 0.5;
            }
            // The offset is logged in seconds (ticks × tickDelta).
            InteractionLatencyTelemetry.Record(0u, "clock.sample", this,
                (float)(offset * networkManager.tickModule.tickDelta));
        }

        // Converts a remote peer's tick into this server's timeline.
        private double ServerInputTick(double inputTick)
        {
            // The owner's ticks already come from this timeline, so they pass through unchanged.
            // Non-finite values are returned for the caller to reject.
            if (isOwner || !double.IsFinite(inputTick))
            {
                return inputTick;
            }
            // Until a clock sample arrives, the first input seeds the offset, so that tick maps
            // exactly onto the current server tick. Example: offset 10 turns client tick 995 into
            // 1005.
            if (!hasClientTickOffset)
            {
                clientTickOffset = CurrentInputTick - inputTick;
                hasClientTickOffset = true;
            }
            return inputTick + clientTickOffset;
        }

        /// <summary>
        /// Replays a swing pressed earlier once the weapon can take it. An available placement or
        /// killing option cancels the buffer, and an expired buffer is cleared. Otherwise the
        /// buffer stays armed until expiry while a local target exists, no held use option is
        /// found, or the melee weapon is still recovering locally.
        /// </summary>
        private void ReplayBufferedSwing(InteractionChannel channel)
        {
            if (TryGetPlacementOption(out _) || TryGetKillingOption(out _))
            {
                swingBufferedUntil = 0f;
                return;
            }
            if (Time.time > swingBufferedUntil)
            {
                swingBufferedUntil = 0f;
                return;
            }
            if (localTarget ||
                !TryGetHeldUseOption(channel, out InteractionOption swing, out NetworkInteraction focus) ||
                (swing.Target as Physical.MeleeInteraction) is not { IsLocallyRecovering: false })
            {
                return;
            }
            swingBufferedUntil = 0f;
            BeginLocal(swing, focus);
        }
        /// <summary>
        /// Starts an action locally before the server answers. It plays the visual, assigns a new
        /// action id, predicts swing, pickup and drag state, then sends the begin request. The
        /// action id must be set before these predictions, because each of them is tagged with it.
        /// </summary>
        private void BeginLocal(InteractionOption option, NetworkInteraction focus = null)
        {
            // Making contact with the thing beats punching it.
            emptyHandInput.StopRepeating();
            // Empty-handed, a punch is played: the right punch when the target is an item, the
            // left one otherwise.
            if (!HeldItem)
            {
                GetComponent<DwarfInn.InnUnarmedCombat>()?.PlayLocal(
                    option.Target is Physical.PhysicalItem
                        ? Player.PlayerVisualAction.PunchRight
                        : Player.PlayerVisualAction.PunchLeft);
            }
            if (option.Target is Physical.PhysicalItem pickup && !HeldItem)
            {
                GetComponent<DwarfInn.InnUnarmedCombat>()?.BeginPickupReturn(pickup);
            }
            // Each action gets the next id. Aim streaming and the begin request carry it so the
            // server can match them.
            pendingActionId = ++nextActionId;
            // The tick is captured before prediction work so the request reflects when input
            // happened.
            double inputTick = networkManager?.tickModule?.syncedPreciseTick ?? 0d;
            InteractionLatencyTelemetry.Record(pendingActionId, "begin.input", option.Target);
            // Melee prediction runs only on the owner and only when a tick module exists.
            if (option.Target is Physical.MeleeInteraction predictedSwing &&
                isOwner && networkManager != null && networkManager.tickModule != null)
            {
                predictedSwing.BeginLocalSwing(pendingActionId);
            }
            localTarget = option.Target;
            localChannel = option.Channel;
            localProgressTarget = option.Target;
            localHoldStartedAt = Time.time;
            PredictPickup(option.Target);
            // Drags start on the owner right away with the aim hit point and action id; ragdoll
            // handles also get the sub-target and local hit point.
            if (option.Target is Physical.PhysicalItem dragged && IsDragTarget(dragged))
            {
                dragged.BeginOwnerDrag(this, option.HitPoint, pendingActionId);
            }
            if (option.Target is Physical.RagdollHandle body)
            {
                body.BeginOwnerDrag(this, option.SubTargetId, option.LocalHitPoint, pendingActionId);
            }
            // The begin request carries the hit data, focus, current aim and input tick, so the
            // server can validate against the same view.
            Ray aim = AimRay;
            RequestBeginServerRpc(option.Target, option.Channel, option.HitPoint,
                option.SubTargetId, option.LocalHitPoint,
                focus, aim.origin, aim.direction, pendingActionId, inputTick);
            PromptStateChanged?.Invoke();
            InteractionLatencyTelemetry.Record(pendingActionId, "begin.visible", option.Target);
        }

        // Local pickup prediction: the chosen item leaves its spot before the server answers.
        private void PredictPickup(NetworkInteraction target)
        {
            // Skipped on the server, when already holding an item, for non-items, for items
            // without a definition, and for registered or stored carry modes.
            if (isServer || HeldItem || target is not Physical.PhysicalItem pickup ||
                !pickup.Definition || pickup.Definition.CarryMode is Physical.CarryMode.Registered
                    or Physical.CarryMode.Stored)
            {
                return;
            }
            // Moves the item into a predicted carried state for pickupPredictionSeconds, then
            // updates the predicted inventory to match.
            pickup.PredictCarriedBy(this, pickupPredictionSeconds, pendingActionId);
            PredictInventory(pickup, -1, -1, null, -2);
            InteractionLatencyTelemetry.Record(pendingActionId, "pickup.visible", pickup);
        }

        /// <summary>
        /// Resolves the held item's own use for a channel. It fails when nothing is held, the
        /// channel differs, or a placement is available, because placement takes precedence. A use
        /// that needs a focus target takes the first valid target in sorted order and borrows its
        /// distance and hit data.
        /// </summary>
        public bool TryGetHeldUseOption(
            InteractionChannel channel, out InteractionOption option, out NetworkInteraction focus)
        {
            option = default;
            focus = null;
            HeldItemInteraction use = HeldItem ? HeldItem.HeldInteraction : null;
            if (!use || use.Channel != channel || TryGetPlacementOption(out _))
            {
                return false;
            }
            if (!use.RequiresFocusedTarget)
            {
                // Uses without a focus target report distance 0 at the use's own interaction
                // position.
                option = new InteractionOption(use, 0f, use.InteractionPosition);
                return true;
            }
            InteractionOption best = BestFocusTarget(channel, use);
            if (!best.Target)
            {
                return false;
            }
            focus = best.Target;
            option = new InteractionOption(
                use, best.Distance, best.HitPoint, best.SubTargetId, best.LocalHitPoint);
            return true;
        }

        // Solid geometry and placement targets remain solid, but a trigger may advertise itself.
        // This keeps capsule triggers on weapons or body colliders from being mistaken for pickups.
        public static bool AllowsTriggerTarget(NetworkInteraction target)
        {
            // A null target fails the first test, and the two type tests are false for null, so
            // the result is false.
            return (target && target.AcceptsTriggerHits) ||
                target is Physical.ItemSocket || target is DwarfInn.SleeperStabInteraction;
        }

        /// <summary>
        /// Requires a held melee item. An actionable stab in the current options wins. Otherwise
        /// the nearest blocked stab recorded by the last refresh is returned, so its reason can
        /// still be shown.
        /// </summary>
        public bool TryGetKillingOption(out InteractionOption option)
        {
            if (!HeldItem || !HeldItem.GetComponent<Physical.MeleeInteraction>())
            {
                option = default;
                return false;
            }
            foreach (InteractionOption candidate in options)
            {
                if (candidate.Target is DwarfInn.SleeperStabInteraction stab && stab.IsActionable)
                {
                    option = candidate;
                    return true;
                }
            }
            if (blockedKillingOption.Target)
            {
                option = blockedKillingOption;
                return true;
            }
            option = default;
            return false;
        }

        /// <summary>
        /// Picks the first socket in sorted order that is empty, actionable and accepts the held
        /// item. Without a held item it always fails.
        /// </summary>
        public bool TryGetPlacementOption(out InteractionOption option)
        {
            if (HeldItem)
            {
                foreach (InteractionOption candidate in options)
                {
                    if (candidate.Target is Physical.ItemSocket socket &&
                        !socket.Occupant && socket.IsActionable && socket.Accepts(HeldItem))
                    {
                        option = candidate;
                        return true;
                    }
                }
            }
            option = default;
            return false;
        }

        /// <summary>
        /// True only for the carried held item and its child transforms, and only while this
        /// controller holds it.
        /// </summary>
        private bool IsOwnHeldItem(NetworkInteraction target)
        {
            Physical.PhysicalItem held = HeldItem;
            if (!held || held.State is not Physical.PhysicalItemState.Carried ||
                !held.IsHeldBy(this))
            {
                return false;
            }
            return target == held || target.transform.IsChildOf(held.transform);
        }

        /// <summary>
        /// Input is blocked when either lock is set, or while the emote wheel is open.
        /// </summary>
        public bool InputBlocked => lifeLocked || ragdollLocked ||
            (motor && motor.IsEmoteWheelOpen);

        /// <summary>
        /// The target whose blocked reason is currently shown; it is cleared together with
        /// BlockedReason.
        /// </summary>
        public NetworkInteraction BlockedTarget { get; private set; }

        /// <summary>
        /// The killing fields are always reset. The early return skips the clears and events when
        /// nothing was shown, so listeners are not notified for no change.
        /// </summary>
        private void ClearOptions()
        {
            blockedKillingOption = default;
            KillingBlockReason = string.Empty;
            if (options.Count == 0 && BlockedReason.Length == 0)
            {
                return;
            }
            options.Clear();
            mainOptions.Clear();
            secondaryOptions.Clear();
            BlockedReason = string.Empty;
            BlockedTarget = null;
            OptionsChanged?.Invoke();
            PromptStateChanged?.Invoke();
        }

        /// <summary>
        /// Rebuilds the candidate list from three casts, filters and sorts it, and splits it into
        /// channels. The previous best options, focus and reasons are captured first, so events
        /// fire only when something visible changed.
        /// </summary>
        private void RefreshOptions()
        {
            Player.IPlayerInteractionPolicy policy =
                GetComponent<Player.IPlayerInteractionPolicy>();
            NetworkInteraction bestMain = GetBestOption(InteractionChannel.Main);
            NetworkInteraction bestSecondary = GetBestOption(InteractionChannel.Secondary);
            NetworkInteraction oldHeldFocus = HeldFocusTarget();
            string oldKillingReason = KillingBlockReason;
            string oldReason = BlockedReason;
            NetworkInteraction oldBlockedTarget = BlockedTarget;
            BlockedReason = string.Empty;
            BlockedTarget = null;
            float closestBlocked = float.PositiveInfinity;
            blockedKillingOption = default;
            KillingBlockReason = string.Empty;
            options.Clear();
            mainOptions.Clear();
            secondaryOptions.Clear();
            directlyAimed.Clear();
            directInteractionHits.Clear();
            Player.IPlayerInteractionAimPolicy aimPolicy =
                GetComponent<Player.IPlayerInteractionAimPolicy>();
            // When the aim policy prefers direct hits, exact-ray targets go ahead of assisted ones
            // and supply their own hit data.
            bool directFirst = aimPolicy != null && aimPolicy.PreferDirectInteractionHits;
            pickupAimHits.Clear();
            Ray aim = AimRay;
            // The direct ray includes triggers. Its results are not sorted by distance, hence the
            // nearest-hit comparison below.
            int directHitCount = Physics.RaycastNonAlloc(
                aim.origin, aim.direction, directAimHits, reach,
                interactionMask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < directHitCount; i++)
            {
                RaycastHit directHit = directAimHits[i];
                Collider directCollider = directHit.collider;
                // Colliders on this player are ignored.
                if (!directCollider || directCollider.transform.IsChildOf(transform))
                {
                    continue;
                }
                foreach (NetworkInteraction direct in directCollider.GetComponentsInParent<NetworkInteraction>(true))
                {
                    if (!direct || direct is HeldItemInteraction || IsOwnHeldItem(direct) ||
                        (directCollider.isTrigger && !AllowsTriggerTarget(direct)))
                    {
                        continue;
                    }
                    if (direct is Physical.ItemSocket socket && !socket.OffersFocus(this))
                    {
                        continue;
                    }
                    // Sockets under the exact ray are always recorded, because the sort tie-break
                    // uses them. Every direct target is recorded when direct-first is on.
                    if (IsSocketTarget(direct) || directFirst) directlyAimed.Add(direct);
                    if (directFirst &&
                        (!directInteractionHits.TryGetValue(direct, out RaycastHit previous) ||
                         directHit.distance < previous.distance))
                    {
                        directInteractionHits[direct] = directHit;
                    }
                }
            }
            {
                // Small pickups forgive a slight aim miss through their own narrow cast. Keep this
                // aim-assist ray separate from collider context: each real hit proves which item was under the cursor.
                int pickupHitCount = Physics.SphereCastNonAlloc(
                    aim.origin, PickupAimAssistRadius, aim.direction,
                    pickupAimRayHits, reach, interactionMask, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < pickupHitCount; i++)
                {
                    RaycastHit pickupHit = pickupAimRayHits[i];
                    if (!pickupHit.transform || pickupHit.transform == transform ||
                        pickupHit.transform.IsChildOf(transform))
                    {
                        continue;
                    }
                    foreach (Physical.PhysicalItem item in pickupHit.transform.GetComponentsInParent<Physical.PhysicalItem>(true))
                    {
                        if (!item || IsOwnHeldItem(item))
                        {
                            continue;
                        }
                        // Keeps the nearest hit per item, since one item can be hit through
                        // several colliders.
                        if (!pickupAimHits.TryGetValue(item, out RaycastHit previous) ||
                            pickupHit.distance < previous.distance)
                        {
                            pickupAimHits[item] = pickupHit;
                        }
                    }
                }
            }
            // The main assisted cast uses the policy's radius when a policy exists, otherwise
            // sphereRadius.
            int sphereHitCount = Physics.SphereCastNonAlloc(
                aim.origin, aimPolicy != null ? aimPolicy.InteractionAimAssistRadius : sphereRadius,
                aim.direction, targetHits, reach,
                interactionMask, QueryTriggerInteraction.Collide);
            // Direct hits are placed ahead of the sphere hits in this candidate list.
            int firstSphereHit = directFirst ? directHitCount : 0;
            // Example: direct-first with 2 direct hits and 5 sphere hits gives 7. Indices 0–1 read
            // directAimHits, and indices 2–6 read targetHits[i - 2].
            int totalHitCount = sphereHitCount + firstSphereHit;
            for (int i = 0; i < totalHitCount; i++)
            {
                RaycastHit hit = i < firstSphereHit ? directAimHits[i] : targetHits[i - firstSphereHit];
                if (!hit.transform || hit.transform == transform ||
                    hit.transform.IsChildOf(transform))
                {
                    continue;
                }
                // A bodily collider's actionable root is often several transforms above its trigger.
                hitInteractions.Clear();
                hit.collider.transform.GetComponentsInParent<NetworkInteraction>(true, hitInteractions);
                for (int hitIndex = 0; hitIndex < hitInteractions.Count; hitIndex++)
                {
                    NetworkInteraction target = hitInteractions[hitIndex];
                    // An interaction policy on this player can veto individual targets.
                    if (policy != null && !policy.ShouldOffer(target))
                    {
                        continue;
                    }
                    RaycastHit collisionHit = hit;
                    // An item is offered only when the pickup cast, or with direct-first the exact
                    // ray, actually hit it. That hit replaces the wider sphere hit; without one
                    // the item is skipped.
                    if (target is Physical.PhysicalItem &&
                        !pickupAimHits.TryGetValue(target, out collisionHit) &&
                        !(directFirst && directInteractionHits.TryGetValue(target, out collisionHit)))
                    {
                        continue;
                    }
                    // With direct-first, an exact-ray hit overrides every other hit for the
                    // target.
                    if (directFirst && directInteractionHits.TryGetValue(target, out RaycastHit directCollisionHit))
                    {
                        collisionHit = directCollisionHit;
                    }
                    // The trigger rule is checked on the chosen hit's collider, not on the sphere
                    // hit.
                    if (collisionHit.collider.isTrigger && !AllowsTriggerTarget(target))
                    {
                        continue;
                    }
                    if (target is Physical.ItemSocket socket && !socket.OffersFocus(this))
                    {
                        continue;
                    }
                    // Targets that cannot turn the hit into a sub-target id and local point are
                    // not offered.
                    if (!target || target is HeldItemInteraction || IsOwnHeldItem(target) ||
                        !target.TryCreateInteractionHit(collisionHit, out ushort subTargetId, out Vector3 localHitPoint))
                    {
                        continue;
                    }
                    // Blocked targets are never offered. The nearest blocked actionable stab,
                    // while holding a melee item, becomes the killing fallback. The nearest
                    // blocked target with a non-empty reason drives the blocked prompt.
                    if (!target.CanInteractAt(this, collisionHit.point, out string blockedReason))
                    {
                        if (target is DwarfInn.SleeperStabInteraction blockedStab && blockedStab.IsActionable &&
                            HeldItem && HeldItem.GetComponent<Physical.MeleeInteraction>())
                        {
                            if (!blockedKillingOption.Target ||
                                collisionHit.distance < blockedKillingOption.Distance)
                            {
                                blockedKillingOption = new InteractionOption(
                                    target, collisionHit.distance, collisionHit.point,
                                    subTargetId, localHitPoint);
                                KillingBlockReason = blockedReason;
                            }
                        }
                        if (collisionHit.distance < closestBlocked &&
                            !string.IsNullOrEmpty(blockedReason))
                        {
                            closestBlocked = collisionHit.distance;
                            BlockedReason = blockedReason;
                            BlockedTarget = target;
                        }
                        continue;
                    }
                    InteractionOption candidate = new InteractionOption(
                        target, collisionHit.distance, collisionHit.point,
                        subTargetId, localHitPoint);
                    // Keeps one option per target, using its closest hit. A hit at 1.2 followed by
                    // one at 0.8 replaces the entry.
                    int existing = IndexOfTarget(target);
                    if (existing < 0)
                    {
                        options.Add(candidate);
                    }
                    else if (collisionHit.distance < options[existing].Distance)
                    {
                        options[existing] = candidate;
                    }
                }
            }
            // With empty hands, any non-continuous, non-focus-only item within 0.3 of a ragdoll
            // handle's distance removes that handle, so the pickup is offered instead.
            if (!HeldItem)
            {
                HashSet<NetworkInteraction> suppressedBodies = new HashSet<NetworkInteraction>();
                foreach (InteractionOption body in options)
                {
                    foreach (InteractionOption pickup in options)
                    {
                        if (PickupPreemptsBody(pickup, body))
                        {
                            suppressedBodies.Add(body.Target);
                        }
                    }
                }
                options.RemoveAll(candidate => suppressedBodies.Contains(candidate.Target));
            }
            // Order: exact-ray targets first when direct-first is on, then higher Priority, then
            // sockets under the exact ray, then the option's own comparison.
            options.Sort((a, b) =>
            {
                if (directFirst)
                {
                    int exactHit = directlyAimed.Contains(b.Target)
                        .CompareTo(directlyAimed.Contains(a.Target));
                    if (exactHit != 0)
                    {
                        return exactHit;
                    }
                }
                int priority = b.Priority.CompareTo(a.Priority);
                if (priority != 0) return priority;
                int exactSocket = (IsSocketTarget(b.Target) && directlyAimed.Contains(b.Target))
                    .CompareTo(IsSocketTarget(a.Target) && directlyAimed.Contains(a.Target));
                return exactSocket != 0 ? exactSocket : a.CompareTo(b);
            });
            for (int i = 0; i < options.Count; i++)
            {
                // Focus-only targets stay in options for focus and placement lookups but never
                // enter a channel list.
                if (options[i].Target.FocusOnly)
                {
                    continue;
                }
                // Drag targets cannot be started with a held item. The first of them sets a
                // free-a-hand reason unless a reason already exists.
                if (IsDragTarget(options[i].Target) && HeldItem)
                {
                    if (string.IsNullOrEmpty(BlockedReason))
                    {
                        BlockedReason = "Free a hand to drag.";
                        BlockedTarget = options[i].Target;
                    }
                    continue;
                }
                (options[i].Channel == InteractionChannel.Main ? mainOptions : secondaryOptions)
                    .Add(options[i]);
            }
            // If any actionable stab made it into options, the blocked fallback is dropped so the
            // actionable one is used.
            foreach (InteractionOption option in options)
            {
                if (option.Target is DwarfInn.SleeperStabInteraction actionableStab && actionableStab.IsActionable)
                {
                    blockedKillingOption = default;
                    KillingBlockReason = string.Empty;
                    break;
                }
            }
            // Events fire only when the best targets, the held focus or the block state changed
            // since the start of the refresh.
            if (bestMain != GetBestOption(InteractionChannel.Main) ||
                bestSecondary != GetBestOption(InteractionChannel.Secondary) ||
                oldHeldFocus != HeldFocusTarget() ||
                oldReason != BlockedReason || oldBlockedTarget != BlockedTarget ||
                oldKillingReason != KillingBlockReason)
            {
                OptionsChanged?.Invoke();
                PromptStateChanged?.Invoke();
            }
        }

        /// <summary>
        /// Returns the top of the sorted channel list, or null when that channel has no options.
        /// </summary>
        public NetworkInteraction GetBestOption(InteractionChannel channel)
        {
            List<InteractionOption> source = channel == InteractionChannel.Main
                ? mainOptions
                : secondaryOptions;
            return source.Count > 0 ? source[0].Target : null;
        }
        /// <summary>
        /// Sockets themselves, and items that report a socket, count as socket targets.
        /// </summary>
        private static bool IsSocketTarget(NetworkInteraction target)
        {
            return target is Physical.ItemSocket || (target is Physical.PhysicalItem item && item.Socket);
        }

        /// <summary>
        /// Example: an item at 1.5 and a ragdoll handle at 1.3 give 1.5 ≤ 1.6, so the handle is
        /// suppressed.
        /// </summary>
        internal static bool PickupPreemptsBody(InteractionOption pickup, InteractionOption body)
        {
            return pickup.Target is Physical.PhysicalItem && !pickup.Target.FocusOnly &&
                pickup.Mode != InteractionMode.Continuous &&
                body.Target is Physical.RagdollHandle &&
                pickup.Distance <= body.Distance + 0.3f;
        }

        /// <summary>
        /// Items use the pickup radius; other targets use the caller's default.
        /// </summary>
        public static float AimAssistRadius(NetworkInteraction target, float defaultRadius)
        {
            return target is Physical.PhysicalItem ? PickupAimAssistRadius : defaultRadius;
        }

        /// <summary>
        /// The held use's focus target, or null when the use needs none; refresh compares it before
        /// and after to detect changes.
        /// </summary>
        private NetworkInteraction HeldFocusTarget()
        {
            HeldItemInteraction use = HeldItem ? HeldItem.HeldInteraction : null;
            return use && use.RequiresFocusedTarget
                ? BestFocusTarget(use.Channel, use).Target
                : null;
        }

        /// <summary>
        /// Returns the first option in sorted order, other than the use itself, that the held use
        /// accepts as a focus; it returns default when none qualifies.
        /// </summary>
        private InteractionOption BestFocusTarget(InteractionChannel channel, HeldItemInteraction heldUse)
        {
            for (int i = 0; i < options.Count; i++)
            {
                // Skip the held item's own use interaction.
                InteractionOption option = options[i];
                if (option.Target && option.Target != heldUse &&
                    heldUse.IsValidFocusedTarget(this, option))
                {
                    return option;
                }
            }
            return default;
        }

        /// <summary>
        /// Like GetBestOption, but returns the whole option, or default when that channel has no
        /// options.
        /// </summary>
        private InteractionOption GetBestOptionData(InteractionChannel channel)
        {
            List<InteractionOption> source = channel == InteractionChannel.Main
                ? mainOptions
                : secondaryOptions;
            return source.Count > 0 ? source[0] : default;
        }

        /// <summary>
        /// Linear search; -1 means the target is not yet in options.
        /// </summary>
        private int IndexOfTarget(NetworkInteraction target)
        {
            for (int i = 0; i < options.Count; i++)
            {
                if (options[i].Target == target)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Synced inventory changes first try to end the prediction, then notify the inventory and
        /// prompt listeners.
        /// </summary>
        private void OnHeldOriginChanged(sbyte _) { ReconcileInventoryPrediction(); InventoryChanged?.Invoke(); PromptStateChanged?.Invoke(); }
        private void OnSlotsChanged(SyncArrayChange<NetworkIdentity> _) { ReconcileInventoryPrediction(); InventoryChanged?.Invoke(); PromptStateChanged?.Invoke(); }
        private void OnPromptValueChanged(float _) { ProgressChanged?.Invoke(); }
        private void OnHeldItemChanged(NetworkIdentity _)
        {
            ReconcileInventoryPrediction();
            // With empty hands, release state is reset so a later item does not inherit it.
            if (!HeldItem)
            {
                releaseArmed = false;
                serverReleaseItem = null;
            }
            PromptStateChanged?.Invoke();
        }

        // Compare by value rather than arming a timer or counting mutations.
        private void ReconcileInventoryPrediction()
        {
            // The prediction ends only when the held item, origin slot, cursor and every slot
            // match the predicted values. Any mismatch, including a different slot count, keeps it
            // in place until a later change matches.
            if (!predictingInventory || heldItem.value != predictedHeld ||
                heldOriginSlot.value != predictedHeldOriginSlot ||
                inventoryCursor.value != predictedInventoryCursor ||
                predictedSlots == null || predictedSlots.Length != slots.Length)
            {
                return;
            }
            for (int i = 0; i < slots.Length; i++)
            {
                if (slots[i] != predictedSlots[i]) return;
            }
            ClearInventoryPrediction();
        }

        private void OnWorkstationChanged(NetworkIdentity _) { PromptStateChanged?.Invoke(); }
        private void OnDraggedItemChanged(NetworkIdentity _) { PromptStateChanged?.Invoke(); }

        /// <summary>
        /// Only the owner can reload, and only a held item with a firearm component is reloaded;
        /// anything else is ignored.
        /// </summary>
        [ServerRpc(requireOwnership: false)]
        private void RequestReloadServerRpc(RPCInfo info = default)
        {
            if (info.sender != owner) return;
            Physical.PhysicalItem held = HeldItem;
            if (!held) return;

            Physical.FirearmInteraction firearm = held.GetComponent<Physical.FirearmInteraction>();
            if (firearm) firearm.ServerReload();
        }
    }
}
