/*
 * Decides, for an integer seed, which islands under this object carry each voyage content, then
 * spawns landmark visuals and moves the delivery dock to match. Content assets declare a kind and
 * how many islands they need, and each island lists the sites it allows for each content. Select
 * checks the whole setup, then draws islands and sites for each content from its own random
 * stream, so the same seed, contents and active islands give the same layout. Apply calls Select,
 * swaps the landmark visuals, repositions the dock and skips a repeat of the seed it last applied.
 */
using PurrNet;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Pirateers
{
    public enum PirateersVoyageContentKind { Delivery, Treasure, Landmark, Cafe }
    [CreateAssetMenu(menuName = "Pirateers/Voyage content")]
    public sealed class PirateersVoyageContent : ScriptableObject
    {
        [Tooltip("Unique stable key. Renaming the asset does not change its selection seed.")] public string id;
        public PirateersVoyageContentKind kind;
        [Tooltip("Network prefab for treasure/cafe; plain visual prefab for a landmark. Delivery uses the scene dock.")]
        public GameObject prefab;
        /// <summary>
        /// Select requires exactly 1 for delivery content and skips content at 0; the Min attribute
        /// only limits the inspector, so Select still rejects negative values.
        /// </summary>
        [Min(0), Tooltip("How many distinct eligible islands receive this content each voyage.")] public int islandCount = 1;
        [Min(0)] public int guards = 2;
        [Min(0)] public int minimumValue = 15;
        [Min(0)] public int maximumValue = 30;
    }
    public static class PirateersVoyageEntry
    {
        public static readonly Vector3 Position = Vector3.zero;
        public static readonly Quaternion Rotation = Quaternion.identity;
    }
    [DisallowMultipleComponent]
    public sealed class PirateersVoyageIsland : MonoBehaviour
    {
        [Serializable]
        public sealed class Site
        {
            public PirateersVoyageContent content;
            [Tooltip("Actual placement point. Its forward direction controls the prefab/dock orientation.")] public Transform point;
            [Tooltip("Delivery only: safe ship approach point.")] public Transform berth;
            [Tooltip("Delivery only: receiving volume, oriented with the placement point.")]
            public Vector3 receivingSize = new(7.5f, 3.6f, 12f);
        }
        [Tooltip("Unique stable island key; keep it when moving the island.")] public string id;
        public string displayName;
        [Tooltip("Add an entry only for content allowed on this island. Multiple points allow random placement within the island.")]
        public Site[] sites = Array.Empty<Site>();
        /// <summary>
        /// Delivery sites draw cyan with their receiving box, other sites draw yellow, and each
        /// draws a 2-unit line along the point's forward direction.
        /// </summary>
        void OnDrawGizmosSelected()
        {
            if (sites == null) return;
            foreach (var site in sites)
            {
                if (site == null || !site.point) continue;
                Gizmos.color = site.content && site.content.kind == PirateersVoyageContentKind.Delivery ? Color.cyan : Color.yellow;
                Gizmos.DrawWireSphere(site.point.position, .7f); Gizmos.DrawLine(site.point.position, site.point.position + site.point.forward * 2);
                if (site.content && site.content.kind == PirateersVoyageContentKind.Delivery)
                {
                    // The gizmo matrix is saved and restored so that only the receiving box is
                    // drawn in the point's rotated frame.
                    var m = Gizmos.matrix; Gizmos.matrix = Matrix4x4.TRS(site.point.position, site.point.rotation, Vector3.one);
                    Gizmos.DrawWireCube(Vector3.zero, site.receivingSize); Gizmos.matrix = m;
                }
                if (site.berth) { Gizmos.color = Color.blue; Gizmos.DrawWireSphere(site.berth.position, 2); }
            }
        }
    }
    public sealed class PirateersVoyageLayout : MonoBehaviour
    {
        public PirateersVoyageContent[] contents = Array.Empty<PirateersVoyageContent>();
        public Transform deliveryDock;
        Placement[] placements = Array.Empty<Placement>();
        /// <summary>
        /// The applied flag keeps seed 0 from counting as already applied before the first Apply.
        /// </summary>
        int appliedSeed; bool applied;
        /// <summary>
        /// Landmark instances spawned by the last Apply, destroyed when another seed is applied.
        /// </summary>
        readonly List<GameObject> visuals = new();
        public IReadOnlyList<Placement> Placements => placements;
        /// <summary>
        /// Null before the first Apply; after it there is exactly one delivery placement, because
        /// Select enforces a single delivery content with one island.
        /// </summary>
        public Placement Delivery => placements.FirstOrDefault(p => p.content.kind == PirateersVoyageContentKind.Delivery);
        /// <summary>
        /// Contains moves the world point into the site's local frame and tests it against a box
        /// centred there; with size (7.5, 3.6, 12) and no rotation, a point 5.9 ahead of the site
        /// is inside and one 6.1 ahead is outside.
        /// </summary>
        public sealed class Placement { public PirateersVoyageIsland island; public PirateersVoyageIsland.Site site; public PirateersVoyageContent content => site.content; public Vector3 Position => site.point.position; public Quaternion Rotation => site.point.rotation; public Vector3 Berth => site.berth.position; public bool Contains(Vector3 world) => new Bounds(Vector3.zero, site.receivingSize).Contains(Quaternion.Inverse(Rotation) * (world - Position)); }
        public void Apply(int seed)
        {
            // Repeated calls with the same seed keep the existing placements and visuals.
            if (applied && appliedSeed == seed) return;
            var islands = GetComponentsInChildren<PirateersVoyageIsland>(false);
            var selected = Select(contents, islands, seed);
            var selectedDock = selected.FirstOrDefault(p => p.content.kind == PirateersVoyageContentKind.Delivery);
            // Select and this check both run before any visual is destroyed, so a bad
            // configuration throws and leaves the previous layout in place.
            if (selectedDock != null && !deliveryDock) throw new InvalidOperationException("Voyage layout is missing its delivery dock group.");
            foreach (var visual in visuals) if (visual) UnityProxy.Destroy(visual);
            visuals.Clear();
            // Placements and seed are committed only after all validation has passed.
            placements = selected; appliedSeed = seed; applied = true;
            // Treasure and cafe placements spawn nothing here; only landmark prefabs are spawned,
            // as children at their site's pose.
            foreach (var placement in placements) if (placement.content.kind == PirateersVoyageContentKind.Landmark)
            {
                var visual = UnityProxy.Instantiate(placement.content.prefab, placement.Position, placement.Rotation, transform);
                visuals.Add(visual);
            }
            // The dock is moved instead of spawned, so it keeps its identity across seeds.
            if (selectedDock != null) deliveryDock.SetPositionAndRotation(selectedDock.Position, selectedDock.Rotation);
        }
        public static Placement[] Select(PirateersVoyageContent[] contents, IEnumerable<PirateersVoyageIsland> source, int seed)
        {
            // Sorting by ordinal id makes the result independent of hierarchy order and culture.
            var islands = source.Where(i => i && i.isActiveAndEnabled).OrderBy(i => i.id, StringComparer.Ordinal).ToArray();
            if (islands.Any(i => string.IsNullOrWhiteSpace(i.id)) || islands.Select(i => i.id).Distinct().Count() != islands.Length) throw new InvalidOperationException("Voyage islands need unique nonempty IDs.");
            if (contents == null || contents.Any(c => !c || string.IsNullOrWhiteSpace(c.id)) || contents.Select(c => c.id).Distinct().Count() != contents.Length) throw new InvalidOperationException("Voyage contents need unique nonempty IDs.");
            // Exactly one delivery content must exist, and its island count must be 1.
            if (contents.Count(c => c.kind == PirateersVoyageContentKind.Delivery && c.islandCount == 1) != 1 || contents.Any(c => c.kind == PirateersVoyageContentKind.Delivery && c.islandCount != 1)) throw new InvalidOperationException("Configure exactly one delivery content with island count 1.");
            var result = new List<Placement>();
            // Each content gets its own random stream, so this order only fixes the order of the
            // result array.
            foreach (var content in contents.OrderBy(c => c.id, StringComparer.Ordinal))
            {
                if (content.islandCount < 0) throw new InvalidOperationException("Negative content count: " + content.name);
                // Delivery content needs no prefab because it uses the scene dock.
                if (content.kind != PirateersVoyageContentKind.Delivery && content.islandCount > 0 && (!content.prefab)) throw new InvalidOperationException("Missing prefab: " + content.name);
                if (content.islandCount > 0 && content.kind == PirateersVoyageContentKind.Treasure && (!content.prefab.GetComponent<PirateersLoot>() || !content.prefab.GetComponent<PirateersItem>())) throw new InvalidOperationException("Treasure prefab needs loot and item identity: " + content.name);
                if (content.islandCount > 0 && content.kind == PirateersVoyageContentKind.Cafe && (!content.prefab.TryGetComponent<PirateersIslandEncounter>(out var shop) || shop.standalone)) throw new InvalidOperationException("Cafe needs a voyage encounter prefab: " + content.name);
                // Landmarks are spawned as plain local objects, so a prefab holding any
                // NetworkBehaviour, even on an inactive child, is rejected.
                if (content.islandCount > 0 && content.kind == PirateersVoyageContentKind.Landmark && content.prefab.GetComponentsInChildren<NetworkBehaviour>(true).Length != 0) throw new InvalidOperationException("Landmark must be a plain visual prefab: " + content.name);
                // An island is eligible if it has at least one site for this content with a
                // placement point.
                var available = islands.Where(i => i.sites != null && i.sites.Any(s => s != null && s.content == content && s.point)).ToList();
                if (available.Count < content.islandCount) throw new InvalidOperationException(content.name + " requests " + content.islandCount + " islands but only " + available.Count + " are eligible.");
                // Mixing the seed with the id hash lets content be added, removed or recounted
                // without changing where other contents land.
                var stream = new System.Random(seed ^ StableHash(content.id));
                for (var picked = 0; picked < content.islandCount; picked++)
                {
                    var i = stream.Next(available.Count);
                    // Removing the picked island keeps one content's islands distinct.
                    var island = available[i]; available.RemoveAt(i);
                    var choices = island.sites.Where(s => s != null && s.content == content && s.point).ToArray();
                    // When an island has several matching sites, one is drawn from the same
                    // stream.
                    var site = choices[stream.Next(choices.Length)];
                    // Only the site actually picked is checked for a berth and a positive volume.
                    if (content.kind == PirateersVoyageContentKind.Delivery && (!site.berth || site.receivingSize.x <= 0 || site.receivingSize.y <= 0 || site.receivingSize.z <= 0)) throw new InvalidOperationException("Delivery needs a berth and positive receiving volume on " + island.name);
                    result.Add(new Placement { island = island, site = site });
                }
            }
            return result.ToArray();
        }
        /// <summary>
        /// A fixed 31-multiplier hash with unchecked overflow, used because string.GetHashCode can
        /// differ between processes; for "ab" it gives 17*31+97 = 624, then 624*31+98 = 19442.
        /// </summary>
        static int StableHash(string value) { unchecked { int hash = 17; foreach (var ch in value) hash = hash * 31 + ch; return hash; } }
    }
}
