/*
 * Server-authoritative lashing of cargo onto a two-by-two deck grid. A player carrying paid rope
 * clicks hooks on a three-by-three node lattice. Each click reserves one metre of rope, and the
 * node joins a synced path. When the chosen nodes close a square, the nearest eligible free item
 * over that square is snapped into that square's socket and locked, and the reserved metres are
 * consumed. A paid cutlass frees the load again, and Update runs on every peer to cancel stale
 * ties on the server, highlight hooks for the local player and draw the ropes and path preview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Interaction;
using Physical;
using Player;
using PurrNet;
using Session;
using UnityEngine;
using UnityEngine.Scripting;
using Object = UnityEngine.Object;

namespace Pirateers
{
    [Preserve] public sealed class PirateersCargoGrid : NetworkBehaviour
    {
        /// <summary>
        /// Distance between square centres in grid-local units; FindLoad places square columns and
        /// rows at plus or minus half of it and accepts items within 48% of it.
        /// </summary>
        public PirateersShip ship; public float spacing = 1.55f;
        public PirateersLashingNode[] nodes; public ItemSocket[] slots; public LineRenderer[] ropes; public LineRenderer preview;
        /// <summary>
        /// Bit masks: bit n of selected marks chosen node n, and bit s of occupied marks lashed
        /// square s (0..3); last is the most recent node, or -1 when no path is in progress.
        /// </summary>
        public SyncVar<int> selected = new(), last = new(-1); public SyncVar<int> occupied = new();
        /// <summary>
        /// Only one player ties at a time; path records up to four chosen nodes in order and feeds
        /// only the preview line.
        /// </summary>
        public SyncVar<PlayerID?> tyingUser = new(); public SyncArray<int> path = new(4);
        public SyncVar<int> pathCount = new(); public SyncArray<Vector3> loadPositions = new(4); public SyncArray<Quaternion> loadRotations = new(4);
        /// <summary>
        /// Server-side list with one entry per reserved metre, so a bundle that gave several metres
        /// appears several times.
        /// </summary>
        readonly List<PirateersItem> reservedMetres = new(4);
        /// <summary>
        /// worker is the server's handle on the tying player, and lastClick is the time of their
        /// latest hook, which Update uses for the 20-second timeout.
        /// </summary>
        readonly Vector3[] linePoints = new Vector3[5]; InteractionController worker; double lastClick;
        public bool CanChoose(int node) => PirateersLashingRules.CanChoose(selected.value, last.value, node, occupied.value);
        /// <summary>
        /// Rope items the player actually carries that are paid for and not installed; a null
        /// player yields an empty sequence, so HasRope(null) is false.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<PirateersItem> RopeBundles(InteractionController player) => player
            ? PirateersItem.Live.Where(i => i && i.definition && i.definition.kind == PirateersItemKind.Rope && !i.Unpaid && !i.installed.value && i.Physical && player.CarriesItem(i.Physical)) : Enumerable.Empty<PirateersItem>();
        public static bool HasRope(InteractionController player) => RopeBundles(player).Any(i => i.AvailableUnits > 0);
        /// <summary>
        /// Checks run in order so the reason describes the first failure; the initial text stays
        /// when the player is missing, seated at a station, the session is transitioning or rope is
        /// short.
        /// </summary>
        public bool CanUse(InteractionController p, int node, out string reason)
        {
            reason = "Carry paid rope in your inventory · 4 m per load.";
            var session = PirateersSessionState.Current;
            if (!p || !ship || session && session.IsTransitioning || p.CurrentStation) return false;
            // A tie in progress becomes unusable once any bundle that gave a reserved metre is
            // dropped or destroyed.
            if (tyingUser.value == p.OwnerId && reservedMetres.Any(i => !i || !p.CarriesItem(i.Physical)))
            { reason = "Keep the rope in your inventory until finished."; return false; }
            // Metres still needed for a loop of four: with two hooks already on the path, at least
            // 2 available units must be carried.
            int ropeNeed = 4 - pathCount.value;
            if (RopeBundles(p).Sum(i => i.AvailableUnits) < ropeNeed) return false;
            if (tyingUser.value.HasValue && tyingUser.value != p.OwnerId) { reason = "Another sailor is tying this rope."; return false; }
            if (!CanChoose(node)) { reason = "Choose a highlighted adjacent hook."; return false; }
            reason = ""; return true;
        }
        public bool CanCut(InteractionController player, int square, out string reason)
        {
            reason = "Hold a paid cutlass to cut this rope.";
            // square must be 0..3 with its occupied bit set, and the player must not be at a
            // station or in a session transition; below, they must also not be swinging or stunned
            // and must hold a valid cutlass.
            if (!player || square < 0 || square >= 4 || (occupied.value & 1 << square) == 0
                || player.CurrentStation || PirateersSessionState.Current && PirateersSessionState.Current.IsTransitioning) return false;
            var combat = player.GetComponent<PirateersDirectionalCombat>();
            if (combat && (combat.ShowingStroke || combat.IsStunned)) return false;
            if (!PirateersSupplies.Valid(player.HeldItem ? player.HeldItem.GetComponent<PirateersItem>() : null,
                PirateersItemKind.Cutlass)) return false;
            reason = ""; return true;
        }
        public void Cut(InteractionController player, int square)
        {
            if (!isServer || !CanCut(player, square, out _)) return;
            // The socket is unlocked first; then the occupant is unsocketed and released.
            var socket = slots[square]; socket.SetLocked(false);
            var item = socket.Occupant;
            if (item)
            {
                item.ServerUnsocket(); socket.ServerRelease(item);
                var body = item.GetComponent<Rigidbody>();
                // A non-kinematic freed load takes the ship's velocity at its position, so it
                // starts moving with the deck instead of from rest.
                if (body && !body.isKinematic) body.linearVelocity = ship.PointVelocity(item.transform.position);
            }
            occupied.value &= ~(1 << square);
        }
        /// <summary>
        /// Adds the node to the selection mask. If PirateersLashingRules.Complete reports a
        /// finished square, the load is lashed; otherwise the node extends the path and one more
        /// metre is reserved.
        /// </summary>
        public void Choose(InteractionController player, int node)
        {
            if (!isServer || !CanUse(player, node, out _)) return;
            int next = selected.value | (1 << node);
            int complete = PirateersLashingRules.Complete(next);
            if (complete >= 0)
            {
                PhysicalItem load = FindLoad(complete);
                if (!load) return;
                // The pose is stored relative to the grid so ApplyPose can keep the snap point on
                // the moving ship every frame.
                loadPositions[complete] = transform.InverseTransformPoint(load.transform.position);
                loadRotations[complete] = Quaternion.Inverse(transform.rotation) * load.transform.rotation;
                ApplyPose(complete);
                // A complete load is attached before any reserved rope item is consumed.
                if (!slots[complete].ServerPlace(load)) return;
                // The final metre is reserved only after placement; if none is left, the placement
                // is reversed so no load stays lashed without its rope.
                if (!ReserveMetre(player))
                {
                    slots[complete].SetLocked(false);
                    load.ServerUnsocket();
                    slots[complete].ServerRelease(load);
                    return;
                }
                // Each reserved metre is charged once. Distinct prevents destroying a bundle twice
                // when it gave several metres, and only emptied bundles are destroyed.
                foreach (var rope in reservedMetres) { rope.reservedRopeMetres.value--; rope.units.value--; }
                foreach (var rope in reservedMetres.Distinct()) if (rope.units.value == 0) rope.DestroyItem();
                // Cleared before ResetPath so reservations that were just consumed are not
                // decremented a second time.
                reservedMetres.Clear();
                slots[complete].SetLocked(true);
                occupied.value |= 1 << complete; ResetPath();
                return;
            }
            if (!ReserveMetre(player)) return;
            worker = player; tyingUser.value = player.OwnerId;
            // pathCount is incremented after the write, so the node goes into the next free slot.
            path[pathCount.value++] = node; selected.value = next; last.value = node;
            lastClick = PirateersWater.Seconds;
        }
        /// <summary>
        /// Picks the free, unheld, paid item in this scene whose centre is closest to the square's
        /// expected centre; cargo must also be accepted, undelivered and off any cleat. With
        /// spacing 1.55, square 3 expects local (0.775, 0.4, 0.775) and accepts x and z within
        /// 0.744 and y between -0.2 and 2.5.
        /// </summary>
        PhysicalItem FindLoad(int square)
        {
            Vector3 expected = new((square % 2 - .5f) * spacing, .4f, (square / 2 - .5f) * spacing);
            PhysicalItem best = null; float bestD = float.PositiveInfinity;
            foreach (var item in PhysicalItem.LiveItems)
            {
                if (!item || item.State != PhysicalItemState.Free || item.HolderCount != 0 || item.gameObject.scene != gameObject.scene
                    || item.GetComponent<OccupiedStation>() is { IsOccupied: true }) continue;
                var persistent = item.GetComponent<PirateersItem>();
                if (persistent && persistent.Unpaid) continue;
                var cargo = item.GetComponent<PirateersCargo>();
                if (cargo && (!cargo.accepted.value || cargo.Delivered || cargo.cleat.value >= 0)) continue;
                var body = item.GetComponent<Rigidbody>();
                // The rigidbody centre of mass is preferred over the pivot, so off-centre models
                // are judged by where their mass sits.
                Vector3 p = transform.InverseTransformPoint(body ? body.worldCenterOfMass : item.transform.position);
                if (Mathf.Abs(p.x - expected.x) > spacing * .48f || Mathf.Abs(p.z - expected.z) > spacing * .48f ||
                    p.y < -.2f || p.y > 2.5f) continue;
                float d = (p - expected).sqrMagnitude;
                if (d < bestD) { bestD = d; best = item; }
            }
            return best;
        }
        void ApplyPose(int s)
        {
            if (!slots[s]) return;
            slots[s].SnapPoint.position = transform.TransformPoint(loadPositions[s]);
            slots[s].SnapPoint.rotation = transform.rotation * loadRotations[s];
        }
        /// <summary>
        /// Takes one metre from the first carried bundle that has units available; returns false
        /// when there is none.
        /// </summary>
        bool ReserveMetre(InteractionController player)
        {
            var rope = RopeBundles(player).FirstOrDefault(i => i.AvailableUnits > 0);
            if (!rope) return false;
            rope.reservedRopeMetres.value++; reservedMetres.Add(rope);
            return true;
        }
        /// <summary>
        /// Returns every outstanding reservation, never going below zero, and clears all path
        /// state, which ends the tie.
        /// </summary>
        void ResetPath()
        {
            foreach (var rope in reservedMetres) if (rope) rope.reservedRopeMetres.value = Math.Max(0, rope.reservedRopeMetres.value - 1);
            reservedMetres.Clear();
            selected.value = 0; last.value = -1; pathCount.value = 0; tyingUser.value = null; worker = null;
        }
        /// <summary>
        /// Any client may call this, but only a request from the current tying user cancels.
        /// </summary>
        [ServerRpc(requireOwnership: false)] void CancelServerRpc(RPCInfo info = default)
        {
            if (isServer && tyingUser.value.HasValue && info.sender == tyingUser.value.Value) ResetPath();
        }
        protected override void OnDespawned()
        {
            // Releases reservations when the grid despawns so bundles are not left holding
            // reserved metres.
            if (isServer) ResetPath();
            base.OnDespawned();
        }
        void Update()
        {
            // The server cancels a tie when the worker lost a reserved bundle, sat at a station,
            // died, or the session is transitioning. It also cancels after 20 seconds without a
            // click, or once the worker is more than 7 m away (49 is 7 squared).
            if (isServer && worker)
            {
                bool lostRope = reservedMetres.Any(i => !i || !worker.CarriesItem(i.Physical));
                if (lostRope || worker.CurrentStation || worker.GetComponent<NetworkPlayer>().IsDead
                    || (PirateersSessionState.Current && PirateersSessionState.Current.IsTransitioning)
                    || PirateersWater.Seconds - lastClick > 20
                    || (worker.transform.position - transform.position).sqrMagnitude > 49f) ResetPath();
            }
            // Covers a tie whose worker object no longer exists.
            if (isServer && tyingUser.value.HasValue && !worker) ResetPath();
            var local = Player.NetworkPlayer.Local ? Player.NetworkPlayer.Local.GetComponent<InteractionController>() : null;
            // The tying player cancels their own tie by pressing release.
            if (local && tyingUser.value == local.OwnerId && local.GetComponent<PirateersHandInput>() is { ReleasePressed: true }) CancelServerRpc();
            // With no local player, HasRope is false, so CanUse below is never reached with null.
            bool highlight = HasRope(local) && (!tyingUser.value.HasValue || tyingUser.value == local.OwnerId);
            for (int i = 0; i < nodes.Length; i++) if (nodes[i] && nodes[i].highlight)
                    nodes[i].highlight.enabled = highlight && CanChoose(i) && CanUse(local, i, out _);
            for (int s = 0; s < 4; s++)
            {
                // Re-snapped every frame so lashed loads follow the grid's current transform.
                if ((occupied.value & (1 << s)) != 0) ApplyPose(s);
                // The server clears the occupied bit when the socket has emptied by some other
                // route.
                if (isServer && (occupied.value & (1 << s)) != 0 && !slots[s].Occupant) occupied.value &= ~(1 << s);
                if (ropes[s])
                {
                    ropes[s].enabled = (occupied.value & (1 << s)) != 0;
                    if (ropes[s].enabled)
                    {
                        // Square s uses lattice nodes c, c+1, c+4 and c+3 as corners; s = 3 gives
                        // c = 4 and nodes 4, 5, 8, 7. The fifth point repeats the first to close
                        // the loop, and all points are raised slightly above the deck.
                        int c = s / 2 * 3 + s % 2;
                        linePoints[0] = nodes[c].transform.position + transform.up*.03f; linePoints[1] = nodes[c + 1].transform.position + transform.up * .03f;
                        linePoints[2] = nodes[c + 4].transform.position + transform.up * .03f; linePoints[3] = nodes[c + 3].transform.position + transform.up * .03f;
                        linePoints[4] = linePoints[0]; ropes[s].SetPositions(linePoints);
                    }
                }
            }
            if (preview)
            {
                preview.enabled = selected.value != 0;
                if (preview.enabled)
                {
                    // Count and indices are clamped to the array bounds: path length 4 and nodes
                    // 0..8.
                    int count = Mathf.Clamp(pathCount.value, 0, 4); preview.positionCount = count;
                    for (int i = 0; i < count; i++) preview.SetPosition(i, nodes[Mathf.Clamp(path[i], 0, 8)].transform.position + transform.up * .035f);
                }
            }
        }
    }
}
