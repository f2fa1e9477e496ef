/*
 * Holds one voyage's treasure cashout open on the server. Begin opens it with a base payment and a
 * penalty. CaptureReturningLoot records the ids of paid-for loot aboard the ship. Arrive then
 * destroys every other loot item. After that, Update credits each recorded item that is set down
 * intact inside a fixed receiving box at Nassau, adding to the wallet and the voyage payment.
 * Complete closes the cashout and reports the total once nothing is left or Finish is called.
 * Finish discards any leftover treasure.
 */
using System.Collections.Generic;
using System.Linq;
using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;

namespace Pirateers
{
    [Preserve]
    public sealed class PirateersTreasury : NetworkBehaviour
    {
        public SyncVar<bool> pending = new(false);
        public SyncVar<int> lootPayment = new(0);
        public SyncVar<int> remaining = new(0);

        string voyageId;
        bool arrived;
        int basePayment;
        /// <summary>
        /// Ids of captured loot. An id leaves the set when its item is credited or no longer
        /// exists, and only these ids can pay out.
        /// </summary>
        readonly HashSet<string> eligible = new();
        readonly PirateersLootLedger ledger = new();
        /// <summary>
        /// Scratch list that lets items be destroyed after the Live loop ends rather than during
        /// it.
        /// </summary>
        readonly List<PirateersItem> resolved = new();

        /// <summary>
        /// Open box with x in (5,11), z in (8,14) and y in (.4,4). For example, (8,1,10) is inside,
        /// while (11,1,10) is outside because the bounds are exclusive.
        /// </summary>
        public static bool InReceivingArea(Vector3 p) => p.x > 5f && p.x < 11f && p.z > 8f && p.z < 14f && p.y > .4f && p.y < 4f;

        public void Begin(string id, int netPayment, int remainingPenalty)
        {
            // A second Begin while one is pending is ignored, so the voyage id and ledger cannot
            // be overwritten.
            if (!isServer || pending.value)
                return;
            voyageId = id;
            basePayment = netPayment;
            ledger.Reset(remainingPenalty);
            pending.value = true;
            lootPayment.value = 0;
            remaining.value = 0;
            arrived = false;
            eligible.Clear();
        }

        public void CaptureReturningLoot(PirateersSessionState state)
        {
            if (!isServer || !pending.value)
                return;
            eligible.Clear();
            resolved.Clear();
            // Loot counts only if it is in the session's scene, is not unpaid, and is inside the
            // ship at capture time.
            foreach (PirateersItem item in PirateersItem.Live)
                if (item && item.GetComponent<PirateersLoot>() && item.gameObject.scene == state.gameObject.scene
                    && !item.Unpaid && state.ship.Contains(item.transform.position))
                    eligible.Add(item.itemId.value);
            remaining.value = eligible.Count;
        }

        public void Arrive()
        {
            if (!isServer || !pending.value)
                return;
            resolved.Clear();
            foreach (PirateersItem item in PirateersItem.Live)
                if (item && item.GetComponent<PirateersLoot>() && !eligible.Contains(item.itemId.value))
                    resolved.Add(item);
            foreach (PirateersItem item in resolved)
                if (item)
                    item.DestroyItem();
            arrived = true;
            // With nothing captured, the cashout completes at once without discarding anything.
            if (eligible.Count == 0)
                Complete(false);
        }

        void Update()
        {
            var state = PirateersSessionState.Current;
            // Crediting waits for Arrive, the AtNassau phase and no transition in progress.
            if (!isServer || !isSpawned || !pending.value || !arrived || !state || state.IsTransitioning
                || state.phase.value != PirateersPhase.AtNassau)
                return;
            resolved.Clear();
            foreach (PirateersItem item in PirateersItem.Live)
            {
                if (!item || !eligible.Contains(item.itemId.value) || item.Unpaid
                    || !item.Physical || item.Physical.HolderCount > 0 || !InReceivingArea(item.transform.position))
                    continue;
                PirateersLoot loot = item.GetComponent<PirateersLoot>();
                if (!loot || loot.integrity.value <= 0f)
                    continue;
                // Negative values are clamped to 0. If the ledger refuses an id, the item stays
                // eligible and is not destroyed. The displayed loot payment follows ledger.Net
                // rather than a sum of credited amounts.
                if (!ledger.TryCredit(item.itemId.value, Mathf.Max(0, loot.value.value), out int credited))
                    continue;
                state.wallet.value += credited;
                lootPayment.value = ledger.Net;
                state.payment.value = basePayment + lootPayment.value;
                eligible.Remove(item.itemId.value);
                resolved.Add(item);
            }
            foreach (PirateersItem item in resolved)
                if (item)
                    item.DestroyItem();
            // Drops ids whose item no longer exists, so lost loot cannot keep the cashout open
            // forever.
            eligible.RemoveWhere(id => !PirateersItem.Live.Any(i => i && i.itemId.value == id));
            remaining.value = eligible.Count;
            if (eligible.Count == 0)
                Complete(false);
        }

        public void Finish()
        {
            if (isServer && arrived && pending.value)
                Complete(true);
        }

        void Complete(bool discard)
        {
            var state = PirateersSessionState.Current;
            if (!state || !isServer || !pending.value || !arrived)
                return;
            // Finish passes true, and the still-eligible items are destroyed unpaid.
            if (discard)
            {
                resolved.Clear();
                foreach (PirateersItem item in PirateersItem.Live)
                    if (item && eligible.Contains(item.itemId.value))
                        resolved.Add(item);
                foreach (PirateersItem item in resolved)
                    if (item)
                        item.DestroyItem();
            }
            pending.value = false;
            remaining.value = 0;
            eligible.Clear();
            // Physics-test sessions skip reporting the voyage to the run.
            if (!state.physicsTest && state.Run)
                state.Run.CompleteVoyage(voyageId, basePayment + lootPayment.value);
            if (state.phase.value == PirateersPhase.AtNassau)
            {
                state.RefreshOffers();
                state.notice.value = $"Voyage paid {basePayment + lootPayment.value} coins, including {lootPayment.value} treasure. Choose the next contract.";
            }
        }
    }
}
