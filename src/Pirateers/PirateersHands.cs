/*
 * Runs a networked player's held items and hand actions, mainly the right hand. The owner reads
 * input each frame, predicts pickups and releases, and sends numbered server RPCs. The server
 * checks sender, id order, hand, input tick and aim before it starts, ticks, cancels, drops or
 * throws, then reports back through target RPCs. The synced right-hand identity is written only on
 * the server; its change handler refreshes the interaction controller. Owner arrays (localTargets,
 * localIds, charging, chargeIds) pair with server arrays (serverTargets, serverIds,
 * serverCharging, serverChargeIds) through ids drawn from one counter, and a scoped context field
 * selects the hand that HeldItem reads.
 */
using System.Linq;
using System;
using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;
using Physical;
using Player;
using Interaction;
using Debugging;

namespace Pirateers
{
    /// <summary>
    /// Both required components are fetched in Awake and used without further setup; motor and
    /// directional combat are optional and checked for null where used.
    /// </summary>
    [RequireComponent(typeof(InteractionController), typeof(PirateersHandInput))]
    [PreserveAttribute]
    public sealed class PirateersHands : NetworkBehaviour, IIndependentHands
    {
        /// <summary>
        /// Cached in Awake; most server checks (CanStartInteraction, ValidHandInputTick,
        /// TryValidateActionAim) go through it.
        /// </summary>
        InteractionController controller;
        PirateersHandInput input;
        /// <summary>
        /// May be absent, so HandleInput and Update treat a missing motor as blocked input.
        /// </summary>
        PlayerMotor motor;
        PirateersDirectionalCombat directional;
        /// <summary>
        /// Only the right hand's item is replicated; OwnItem reads it for hand 1 and the server
        /// changes it through ServerAssign and ServerClear.
        /// </summary>
        [SerializeField] SyncVar<NetworkIdentity> right = new SyncVar<NetworkIdentity>();
        /// <summary>
        /// Client-only per-hand guess that OwnItem returns instead of the synced value while
        /// prediction is set and predictionUntil has not passed; it may be null, which hides a
        /// still-synced item after a predicted release.
        /// </summary>
        readonly PhysicalItem[] predicted = new PhysicalItem[2];
        /// <summary>
        /// Owner-side item being held for a drop or throw; serverCharging is the server's copy of
        /// the same charge.
        /// </summary>
        readonly PhysicalItem[] charging = new PhysicalItem[2];
        readonly PhysicalItem[] serverCharging = new PhysicalItem[2];
        readonly bool[] prediction = new bool[2];
        readonly float[] predictionUntil = new float[2];
        /// <summary>
        /// chargeAt uses unscaled time on the owner, serverChargeAt uses Time.time on the server,
        /// and localStarted uses Time.time for the prompt's progress percentage.
        /// </summary>
        readonly float[] chargeAt = new float[2], serverChargeAt = new float[2], localStarted = new float[2];
        InteractionOption recentRope;
        /// <summary>
        /// The -1000 defaults put the click and rope contact times far in the past, so
        /// GrabBuffered's window test fails until both are set again.
        /// </summary>
        Ray recentRopeAim; double recentRopeTick; float recentRopeAt = -1000f, ropeClickAt = -1000f;
        /// <summary>
        /// receivedIds holds the highest request id the server has taken per hand; the RPCs that
        /// check it drop any id that is not larger, which rejects stale or repeated requests.
        /// </summary>
        readonly uint[] chargeIds = new uint[2], serverChargeIds = new uint[2], localIds = new uint[2], serverIds = new uint[2], receivedIds = new uint[2];
        readonly NetworkInteraction[] localTargets = new NetworkInteraction[2], serverTargets = new NetworkInteraction[2];
        /// <summary>
        /// context -1 means no HandScope is active; lastHand picks the hand sent with inventory
        /// requests; inventoryCursor -1 means the scroll wheel has not chosen a slot yet.
        /// </summary>
        int context = -1, lastHand = 1, inventoryCursor = -1;
        /// <summary>
        /// One counter feeds begin, charge, bucket and turkey ids, so each new request carries a
        /// larger id than every earlier one from this owner.
        /// </summary>
        uint sequence;

        void Awake()
        {
            controller = GetComponent<InteractionController>(); input = GetComponent<PirateersHandInput>();
            motor = GetComponent<PlayerMotor>(); directional = GetComponent<PirateersDirectionalCombat>();
        }

        /// <summary>
        /// Paired with the unsubscribe in OnDespawned.
        /// </summary>
        protected override void OnSpawned() => right.onChanged += Changed;
        void Changed(NetworkIdentity a) { if (controller) controller.NotifyHandsChanged(); }
        /// <summary>
        /// Hand 0 gives null. For hand 1, a client with an unexpired prediction gets the predicted
        /// item. Otherwise the synced item is returned, except that a client drops it when the item
        /// no longer reports being held by this controller.
        /// </summary>
        PhysicalItem OwnItem(int hand)
        {
            if (hand < 0 || hand > 1) return null;
            if (hand == 0) return null;
            if (!isServer && prediction[hand] && Time.unscaledTime < predictionUntil[hand]) return predicted[hand];
            PhysicalItem actual = right.value as PhysicalItem;
            return isServer || !actual || actual.IsHeldBy(controller) ? actual : null;
        }

        /// <summary>
        /// A two-handed item shows in both hands. For example, for hand 0 with OwnItem(0) null and
        /// OwnItem(1) a plank with RequiredHands 2, the result is the plank; with RequiredHands 1
        /// it is null.
        /// </summary>
        public PhysicalItem ItemInHand(int hand)
        {
            if (hand < 0 || hand > 1) return null;
            PhysicalItem direct = OwnItem(hand), other = OwnItem(1 - hand);
            return direct ? direct : other && other.RequiredHands > 1 ? other : null;
        }

        public PhysicalItem HeldItem
        {
            get
            {
                // Outside a HandScope the first owned item wins; inside one, two-handed sharing
                // through ItemInHand also applies.
                if (context < 0) return OwnItem(0) ? OwnItem(0) : OwnItem(1);
                return ItemInHand(context);
            }
        }

        /// <summary>
        /// Checks direct ownership only, so this ignores the two-hand sharing that ItemInHand
        /// applies.
        /// </summary>
        public bool Contains(PhysicalItem item) => item && (OwnItem(0) == item || OwnItem(1) == item);

        /// <summary>
        /// Looks through the carrier's ItemInHand for hands 0 then 1 and returns the first item
        /// component of type T.
        /// </summary>
        public static T FindHeld<T>(InteractionController carrier) where T : Component
        {
            if (!carrier) return null;
            for (int hand = 0; hand < 2; hand++)
            {
                PhysicalItem item = carrier.ItemInHand(hand);
                if (item && item.GetComponent<T>() is T found) return found;
            }
            return null;
        }

        /// <summary>
        /// True only for hand 1 with both hands empty and enough hands available. For example,
        /// FitsHand(false, false, 1, 2, 2) is true, while hand 0 or three required hands of two
        /// available gives false.
        /// </summary>
        public static bool FitsHand(bool leftOccupied, bool rightOccupied, int hand, int requiredHands,
            int availableHands) => hand == 1 && requiredHands <= availableHands && !leftOccupied && !rightOccupied;

        /// <summary>
        /// Refuses while something is dragged or either hand shows an item. Without a scope both
        /// hands are tried; inside a HandScope only the scoped hand is tried.
        /// </summary>
        public bool CanPickup(PhysicalItem item)
        {
            if (!item || !controller || controller.DraggedItem) return false;
            // These locals are bools and hide the synced field named right within this method.
            bool left = ItemInHand(0), right = ItemInHand(1);
            if (left || right) return false;
            return context < 0
                ? FitsHand(left, right, 0, item.RequiredHands, controller.AvailableHands) ||
                  FitsHand(left, right, 1, item.RequiredHands, controller.AvailableHands)
                : FitsHand(left, right, context, item.RequiredHands, controller.AvailableHands);
        }

        /// <summary>
        /// Writing the synced value replicates to clients, where Changed notifies their
        /// controllers.
        /// </summary>
        public void ServerAssign(PhysicalItem item) { if (isServer && CanPickup(item)) right.value = item; }
        public void ServerClear(PhysicalItem item)
        {
            if (!isServer || !item) return;
            // Clears only when the given item is the current one, so clearing an item that was
            // already replaced leaves the new one in hand.
            if (right.value == item) right.value = null;
        }
        public void ServerDropAll()
        {
            if (!isServer) return;
            // Cancelling first stops running actions and charges before their items leave the
            // hand.
            CancelAll();
            // The inequality check keeps one item from being dropped twice.
            PhysicalItem left = OwnItem(0), right = OwnItem(1);
            if (left) left.ServerDrop(controller);
            if (right && right != left) right.ServerDrop(controller);
        }

        /// <summary>
        /// The slowest held item sets the speed, and an empty hand counts as 1. For example, items
        /// at 0.8 and 0.6 give 0.6, and one item at 0.8 with an empty hand gives 0.8.
        /// </summary>
        public float MovementMultiplier => Mathf.Min(ItemSpeed(OwnItem(0)), ItemSpeed(OwnItem(1)));
        static float ItemSpeed(PhysicalItem item) =>
            item && item.Definition ? item.Definition.MovementMultiplier : 1f;

        /// <summary>
        /// Special cases are checked in order: hammer at a repair station, boarding plank,
        /// gunpowder cargo. Then items not held or two-handed get the caller's fallback, and the
        /// rest use the right-hand view offset with rum and bucket adjustments.
        /// </summary>
        public Vector3 CarryPosition(PhysicalItem item, Vector3 fallback)
        {
            // A hammer away from a repair station falls through to the later cases.
            if (item && Contains(item) && item.GetComponent<PirateersRepairHammer>())
                if (controller.CurrentStation is PirateersRepairStation repair) return repair.HammerGrip;
            if (item && Contains(item) && item.GetComponent<PirateersBoardingPlank>() is
                PirateersBoardingPlank plank)
                return plank.CarryPosition(controller.transform, controller.LookDirection);
            if (item && Contains(item))
            {
                PirateersCargo cargo = item.GetComponent<PirateersCargo>();
                if (cargo && cargo.kind == PirateersCargoKind.Gunpowder)
                    return InteractionController.ResolveCarryPosition(controller.InteractionOrigin,
                        controller.LookDirection, new Vector3(0f, -0.18f, .65f), Vector3.zero, Quaternion.identity);
            }
            if (!item || !Contains(item) || item.RequiredHands > 1) return fallback;
            int hand = 1;
            // The sign comes from the hand and the size is at least 0.3. For example,
            // HandHoldInView.x of -0.1 gives 0.3, and 0.5 stays 0.5.
            Vector3 offset = controller.HandHoldInView; offset.x = (hand == 0 ? -1 : 1) * Mathf.Max(.3f, Mathf.Abs(offset.x));
            // Rum replaces the whole offset, including the x clamp above; bucket splash motion is
            // then added on top.
            if (item.GetComponent<PirateersRum>() is PirateersRum rum) offset = rum.DrinkOffset(RumHoldOffset);
            if (item.GetComponent<PirateersBucket>() is PirateersBucket bucket)
                offset += bucket.SplashMotion;
            return InteractionController.ResolveCarryPosition(controller.InteractionOrigin,
                controller.LookDirection, offset,
                Vector3.zero, Quaternion.identity);
        }

        /// <summary>
        /// Base right-hand offset passed to the rum's DrinkOffset.
        /// </summary>
        public static Vector3 RumHoldOffset => new Vector3(.22f, -.16f, .8f);

        /// <summary>
        /// A press counts as charging only after it outlasts the tap duration. With a 0.2 s tap,
        /// 0.15 s held gives false and 0.3 s gives true.
        /// </summary>
        public bool IsCharging(PhysicalItem item) => item &&
            ((charging[0] == item && ChargeAge(0) > TapDuration(item)) ||
             (charging[1] == item && ChargeAge(1) > TapDuration(item)));
        /// <summary>
        /// Wider than IsCharging: any owner or server charge of the item counts, even one still
        /// within the tap time.
        /// </summary>
        public bool ReleasePending(PhysicalItem item) => item &&
            (charging[0] == item || charging[1] == item || serverCharging[0] == item || serverCharging[1] == item);

        /// <summary>
        /// The hold age of the charging hand is turned into a charge value through the item
        /// definition; with no item or definition the charge is 0.
        /// </summary>
        public float Charge(PhysicalItem item) => item && item.Definition
            ? item.Definition.GetThrowCharge(charging[0] == item ? ChargeAge(0) : ChargeAge(1))
            : 0f;
        /// <summary>
        /// Clamped so clock jitter never gives a negative age.
        /// </summary>
        float ChargeAge(int hand) => Mathf.Max(0f, Time.unscaledTime - chargeAt[hand]);
        /// <summary>
        /// Items without a definition use a 0.2 s tap.
        /// </summary>
        static float TapDuration(PhysicalItem item) => item && item.Definition
            ? item.Definition.DropTapDuration : .2f;

        /// <summary>
        /// Clients only: the guess lasts 0.75 s, after which Update clears the flag and OwnItem
        /// goes back to the synced value unless a newer prediction replaced it.
        /// </summary>
        void Predict(int hand, PhysicalItem item)
        {
            if (isServer) return;
            predicted[hand] = item; prediction[hand] = true;
            predictionUntil[hand] = Time.unscaledTime + .75f;
            controller.NotifyHandsChanged();
        }

        /// <summary>
        /// Priority runs from the dragged-turkey text, to release text while the right hand
        /// charges, to an action line. The action line gets a drop hint, the charge percentage and
        /// the progress of a running timed action, and is then wrapped with a target name. Gamepad
        /// text swaps the key labels at the end.
        /// </summary>
        public string Prompt(bool gamepad)
        {
            // An empty string means no prompt while input is blocked or no interaction may start.
            if (!controller || controller.InputBlocked || !controller.CanStartInteraction) return string.Empty;
            PhysicalItem item = HeldItem;
            if (controller.DraggedItem && controller.DraggedItem.GetComponent<PirateersTurkey>())
            {
                // Only the target matters here; if there is none, the turkey's own name is shown.
                bool hasTarget = TryGetAction(out var _, out var _, out var turkeyTarget);
                return InteractionPromptView.BuildNamedInstruction(
                    InteractionName(hasTarget ? turkeyTarget : controller.DraggedItem),
                    (hasTarget ? InteractionPromptView.BuildInstruction(turkeyTarget.Mode, gamepad ? "LT/RT" : "LMB/RMB",
                        turkeyTarget.Prompt) + " · " : string.Empty) +
                    (gamepad ? "D-pad down: release turkey rope" : "Q / G: release turkey rope"));
            }
            // While the right hand charges, only the release text is shown: Throw with a
            // percentage once past the tap time and throwable, otherwise Drop. For example, a
            // charge of 0.456 shows 46%.
            if (item && charging[1])
            {
                string releaseKey = gamepad ? "D-pad down" : "Q / G";
                return InteractionPromptView.BuildNamedInstruction(
                    InteractionName(item),
                    IsCharging(item) && item.Definition && item.Definition.CanThrow
                        ? $"Release [{releaseKey}] - Throw · {Charge(item) * 100f:0}%"
                        : $"Release [{releaseKey}] - Drop");
            }
            MeleeInteraction localSword = FindHeld<MeleeInteraction>(controller);
            bool hasTargetForPrompt = TryGetAction(out InteractionOption option, out NetworkInteraction focus,
                out NetworkInteraction target);
            PirateersBucket bucket = item ? item.GetComponent<PirateersBucket>() : null;
            // Chosen in order: rope cut target, rum (socket insert or drink), bucket controls,
            // sword help text, any other target, else empty.
            string actionPrompt = hasTargetForPrompt && target is PirateersLashingCut
                ? InteractionPromptView.BuildInstruction(target.Mode, "LMB/RMB", target.Prompt)
                : item && item.GetComponent<PirateersRum>()
                    ? (hasTargetForPrompt && target is ItemSocket
                        ? InteractionPromptView.BuildInstruction(target.Mode, "LMB", target.Prompt)
                        : "LMB: drink rum")
                : bucket ? bucket.Controls(controller)
                : localSword ? "SWORD · LMB: left cut · RMB: right cut · LMB + RMB: thrust\nMatch your opponent's direction to parry" :
                hasTargetForPrompt ? InteractionPromptView.BuildInstruction(target.Mode, "LMB/RMB",
                    target.Prompt) :
                string.Empty;
            if (item) actionPrompt += (actionPrompt.Length > 0 ? " · " : string.Empty) +
                "Q / G: " + (item.Definition && item.Definition.CanThrow ? "drop / hold and release to throw" : "drop");
            if (IsCharging(item))
                actionPrompt += $" · {Charge(item) * 100f:0}%";
            NetworkInteraction shown = localTargets[1];
            // Progress is elapsed over duration, clamped to 0..1. For example, 1 s into a 4 s
            // action shows 25%; the 0.01 floor keeps a zero duration from dividing by zero.
            if (shown && shown.Mode != InteractionMode.Instant)
                actionPrompt += $"\n{shown.Prompt} · {Mathf.Clamp01((Time.time - localStarted[1]) / Mathf.Max(.01f, shown.EffectiveDuration)) * 100f:0}%";
            // The name comes from the running target first, then the focus, then the target, then
            // the held item.
            if (actionPrompt.Length > 0)
                actionPrompt = InteractionPromptView.BuildNamedInstruction(
                    InteractionName(shown ? shown : hasTargetForPrompt
                        ? (focus ? focus : target) : item),
                    actionPrompt);
            if (!gamepad) return actionPrompt;
            // The label swap also reaches text built above, such as the sword help, turning
            // LMB/RMB into LT/RT.
            return actionPrompt.Replace("LMB", "LT").Replace("RMB", "RT").Replace("Q / G:", "D-pad down:");
        }

        /// <summary>
        /// A non-blank display name wins. Then fixed names are picked by type in the order shown. A
        /// station gives its LeaveNoun when that is set, and otherwise falls through to the parent
        /// item's name. "Object" is the last resort.
        /// </summary>
        public static string InteractionName(NetworkInteraction target)
        {
            if (!target) return string.Empty;
            if (!string.IsNullOrWhiteSpace(target.TargetDisplayName)) return target.TargetDisplayName;
            if (target is PirateersCannonPort port) return port.fuse ? "Cannon fuse" : "Cannon muzzle";
            if (target is PirateersLookoutLadder lookout) return lookout.ladderName;
            // Action kinds without a listed name map to "Voyage chart".
            if (target is PirateersAction action) return action.action switch
            {
                PirateersActionKind.Accept => "Contract board", PirateersActionKind.Return => "Voyage chart",
                PirateersActionKind.Finish => "Dockmaster", PirateersActionKind.BuyRope => "Rope supplies",
                PirateersActionKind.Board => "Boarding point", _ => "Voyage chart"
            };
            if (target is PirateersAnchorRemoval) return "Anchor release cleat";
            if (target is PirateersAnchorDrop) return "Anchor fairlead";
            if (target is PirateersAnchorRope) return "Anchor capstan";
            if (target is PirateersCapstanHandle) return "Anchor capstan handle";
            if (target is PirateersSailRope) return "Sail rope";
            if (target is PirateersTurkeyMooring) return "Turkey tethering nail";
            if (target is PirateersHullWork) return "Ship hull";
            if (target is PirateersSwingRope) return "Swing rope";
            if (target is PirateersWheel) return "Ship wheel";
            if (target is PirateersHarpoonLineAction) return "Harpoon recovery line";
            if (target is PirateersHarpoonReel) return "Harpoon reel";
            if (target is PirateersTreasuryInteraction) return "Treasury";
            if (target is PirateersRescue) return "Crewmate";
            if (target is PirateersStation station)
            {
                if (station.LeaveNoun != null) return station.LeaveNoun;
            }
            else if (target is ItemSocket) return "Equipment mount";
            PhysicalItem item = target.GetComponentInParent<PhysicalItem>();
            return item && !string.IsNullOrWhiteSpace(item.TargetDisplayName) ? item.TargetDisplayName : "Object";
        }

        /// <summary>
        /// Server-only entry that stops both hands' actions and charges without dropping items.
        /// </summary>
        public void ServerCancelActions() { if (isServer) CancelAll(); }

        /// <summary>
        /// Owner-only, per frame. Blocked input cancels everything; a drop with a dragged turkey
        /// releases its rope; at a station only the exit click is read. Otherwise a buffered rope
        /// grab, rum, bucket, rope cut or sword input decides whether clicks may begin actions,
        /// then the right-hand loop, then inventory, reload and scroll keys.
        /// </summary>
        public void HandleInput()
        {
            if (!isOwner || !controller || !input) return;
            // Each blocking state clears local actions and charges and tells the server, so
            // nothing keeps running while the player cannot give input.
            if (controller.InputBlocked || !motor || !motor.InputActive || motor.ExternalInputLocked ||
                !Application.isFocused || PauseMenuView.IsOpen || Settings.OptionsView.Active)
            { CancelLocal(); return; }
            if (input.ClicksConsumed) return;

            if (input.Drop.WasPressedThisFrame() && controller.DraggedItem)
            {
                PirateersTurkey turkey = controller.DraggedItem.GetComponent<PirateersTurkey>();
                // Returning here keeps the same press from also starting a drop charge below.
                if (turkey) { ReleaseTurkeyRopeServerRpc(turkey, InputTick, ++sequence); return; }
            }
            if (controller.CurrentStation)
            {
                // Clearing the rope buffer at a station stops an old rope contact from being
                // grabbed after leaving.
                recentRope = default; ropeClickAt = -1000f;
                // The secondary click leaves the station unless the station reserves that button
                // for its own controls.
                if (input.Click(1).WasPressedThisFrame() &&
                    (!(controller.CurrentStation is IStationControlInput release) || !release.ReservesSecondary))
                    ExitStationServerRpc();
                return;
            }
            if (HandleRopeGrabBuffer()) return;
            var rum = FindHeld<PirateersRum>(controller);
            // While drinking, clicks are consumed so none of them reach the hand loop.
            if (rum && rum.Drinking) { input.ConsumeClicks(); return; }
            // True means clicks belong to a held item or to sword combat, so the hand loop does
            // not call Begin on a press.
            bool directionalCombat = false;
            var bucket = FindHeld<PirateersBucket>(controller);
            if (FindHeld<PirateersRum>(controller))
            {
                directionalCombat = true;
                // Rum starts its action straight through Begin(1) on a left click.
                if (input.Click(0).WasPressedThisFrame() && !charging[1]) Begin(1);
            }
            else if (bucket)
            {
                directionalCombat = true;
                bool left = input.Click(0).WasPressedThisFrame(), right = input.Click(1).WasPressedThisFrame();
                if ((left || right) && !charging[1] && controller.CanStartInteraction)
                { Ray aim = controller.AimRay; input.ConsumeClicks(); BucketUseServerRpc(bucket, left, aim.origin, aim.direction, InputTick, ++sequence); }
            }
            else if (HasRopeCutTarget()) { if (directional) directional.CancelInput(); directionalCombat = false; }
            else if (directional && directional.Active && (charging[0] || charging[1]))
            { directional.CancelInput(); directionalCombat = FindHeld<MeleeInteraction>(controller); }
            else
                directionalCombat = directional && directional.HandleSwordInput(input.Click(0).WasPressedThisFrame(),
                    input.Click(1).WasPressedThisFrame());
            // Only hand 1 is processed. The scope points HeldItem and CanPickup at this hand for
            // code reached from here.
            for (int h = 1; h < 2; h++)
            {
                using (new HandScope(this, h))
                {
                    var click = input.Click(h); var drop = input.Drop;
                    // Either mouse button counts as a press or release of the right hand.
                    bool down = click.WasPressedThisFrame() || input.Click(0).WasPressedThisFrame();
                    bool up = click.WasReleasedThisFrame() || input.Click(0).WasReleasedThisFrame();
                    bool dropDown = drop.WasPressedThisFrame();
                    bool dropUp = drop.WasReleasedThisFrame();
                    if (!directionalCombat && down && !charging[h]) { lastHand = h; Begin(h); }
                    // Hold-to-use actions stop when the button is released.
                    if (up && localTargets[h] && localTargets[h].CancelsOnRelease)
                    { CancelServerRpc((byte)h, localIds[h]); localTargets[h] = null; }
                    PhysicalItem heldItem = ItemInHand(h);
                    // A drop press starts a charge unless one already runs. The other-hand check
                    // keeps a two-handed item from being charged from both hands.
                    if (dropDown && heldItem && !charging[h] && charging[1 - h] != heldItem)
                    {
                        lastHand = h; charging[h] = heldItem; chargeAt[h] = Time.unscaledTime;
                        chargeIds[h] = ++sequence;
                        // A running action in the hand is cancelled before the charge starts; the
                        // server does the same in BeginChargeServerRpc.
                        if (localTargets[h]) { CancelServerRpc((byte)h, localIds[h]); localTargets[h] = null; }
                        BeginChargeServerRpc((byte)h, heldItem, chargeIds[h]);
                    }
                    // If the charged item leaves the hand, for example because the server removed
                    // it, the charge is dropped and no release is sent.
                    if (charging[h] && charging[h] != heldItem)
                        charging[h] = null;
                    // Releasing sends the measured hold time. A client also starts a local throw
                    // when the hold beats the tap time and predicts the hand empty for 0.75 s. For
                    // example, with a 0.2 s tap, a 0.5 s hold throws and a 0.1 s hold only drops.
                    if (dropUp && charging[h])
                    {
                        var item = charging[h]; float seconds = ChargeAge(h); charging[h] = null;
                        Ray ray = controller.AimRay;
                        ReleaseServerRpc((byte)h, item, chargeIds[h], seconds, ray.origin,
                            ray.direction, InputTick);
                        if (!isServer)
                        {
                            if (item.CanThrowNow && seconds > TapDuration(item))
                                item.BeginOwnerThrow(ray, seconds, chargeIds[h], controller);
                            // A two-handed item may be stored under the other hand's slot, so the
                            // prediction goes to whichever hand owns it.
                            int predictedHand = OwnItem(h) == item ? h : 1 - h;
                            Predict(predictedHand, null);
                            item.PredictReleased(.75f);
                        }
                    }
                }
            }
            // At most the first four slots have number keys, Slot1 to Slot4.
            for (int i = 0; i < Mathf.Min(4, controller.SlotCount); i++)
            {
                var action = motor.GetAction($"Slot{i + 1}");
                if (action != null && action.WasPressedThisFrame())
                    InventoryServerRpc((byte)lastHand, i);
            }
            var holster = motor.GetAction("Holster");
            // Slot -1 asks the server to store the held item in a free slot.
            if (holster != null && holster.WasPressedThisFrame()) InventoryServerRpc((byte)lastHand, -1);
            var reload = motor.GetAction("Reload");
            if (reload != null && reload.WasPressedThisFrame()) ReloadServerRpc();
            var slotScroll = motor.GetAction("SlotScroll");
            // Only mouse-wheel scrolling counts. The cursor moves over SlotCount + 1 positions,
            // where position SlotCount means empty hands and is sent as slot -1; an unset cursor
            // starts from that position, and positive scroll steps by -1.
            if (slotScroll != null && slotScroll.activeControl?.device is UnityEngine.InputSystem.Mouse &&
                Mathf.Abs(slotScroll.ReadValue<float>()) > 0.01f)
            {
                inventoryCursor = InteractionController.NextSlot(inventoryCursor < 0 ?
                    controller.SlotCount : inventoryCursor, slotScroll.ReadValue<float>() > 0f ? -1 : 1,
                    controller.SlotCount + 1);
                InventoryServerRpc((byte)lastHand, inventoryCursor == controller.SlotCount ? -1 : inventoryCursor);
            }
        }

        /// <summary>
        /// The synced tick goes with requests so the server can check timing; it is 0 without a
        /// network manager or tick module.
        /// </summary>
        double InputTick => networkManager?.tickModule?.syncedPreciseTick ?? 0;

        /// <summary>
        /// Accepts only the owner's newer id, a valid tick, and a turkey that is the controller's
        /// currently dragged item.
        /// </summary>
        [ServerRpc(requireOwnership: true)]
        void ReleaseTurkeyRopeServerRpc(PirateersTurkey turkey, double tick, uint id, RPCInfo info = default)
        {
            if (info.sender != owner || id <= receivedIds[1] || !controller || !controller.CanStartInteraction ||
                !controller.ValidHandInputTick(tick) || !turkey || controller.DraggedItem !=
                turkey.GetComponent<PhysicalItem>())
                return;
            receivedIds[1] = id; turkey.ServerReleaseRope(controller); controller.NotifyHandsChanged();
        }

        /// <summary>
        /// Needs the bucket in the right hand and no charge running. The id is recorded before the
        /// aim check, so a repeated id is refused even when the aim failed. The client ray is
        /// replaced by the validated point and direction.
        /// </summary>
        [ServerRpc(requireOwnership: true)]
        void BucketUseServerRpc(PirateersBucket bucket, bool fill, Vector3 origin, Vector3 direction,
            double tick, uint id, RPCInfo info = default)
        {
            if (info.sender != owner || id <= receivedIds[1] || !bucket || !controller ||
                ItemInHand(1) != bucket.GetComponent<PhysicalItem>() || serverCharging[1] ||
                !controller.CanStartInteraction || !controller.ValidHandInputTick(tick)) return;
            receivedIds[1] = id;
            if (controller.TryValidateActionAim(origin, direction, out Vector3 point, out Vector3 validatedDirection))
                bucket.ServerUse(controller, fill, new Ray(point, validatedDirection));
        }

        /// <summary>
        /// Does nothing while an action runs in the hand. Options are refreshed so TryGetAction
        /// reads current hits. Swing ropes are left to HandleRopeGrabBuffer.
        /// </summary>
        void Begin(int hand)
        {
            if (localTargets[hand] || !controller || !controller.CanStartInteraction) return;
            controller.RefreshHandOptions();
            if (!TryGetAction(out InteractionOption option, out NetworkInteraction focus, out
                NetworkInteraction target)) return;
            if (target is PirateersSwingRope) return;
            ropeClickAt = -1000f; recentRope = default; BeginAction(hand, option, focus, target, controller.AimRay,
                InputTick);
        }

        /// <summary>
        /// Lets a click shortly before or after the aim reaches a swing rope still grab it. Each
        /// frame stores the latest rope contact (option, aim, tick, time) and the latest click
        /// time. When both fall inside the rope's window, the action starts with the stored aim and
        /// tick and true is returned. Any non-rope target clears the buffer.
        /// </summary>
        bool HandleRopeGrabBuffer()
        {
            if (!controller.HandsFree || !controller.CanStartInteraction || localTargets[1] || charging[1])
            { recentRope = default; ropeClickAt = -1000f; return false; }
            float now = Time.unscaledTime;
            bool clicked = input.Click(0).WasPressedThisFrame();
            bool found = TryGetAction(out InteractionOption option, out _, out NetworkInteraction target);
            if (found && !(target is PirateersSwingRope))
            { recentRope = default; ropeClickAt = -1000f; return false; }
            if (target is PirateersSwingRope)
            { recentRope = option; recentRopeAim = controller.AimRay; recentRopeTick = InputTick; recentRopeAt = now; }
            if (clicked) ropeClickAt = now;
            PirateersSwingRope rope = recentRope.Target as PirateersSwingRope;
            if (!rope || !rope.config || !GrabBuffered(now, ropeClickAt,
                    recentRopeAt, rope.config.grabBufferSeconds))
                return false;
            InteractionOption buffered = recentRope; Ray bufferedAim = recentRopeAim; double bufferedTick = recentRopeTick;
            recentRope = default; ropeClickAt = -1000f;
            BeginAction(1, buffered, null, rope, bufferedAim, bufferedTick);
            return true;
        }

        /// <summary>
        /// The window is clamped to 0..0.3 s, with a tiny tolerance. For example, with a 0.5 s
        /// setting, a click at 10.0 and contact at 10.2 are grabbed at 10.25 (gaps 0.25 and 0.05)
        /// but not at 10.35 (0.35 &gt; 0.3).
        /// </summary>
        public static bool GrabBuffered(float now, float click, float contact, float window) =>
            now >= click && now >= contact && now - click <= Mathf.Clamp(window, 0f, .3f) + .00001f &&
            now - contact <= Mathf.Clamp(window, 0f, .3f) + .00001f;

        /// <summary>
        /// Clicks are consumed so the press is not used twice, and the new id ties later replies
        /// and cancels to this action. A light-carry item is predicted into the hand for 0.75 s. A
        /// sword starts its local swing under the same id.
        /// </summary>
        void BeginAction(int hand, InteractionOption option, NetworkInteraction focus, NetworkInteraction target,
            Ray ray, double tick)
        {
            input.ConsumeClicks(); uint id = ++sequence;
            localIds[hand] = id; localTargets[hand] = target; localStarted[hand] = Time.time;
            if (!isServer && target is PhysicalItem item && item.Definition &&
                item.Definition.CarryMode == CarryMode.Light)
            { Predict(hand, item); item.PredictCarriedBy(controller, .75f, id); }
            if (target is MeleeInteraction localSword) localSword.BeginLocalSwing(id);
            BeginServerRpc((byte)hand, target, option.HitPoint, option.SubTargetId,
                option.LocalHitPoint, focus, ray.origin, ray.direction, tick, id);
        }

        /// <summary>
        /// True when any current option is an actionable lashing cut reachable at its hit point.
        /// </summary>
        bool HasRopeCutTarget() => controller && controller.CurrentOptions.Any(o =>
            o.Target is PirateersLashingCut cut && cut.IsActionable && cut.CanInteractAt(controller,
                o.HitPoint, out _));

        /// <summary>
        /// Returns nothing while a right-hand action or charge runs. With an item, it picks the
        /// first reachable option that the world-tool policy allows or an empty socket accepts,
        /// else the item's own interaction. Empty hands take the first actionable option that is
        /// not focus-only.
        /// </summary>
        bool TryGetAction(out InteractionOption option, out NetworkInteraction focus, out NetworkInteraction target)
        {
            option = default; focus = null; target = null;
            if (!controller || !controller.CanStartInteraction || controller.InputBlocked || localTargets[1] ||
                charging[1]) return false;
            var item = ItemInHand(1);
            // A held bucket never targets through this path; its clicks go to BucketUseServerRpc.
            if (item && item.GetComponent<PirateersBucket>()) return false;
            if (PirateersCombatMode.Directional && item?.HeldInteraction is MeleeInteraction && !HasRopeCutTarget())
                return false;
            if (item)
            {
                var worldTool = GetComponent<IPlayerWorldToolPolicy>();
                foreach (var o in controller.CurrentOptions)
                {
                    string reason; if (o.Target && o.Target.IsActionable && o.Target.CanInteractAt(
                        controller, o.HitPoint, out reason))
                    {
                        // Options that are neither allowed world-tool targets nor free, accepting
                        // sockets are skipped.
                        if ((worldTool == null || !worldTool.AllowsWorldTool(item, o.Target)) &&
                            (!(o.Target is ItemSocket socket) || socket.Occupant || !socket.Accepts(item))) continue;
                        target = o.Target; option = o; break;
                    }
                }
                var held = item.HeldInteraction;
                // Without a world target, the held interaction must be usable and not a sword
                // still recovering from a swing.
                if (!target && (!held || !held.IsActionable || !held.CanInteract(controller, out _) ||
                    held is MeleeInteraction recoveringSword && recoveringSword.IsLocallyRecovering)) return false;
                if (!target) target = held;
                // Held interactions that need a focus take the first option they accept; with
                // none, nothing starts.
                if (target == held && held.RequiresFocusedTarget)
                {
                    foreach (var o in controller.CurrentOptions)
                        if (o.Target && held.IsValidFocusedTarget(controller, o))
                        { option = o; focus = o.Target; break; }
                    if (!focus) return false;
                }
                else if (target == held) option = new InteractionOption(held, 0f, held.InteractionPosition, 0,
                    Vector3.zero);
            }
            else
                foreach (var o in controller.CurrentOptions)
                {
                    string reason; if (o.Target && !o.Target.FocusOnly && o.Target.IsActionable &&
                        o.Target.CanInteractAt(controller, o.HitPoint, out reason)) { target = o.Target;
                        option = o; break; }
                }
            return target;
        }

        /// <summary>
        /// Checks the owner, hand 1 and a newer id. It then decides whether the target fits the
        /// hand: nothing running or charging, and with an item the target must be its held
        /// interaction, an allowed world tool or a free, accepting socket; empty hands cannot use
        /// item interactions.
        /// </summary>
        [ServerRpc(requireOwnership: true)]
        void BeginServerRpc(byte hand, NetworkInteraction target, Vector3 point, ushort subTarget,
            Vector3 localPoint, NetworkInteraction focus, Vector3 origin, Vector3 direction,
            double tick, uint id, RPCInfo info = default)
        {
            if (info.sender != owner || hand != 1) return;
            if (id <= receivedIds[hand]) return;
            // Recorded before the checks, so a refused request cannot be sent again under the same
            // id.
            receivedIds[hand] = id;
            using (new HandScope(this, hand))
            {
                var item = ItemInHand(hand);
                bool held = target && !serverTargets[hand] && !serverCharging[hand] && (item
                    ? ReferenceEquals(target, item.HeldInteraction) ||
                        (GetComponent<IPlayerWorldToolPolicy>()?.AllowsWorldTool(item, target) ?? false) ||
                        (target is ItemSocket socket && !socket.Occupant && socket.Accepts(item))
                    : !(target is HeldItemInteraction));
                // Swords in directional mode never start through this path.
                if (PirateersCombatMode.Directional && target is MeleeInteraction) held = false;
                bool running = false, accepted = held &&
                    controller.ServerBeginHandAction(target, point, subTarget, localPoint, focus,
                        new Ray(origin, direction), tick, id, out running);
                // Only actions still running after the start are kept for Update to tick.
                if (accepted && running)
                { serverTargets[hand] = target; serverIds[hand] = id; }
                // A reply is sent even when refused, so the owner can undo its prediction.
                ResultTargetRpc(owner.Value, hand, id, accepted, running, target);
                controller.NotifyHandsChanged();
            }
        }

        /// <summary>Tells the owner whether the server accepted the action and whether it still runs.</summary>
        [TargetRpc]
        void ResultTargetRpc(PlayerID player, byte hand, uint id, bool accepted, bool running,
            NetworkInteraction target)
        {
            // Replies for older ids are ignored because a newer local action has replaced that
            // state.
            if (!isOwner || hand != 1 || id != localIds[hand]) return;
            // A refused pickup undoes the predicted carry on the item and in the hand.
            if (!accepted && target is PhysicalItem item)
            {
                item.CancelPredictedCarry();
                prediction[hand] = false; controller.NotifyHandsChanged();
            }
            // Clearing the local target lets Begin start a new action.
            if (!running) localTargets[hand] = null;
        }

        [ServerRpc(requireOwnership: true)]
        void CancelServerRpc(byte hand, uint id, RPCInfo info = default)
        {
            // Only cancels when the id matches the running server action, so a late cancel cannot
            // stop a newer one.
            if (info.sender != owner || hand != 1 || serverIds[hand] != id) return;
            Cancel(hand);
        }

        /// <summary>
        /// Server-side stop of the hand's running action, followed by a "not running" reply to the
        /// owner so its local target clears.
        /// </summary>
        void Cancel(int hand)
        {
            using (new HandScope(this, hand))
            {
                var target = serverTargets[hand];
                if (target) target.ServerCancel(controller);
                serverTargets[hand] = null;
                if (target && isSpawned && owner != null)
                    ResultTargetRpc(owner.Value, (byte)hand, serverIds[hand], true, false, target);
            }
        }
        void CancelAll()
        {
            // Clears both hands' actions and server charges; the synced item is untouched.
            for (int h = 0; h < 2; h++) { Cancel(h); serverCharging[h] = null; }
        }
        /// <summary>
        /// Owner-side stop: clears the rope buffer and sword input, and sends a cancel for each
        /// running action or charge before clearing it. Because the local slots are cleared, later
        /// calls send nothing new.
        /// </summary>
        void CancelLocal()
        {
            recentRope = default; ropeClickAt = -1000f;
            if (directional) directional.CancelInput();
            for (int h = 0; h < 2; h++)
            {
                if (localTargets[h]) CancelServerRpc((byte)h, localIds[h]);
                if (charging[h]) CancelChargeServerRpc((byte)h, chargeIds[h]);
                localTargets[h] = null; charging[h] = null;
            }
        }
        /// <summary>
        /// Sets context for a using block and puts the earlier value back on dispose, so nested
        /// scopes unwind in order.
        /// </summary>
        readonly struct HandScope : IDisposable
        {
            readonly PirateersHands hands; readonly int previous;
            public HandScope(PirateersHands hands, int hand) { this.hands = hands; previous = hands.context; hands.context = hand; }
            public void Dispose() { hands.context = previous; }
        }

        [ServerRpc(requireOwnership: true)]
        void BeginChargeServerRpc(byte hand, PhysicalItem item, uint id, RPCInfo info = default)
        {
            // The item must still be in the right hand and the id newer than the last one taken.
            if (info.sender != owner || hand != 1 || !controller.CanStartInteraction || !item || ItemInHand(hand) != item ||
                id <= receivedIds[hand]) return;
            // A charge replaces any running action in the hand, and any server sword swing is
            // cancelled too.
            receivedIds[hand] = id; Cancel(hand);
            if (directional && directional.Active) directional.ServerCancel();
            serverCharging[hand] = item; serverChargeIds[hand] = id;
            serverChargeAt[hand] = Time.time;
        }
        [ServerRpc(requireOwnership: true)]
        void CancelChargeServerRpc(byte hand, uint id, RPCInfo info = default)
        {
            // Clears only the charge that has the matching id.
            if (info.sender == owner && hand < 2 && serverChargeIds[hand] == id) serverCharging[hand] = null;
        }
        [ServerRpc(requireOwnership: true)]
        void ReleaseServerRpc(byte hand, PhysicalItem item, uint id, float seconds, Vector3 origin,
            Vector3 direction, double tick, RPCInfo info = default)
        {
            if (info.sender != owner || hand != 1) return;
            bool accepted = false, thrown = false;
            // Needs the same item and charge id as the stored charge and a finite hold time.
            if (controller.CanStartInteraction && item && ItemInHand(hand) == item && serverCharging[hand] == item &&
                serverChargeIds[hand] == id && float.IsFinite(seconds))
            {
                float measured = Mathf.Max(0f, Time.time - serverChargeAt[hand]);
                // The client's hold time may differ from the server's by at most 0.15 s. For
                // example, with 1.0 s measured, a claim of 2.0 becomes 1.15 and a claim of 0.5
                // becomes 0.85.
                seconds = Mathf.Clamp(seconds, Mathf.Max(0f, measured - .15f), measured + .15f);
                serverCharging[hand] = null;
                // A stowable plank is stored first; otherwise a short or non-throwable release
                // drops; otherwise a throw needs a valid tick and aim.
                if (item.GetComponent<PirateersPlankStow>() is PirateersPlankStow plank && plank.TryStore(controller)) accepted = true;
                else if (!item.CanThrowNow || seconds <= TapDuration(item)) { item.ServerDrop(controller); accepted = true; }
                else if (controller.ValidHandInputTick(tick) &&
                    controller.TryValidateActionAim(origin, direction, out Vector3 point, out Vector3 validatedDirection))
                {
                    // The throw uses at most the definition's full charge time.
                    item.ServerThrow(controller, Mathf.Min(seconds, item.Definition.FullChargeDuration),
                        new Ray(point, validatedDirection), id);
                    accepted = true; thrown = true;
                }
            }
            // A reply is sent in every case so the owner can settle its local throw and
            // prediction.
            ReleaseResultTargetRpc(owner.Value, hand, id, item, accepted, thrown);
        }
        [TargetRpc]
        void ReleaseResultTargetRpc(PlayerID player, byte hand, uint id, PhysicalItem item,
            bool accepted, bool thrown)
        {
            // Ignores results for charges the owner has already replaced.
            if (!isOwner || hand != 1 || chargeIds[hand] != id) return;
            // On refusal, predictions for both hands end and the item's predicted carry is undone.
            if (!accepted) { prediction[hand] = prediction[1 - hand] = false; if (item) item.CancelPredictedCarry(); }
            // Any outcome other than an accepted throw ends the local throw started in
            // HandleInput.
            if (item && (!accepted || !thrown)) item.EndOwnerThrow();
            controller.NotifyHandsChanged();
        }
        [ServerRpc(requireOwnership: true)]
        void ExitStationServerRpc(RPCInfo info = default)
        {
            // Exits only if the controller is at a station.
            if (info.sender == owner && controller.CurrentStation)
                controller.CurrentStation.ServerExit(controller);
        }

        [ServerRpc(requireOwnership: true)]
        void InventoryServerRpc(byte hand, int slot, RPCInfo info = default)
        {
            if (info.sender != owner || hand != 1)
                return;
            // Rejected while a charge runs or interaction is blocked.
            if (PirateersCombatMode.Directional) hand = 1;
            if (!controller.CanStartInteraction || serverCharging[hand]) return;
            using (new HandScope(this, hand))
            {
                var item = ItemInHand(hand);
                if (item)
                {
                    // A requested slot is used when it is in range and empty; otherwise the first
                    // free slot is used, and a negative result stores nothing.
                    int storeSlot = slot >= 0 && slot < controller.SlotCount && !controller.SlotItem(slot)
                        ? slot : controller.FirstFreeSlot();
                    if (storeSlot >= 0)
                    {
                        // The running action stops before its item is stored.
                        Cancel(hand);
                        controller.ServerStoreHandItem(item, storeSlot);
                    }
                }
                else if (slot >= 0 && slot < controller.SlotCount)
                    controller.ServerDrawHandItem(slot);
            }
        }

        [ServerRpc(requireOwnership: true)]
        void ReloadServerRpc(RPCInfo info = default)
        {
            if (info.sender != owner || !controller.CanStartInteraction) return;
            // Reloads every firearm owned in either hand.
            for (int hand = 0; hand < 2; hand++)
                if (OwnItem(hand) && OwnItem(hand).GetComponent<FirearmInteraction>() is
                    FirearmInteraction firearm) firearm.ServerReload();
        }

        void Update()
        {
            if (!isSpawned || !controller) return;
            // The owner stops local actions while blocked, even in frames where HandleInput is not
            // called.
            if (isOwner && (controller.InputBlocked || !motor || !motor.InputActive ||
                !Application.isFocused || PauseMenuView.IsOpen || Settings.OptionsView.Active))
                CancelLocal();
            for (int h = 0; h < 2; h++)
            {
                // Expired predictions end, and OwnItem goes back to the synced item.
                if (prediction[h] && Time.unscaledTime >= predictionUntil[h])
                { prediction[h] = false; controller.NotifyHandsChanged(); }
                if (isServer && serverTargets[h])
                {
                    using (new HandScope(this, h))
                    {
                        // The action stays only while interaction is allowed and the controller's
                        // tick returns true.
                        bool keep = controller.CanStartInteraction &&
                            controller.ServerTickHandAction(serverTargets[h], controller.AimRay, out bool done);
                        if (!keep)
                        {
                            var target = serverTargets[h];
                            // A stopped action is cancelled on its target and the owner is told it
                            // is no longer running.
                            Cancel(h);
                            ResultTargetRpc(owner.Value, (byte)h, serverIds[h], true, false, target);
                        }
                    }
                }
            }
        }
        protected override void OnDespawned()
        {
            right.onChanged -= Changed;
            // The server drops held items before despawn; the owner only clears local state,
            // without RPCs.
            if (isServer && controller) ServerDropAll();
            if (isOwner) for (int h = 0; h < 2; h++) { localTargets[h] = null; charging[h] = null; prediction[h] = false; }
        }
    }
}
