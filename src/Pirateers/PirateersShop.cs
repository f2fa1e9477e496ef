/*
 * Runs the port shop on the server: it spawns priced display items, treats unpaid goods resting in
 * a staging box as the basket, charges the session purse at checkout, and later packs bought goods
 * onto the ship deck. Restock fills the displays and drops any pending transfer plan, while Update
 * recomputes the synced basket fields every 0.2 seconds in harbour. Departure is expected to call
 * Prepare, Commit, ApplyArrival and FinishDeparture in that order, and Rollback undoes a prepared
 * or committed plan. A separate interaction component lets players trigger Checkout from an object
 * in the world.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PurrNet;
using PurrNet.Packing;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Scripting;

namespace Pirateers
{
    /// <summary>Port supply area. Players move items inside the visible buy outline.</summary>
    [Preserve]
    public sealed class PirateersShop : NetworkBehaviour
    {
        /// <summary>
        /// Fallback catalogue, used only when the session economy is missing or lists no shop
        /// products.
        /// </summary>
        public PirateersItemDefinition[] stock;
        public LineRenderer buyOutline;
        /// <summary>
        /// World-space box centred at (6, 1.5, 5) with 3 m sides; Basket tests each item's
        /// transform position against it.
        /// </summary>
        public Bounds stagingZone = new Bounds(new Vector3(6f, 1.5f, 5f), new Vector3(3f, 3f, 3f));
        /// <summary>
        /// These three synced values are written only by RefreshBasket on the server and reset by
        /// FinishDeparture.
        /// </summary>
        public SyncVar<int> basketCost = new();
        public SyncVar<int> basketCount = new();
        public SyncVar<string> basketSummary = new();
        /// <summary>
        /// Displays spawned by the last Restock; the next Restock destroys the ones still unpaid
        /// and leaves bought ones in place.
        /// </summary>
        readonly List<PirateersItem> displays = new();

        /// <summary>
        /// A negative cost is never affordable, and a wallet exactly equal to the cost is.
        /// </summary>
        public static bool Affordable(int wallet, int cost) => cost >= 0 && wallet >= cost;
        /// <summary>
        /// Accumulates in a long so that many large prices cannot overflow int before ClampMoney,
        /// and counts negative prices as zero; prices 5, -3 and 10 give 15.
        /// </summary>
        public static int Total(IEnumerable<int> prices) => PirateersEconomyConfig.ClampMoney(prices.Aggregate(0L, (long n, int p) => n + Math.Max(0, p)));

        /// <summary>
        /// A missing session counts as outside the harbour, and every phase up to and including
        /// Loading counts as inside.
        /// </summary>
        bool InHarbour(PirateersSessionState s) => s && s.phase.value <= PirateersPhase.Loading;

        public void Restock(PirateersSessionState state)
        {
            if (!isServer) return;
            foreach (PirateersItem old in displays) if (old && old.Unpaid) old.DestroyItem();
            displays.Clear();
            // The Select applies only to the fallback branch: economy products are used as they
            // are, while fallback items take their definition price and get four copies for
            // cannons and one otherwise.
            PirateersShopProduct[] products = state.economy && state.economy.shopProducts.Length > 0 ? state.economy.shopProducts : (stock ?? Array.Empty<PirateersItemDefinition>())
                .Select(d => new PirateersShopProduct { item = d, price = d ? d.price : 0, displayCount = d && d.kind == PirateersItemKind.Cannon ? 4 : 1 }).ToArray();
            int slot = 0;
            foreach (PirateersShopProduct product in products)
            {
                PirateersItemDefinition d = product.item;
                // This check runs before the unlock filter, so a missing prefab throws even for a
                // product that is still locked.
                if (!d || !d.prefab) throw new InvalidOperationException("Shop product prefab is missing.");
                // Products locked by the run period are skipped without using a slot, so later
                // items shift forward.
                if (state.Run && state.Run.period.value < d.unlockPeriod) continue;
                for (int n = 0; n < Mathf.Clamp(product.displayCount, 0, 100); n++)
                {
                // Lays displays out five per row with 2 m spacing; slot 7 lands at x = 12 + 2·2 =
                // 16 and z = 7 + 1·2 = 9.
                Vector3 p = new(12f + slot % 5 * 2f, 1.1f, 7f + slot / 5 * 2f); slot++;
                GameObject o = UnityProxy.Instantiate(d.prefab, p, Quaternion.identity);
                SceneManager.MoveGameObjectToScene(o, state.gameObject.scene);
                PirateersItem item = o.GetComponent<PirateersItem>();
                // The item is flagged as unbought merchandise, spawned on the network, then placed
                // at its display pose and unlocked through its physical component.
                item.merchandise.value = true; item.purchased.value = false;
                networkManager.Spawn(o);
                item.Physical.ServerReturnToShopDisplay(p, Quaternion.identity);
                item.Physical.ServerSetShopLocked(false);
                displays.Add(item);
                }
            }
            prepared = null; committed = false;
            RefreshBasket(state);
        }

        /// <summary>
        /// Limits every shop query to live items in the same scene as this shop.
        /// </summary>
        IEnumerable<PirateersItem> SceneStock => PirateersItem.Live.Where(i => i && i.gameObject.scene == gameObject.scene);
        /// <summary>
        /// An item is in the basket when it is unpaid or is a carrier holding unpaid bottles, is
        /// not inside another carrier, is held by nobody and sits in the staging zone; the ordinal
        /// sort by itemId keeps the order stable.
        /// </summary>
        List<PirateersItem> Basket() => SceneStock.Where(i => {
            if (!i.Unpaid) { PirateersRumCarrier self = i.GetComponent<PirateersRumCarrier>(); if (self is null || !self.Contents.Any(b => b.Unpaid)) return false; }
            return !PirateersRumCarrier.ContainerOf(i) && i.Physical && i.Physical.HolderCount == 0 && stagingZone.Contains(i.transform.position);
            }).OrderBy(i => i.itemId.value, StringComparer.Ordinal).ToList();

        /// <summary>
        /// Yields the root first, even when it is null, and then each bottle of a carrier root.
        /// </summary>
        public static IEnumerable<PirateersItem> PurchaseContents(PirateersItem root)
        {
            yield return root;
            if (root && root.TryGetComponent(out PirateersRumCarrier carrier)) foreach (PirateersItem child in carrier.Contents) yield return child;
        }
        /// <summary>
        /// Uses the economy price when present, otherwise the definition price floored at zero.
        /// </summary>
        int Price(PirateersSessionState state, PirateersItem item)
            => state.economy ? state.economy.ShopPrice(item.definition) : Math.Max(0, item.definition.price);

        /// <summary>
        /// Expands carriers into their contents and keeps only unpaid entries once each, so a paid
        /// carrier adds only its unpaid bottles.
        /// </summary>
        List<PirateersItem> Sale(List<PirateersItem> roots) => roots.SelectMany(PurchaseContents).Where(i => i && i.Unpaid).Distinct().ToList();

        public bool Checkout(PirateersSessionState state, out string reason)
        {
            reason = "";
            // Checkout is also refused while a departure transfer plan exists.
            if (!isServer || !InHarbour(state) || prepared != null) { reason = "Shop is closed during travel."; return false; }
            List<PirateersItem> all = Basket();
            // A single unstocked carrier in the basket blocks the whole purchase.
            if (all.Any(i => { PirateersRumCarrier carrier = i.GetComponent<PirateersRumCarrier>(); return carrier is not null && !carrier.stocked.value; })) { reason = "Wait for the carrier bottles to be stocked."; return false; }
            List<PirateersItem> unpaid = Sale(all);
            if (unpaid.Count == 0) { reason = "Place unpaid shop items inside the white buy area."; return false; }
            long total = unpaid.Aggregate(0L, (long n, PirateersItem i) => n + Price(state, i));
            if (total > state.wallet.value) { reason = $"Not enough coins. Basket {total}, purse {state.wallet.value}."; return false; }
            // The purse is charged first, and then each unpaid item and bottle is marked
            // purchased.
            state.wallet.value -= (int)total;
            foreach (PirateersItem item in unpaid) { item.purchased.value = true; item.Physical.ServerMarkShopPurchased(); }
            reason = $"Purchased {unpaid.Count} items for {total} coins. Bought supplies arrive aboard at departure.";
            RefreshBasket(state);
            return true;
        }

        void Update()
        {
            PirateersSessionState state = PirateersSessionState.Current;
            // The outline toggles on every peer; the basket refresh below runs only on the server.
            if (buyOutline) buyOutline.enabled = InHarbour(state);
            if (!isServer || !InHarbour(state) || state.IsTransitioning || Time.time < nextBasket) return;
            nextBasket = Time.time + 0.2f;
            RefreshBasket(state);
        }

        void RefreshBasket(PirateersSessionState state)
        {
            // Count and cost come from the expanded unpaid list, but the summary names only the
            // basket roots.
            List<PirateersItem> all = Basket(), unpaid = Sale(all); basketCount.value = unpaid.Count;
            basketCost.value = Total(unpaid.Select(i => Price(state, i)));
            basketSummary.value = unpaid.Count == 0 ? "Buy area: empty" :
                string.Join(" · ", all.Select(i => i.definition.displayName)) + "\n" + unpaid.Count + " items · " + basketCost.value + " coins · use checkout";
        }
        /// <summary>
        /// Collects bought goods, plus carriers that are not merchandise yet hold bought
        /// merchandise bottles, which still lie off the ship, unheld and not installed.
        /// </summary>
        List<PirateersItem> AwaitingTransfer(PirateersSessionState s) => SceneStock.Where(i => i.purchased.value || !i.merchandise.value)
            .Where(i => {
                if (!i.merchandise.value) { PirateersRumCarrier self = i.GetComponent<PirateersRumCarrier>(); if (self is null || !self.Contents.Any(b => b.purchased.value && b.merchandise.value)) return false; }
                // A bottle inside an unpaid carrier still qualifies, while one inside a paid or
                // non-merchandise carrier is left to move with that carrier.
                return (!PirateersRumCarrier.ContainerOf(i) || PirateersRumCarrier.ContainerOf(i).GetComponent<PirateersItem>().Unpaid) && i.Physical && i.Physical.HolderCount == 0 && !s.ship.Contains(i.transform.position) && !i.IsInstalled;
                }).OrderBy(i => i.itemId.value, StringComparer.Ordinal).ToList();

        /// <summary>
        /// A dry run of Pack that keeps no plan; it checks deck space, not the purse.
        /// </summary>
        public bool CanCheckout(PirateersSessionState state, out string reason)
        {
            reason = "";
            if (!Pack(state, AwaitingTransfer(state), out _)) { reason = "Clear some deck space for purchased supplies."; return false; }
            return true;
        }

        /// <summary>
        /// First-fit placement in list order: one item that does not fit fails the whole pack, and
        /// the list may then hold only a partial plan.
        /// </summary>
        bool Pack(PirateersSessionState state, List<PirateersItem> items, out List<Purchase> packing)
        {
            packing = new(); List<Bounds> used = new();
            foreach (PirateersItem item in items)
            {
                BoxCollider own = item.GetComponent<BoxCollider>(); PirateersRumCarrier carrier = item.GetComponent<PirateersRumCarrier>();
                // Each item needs a BoxCollider or a carrier, and a carrier's packingBounds take
                // precedence over its collider.
                if (!own && !carrier) return false;
                Bounds localBounds = carrier ? carrier.packingBounds : new Bounds(own.center, own.size);
                Vector3 extents = Vector3.Scale(localBounds.extents, item.transform.lossyScale); bool placed = false;
                // Tries 72 ship-local spots, x from -2.5 to 2.5 and z from -6 to 5 in 1 m steps,
                // skipping any without deck height.
                for (int z = 0; z < 12 && !placed; z++) for (int x = 0; x < 6 && !placed; x++)
                {
                    Vector3 local = new(-2.5f + x, 0f, -6f + z);
                    if (!state.ship.TryDeckHeight(local, out float deck)) continue;
                    // Puts the bottom of the scaled bounds 0.09 above the deck; with a box centred
                    // at y 0.25, size 0.5 and scale 1, local.y is deck + 0.09 and the centre is
                    // deck + 0.34.
                    local.y = deck + 0.09f + extents.y - Vector3.Scale(localBounds.center, item.transform.lossyScale).y;
                    Vector3 footprint = local + Vector3.Scale(localBounds.center, item.transform.lossyScale);
                    Bounds box = new(footprint, extents * 2f + Vector3.one * 0.03f);
                    // Overlap is checked against boxes placed earlier in this call, each padded by
                    // 0.03, and the centre must lie inside the ship's loading bounds.
                    if (used.Any(b => b.Intersects(box)) || !state.ship.loadingBounds.Contains(footprint)) continue;
                    // The world overlap test ignores triggers and any collider belonging to the
                    // item or its carried bottles.
                    if (Physics.OverlapBox(state.ship.transform.TransformPoint(footprint), extents, state.ship.transform.rotation, ~0, QueryTriggerInteraction.Ignore)
                        .Any(hit => hit && !hit.transform.IsChildOf(item.transform) && !PurchaseContents(item).Any(child => hit.transform.IsChildOf(child.transform)))) continue;
                    used.Add(box);
                    // Keeps the original pose, kinematic flag and socket so that Rollback can
                    // restore them.
                    packing.Add(new Purchase { item = item, local = local, original = item.transform.position, originalRotation = item.transform.rotation,
                        kinematic = item.GetComponent<Rigidbody>().isKinematic, originalSocket = item.Physical.Socket }); placed = true;
                }
                if (!placed) return false;
            }
            return true;
        }

        /// <summary>
        /// A non-null prepared list means a plan exists, and committed is set once Commit accepts
        /// it.
        /// </summary>
        List<Purchase> prepared; bool committed; float nextBasket;

        public bool Prepare(PirateersSessionState state, out string reason)
        {
            reason = ""; if (!isServer || prepared != null) { reason = "Travel preparation already running."; return false; }
            if (!Pack(state, AwaitingTransfer(state), out List<Purchase> previews)) { reason = "Clear deck space for purchases."; return false; }
            prepared = previews; committed = false; return true;
        }
        public void Commit(PirateersSessionState state)
        {
            // Commit throws rather than returning false: without a single uncommitted plan, or
            // with a planned item gone or no longer purchased, departure cannot go on.
            if (!isServer || prepared == null || committed) throw new InvalidOperationException("No supply transfer prepared.");
            if (prepared.Any(p => !p.item || !p.item.purchased.value)) throw new InvalidOperationException("Purchased supply disappeared.");
            committed = true;
        }
        public void ApplyArrival(PirateersSessionState state)
        {
            if (!isServer || !committed || prepared == null) return;
            // Ship-local spots are turned into world space with the ship transform at arrival
            // time, so the plan stays valid after the ship moves.
            foreach (Purchase p in prepared) if (p.item) { p.item.ServerMoveFree(state.ship.transform.TransformPoint(p.local), state.ship.transform.rotation); p.item.Physical.ServerMarkShopPurchased(); }
        }
        public void FinishDeparture()
        {
            if (!isServer) return;
            PirateersRumCarrier[] carriers = SceneStock.Where(i => i.Unpaid).Select(i => i.GetComponent<PirateersRumCarrier>()).Where(c => c).ToArray();
            // Purchased bottles still inside unpaid carriers are freed at their current rigidbody
            // pose before those carriers are destroyed.
            for (int c = 0; c < carriers.Length; c++) foreach (PirateersItem item in carriers[c].Contents.Where(i => i.purchased.value).ToArray()) { Rigidbody rb = item.GetComponent<Rigidbody>(); item.ServerMoveFree(rb.position, rb.rotation); }
            foreach (PirateersItem item in SceneStock.Where(i => i.Unpaid).ToArray()) if (item) item.DestroyItem();
            // Bought goods stop being merchandise, so later shop queries treat them as ordinary
            // ship items.
            foreach (PirateersItem item in SceneStock.Where(i => i.purchased.value)) item.merchandise.value = false;
            displays.Clear(); prepared = null; committed = false; basketCount.value = basketCost.value = 0; basketSummary.value = "";
        }
        public void Rollback(PirateersSessionState state)
        {
            if (!isServer || prepared == null) return;
            // Items move back only when the plan was committed; an uncommitted plan is simply
            // discarded.
            foreach (Purchase p in prepared) if (p.item && committed) { p.item.ServerMoveFree(p.original, p.originalRotation);
                // When re-seating fails or there was no socket, the recorded kinematic flag is
                // restored only for items that had no socket; an item whose socket refused it is
                // made non-kinematic.
                if (!p.originalSocket || !p.originalSocket.ServerPlace(p.item.Physical)) { NetworkRigidbody rb = p.item.GetComponent<NetworkRigidbody>(); if (rb) rb.isKinematic = !p.originalSocket && p.kinematic; }
            }
            prepared = null; committed = false; RefreshBasket(state);
        }
        public sealed class Purchase : IPurrEquatable<Purchase>
        {
            /// <summary>
            /// Field-by-field equality used by PurrNet packing, with PurrEquality for the reference
            /// and rotation fields.
            /// </summary>
            public PirateersItem item; public Vector3 local, original; public Quaternion originalRotation; public bool kinematic; public Physical.ItemSocket originalSocket; public bool PurrEquals(Purchase other) => PurrEquality<PirateersItem>.Equals(other.item, item) && other.local == local && other.original == original && PurrEquality<Quaternion>.Equals(other.originalRotation, originalRotation) && other.kinematic == kinematic && PurrEquality<Physical.ItemSocket>.Equals(other.originalSocket, originalSocket);
        }
    }

    [Preserve]
    public sealed class PirateersShopCheckout : Interaction.NetworkInteraction
    {
        void Update()
        {
            // Renderer and collider are hidden outside the harbour, so the object cannot be seen
            // or hit while traveling.
            Renderer visual = GetComponent<Renderer>(); if (visual) visual.enabled = IsActionable;
            Collider solid = GetComponent<Collider>(); if (solid) solid.enabled = IsActionable;
        }
        public override string TargetDisplayName => "Shop checkout";
        public override string Prompt => "Buy items in white area";
        public override Interaction.InteractionChannel Channel => Interaction.InteractionChannel.Main;
        public override Interaction.InteractionMode Mode => Interaction.InteractionMode.Instant;
        /// <summary>
        /// Same harbour rule as InHarbour: a session must exist and its phase must be Loading or
        /// earlier.
        /// </summary>
        public override bool IsActionable => PirateersSessionState.Current && PirateersSessionState.Current.phase.value <= PirateersPhase.Loading;
        protected override bool CanInteractWith(Interaction.InteractionController p, out string reason) { reason = IsActionable ? "" : "Shop closed."; return reason.Length == 0; }
        protected override void OnInteractionCompleted(Interaction.InteractionController p)
        {
            PirateersSessionState state = PirateersSessionState.Current;
            if (!isServer || !state || !state.Shop) return;
            // The reason is posted to the session notice on both success and failure, and the bool
            // result is not used.
            state.Shop.Checkout(state, out string reason); state.notice.value = reason;
        }
    }
}
