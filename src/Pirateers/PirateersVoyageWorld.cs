/*
 * Spawns and tracks the server-side contents of each voyage: island treasure, shore guards, island
 * encounters and enemy ships with their crew and cargo. A layout is found in the loaded
 * environment scene and applied with a seed, and the seed is synced so that every peer reapplies
 * the same arrangement each frame. When no layout is prepared, positions come from
 * PirateersNavigationRules instead. Update populates the world once per transition id while
 * sailing and clears tracked encounters when a transition starts. At Nassau it also respawns
 * missing navigation tools about once per second.
 */
using System.Linq;
using PurrNet;
using UnityEngine;

namespace Pirateers
{
    public sealed class PirateersVoyageWorld : NetworkBehaviour
    {
        public GameObject[] navigationPrefabs;
        public GameObject treasurePrefab;
        public GameObject enemyShipPrefab;
        public GameObject enemyActorPrefab;
        public PirateersItemDefinition powderSupply;
        public PirateersItemDefinition ballSupply;
        /// <summary>
        /// Seed last passed to Apply by the server; it is written before layoutPrepared becomes
        /// true, so peers never reapply an old seed under a fresh flag.
        /// </summary>
        public SyncVar<int> layoutSeed = new();
        public SyncVar<bool> layoutPrepared = new();
        /// <summary>
        /// Server-side tracking lists, emptied by ClearEncounters; cafes holds every placement
        /// object that carries a PirateersIslandEncounter.
        /// </summary>
        private readonly System.Collections.Generic.List<PirateersEnemyShip> enemies = new();
        private readonly System.Collections.Generic.List<PirateersEnemyActor> guards = new();
        private readonly System.Collections.Generic.List<PirateersIslandEncounter> cafes = new();
        /// <summary>
        /// Transition id already populated; starting at -1 lets the first sailing transition
        /// trigger PopulateIslandContents and PopulateEncounters exactly once.
        /// </summary>
        private int populatedTransition = -1;
        /// <summary>
        /// Time before which the Nassau starter tool check is skipped, giving at most one check per
        /// second.
        /// </summary>
        private float nextStarterToolCheck;
        private PirateersVoyageLayout layout;
        /// <summary>
        /// Scene the cached layout was found in; a different environment scene forces a fresh
        /// search.
        /// </summary>
        private UnityEngine.SceneManagement.Scene layoutScene;

        public PirateersVoyageLayout Layout
        {
            get
            {
                var state = PirateersSessionState.Current;
                // No session or no environment name means there is no layout to use, and callers
                // fall back to the navigation rules.
                if (!state || string.IsNullOrEmpty(state.environment.value)) return null;
                var scene = UnityEngine.SceneManagement.SceneManager.GetSceneByName(state.environment.value);
                if (!scene.isLoaded) return null;
                // The search runs only when the scene changes, so a scene without a layout keeps a
                // cached null until the environment switches.
                if (layoutScene != scene)
                {
                    layoutScene = scene;
                    layout = scene.GetRootGameObjects().SelectMany(g => g.GetComponentsInChildren<PirateersVoyageLayout>()).FirstOrDefault();
                }
                return layout;
            }
        }

        /// <summary>
        /// Server only: derives the seed, applies the layout and publishes both seed and flag.
        /// </summary>
        public void PrepareLayout()
        {
            if (!isServer) return;
            // Cleared first so that, if no layout is found, every peer uses the fallback
            // positions.
            layoutPrepared.value = false;
            var selected = Layout;
            if (!selected) return;
            var state = PirateersSessionState.Current;
            // Board seed XOR transition id times 7919, e.g. seed 1000 and transition 2 give 1000 ^
            // 15838 = 15926; with no board the seed is just 15838.
            var seed = (state.Board ? state.Board.seed.value : 0) ^ (state.transitionId.value * 7919);
            selected.Apply(seed);
            layoutSeed.value = seed;
            layoutPrepared.value = true;
        }

        /// <summary>
        /// Aboard picks the berth point for the ship, otherwise the shore position; without a
        /// prepared layout the rules compute it from destinationDistance.
        /// </summary>
        public Vector3 DeliveryTarget(bool aboard)
        {
            var placement = layoutPrepared.value && Layout ? Layout.Delivery : null;
            if (placement == null) return PirateersNavigationRules.DeliveryTarget(PirateersSessionState.Current.config.destinationDistance, aboard);
            return aboard ? placement.Berth : placement.Position;
        }

        public bool InDeliveryArea(Vector3 p)
        {
            var placement = layoutPrepared.value && Layout ? Layout.Delivery : null;
            return placement == null ? PirateersNavigationRules.InReceivingArea(p, PirateersSessionState.Current.config.destinationDistance) : placement.Contains(p);
        }

        /// <summary>
        /// Compares only x and z with the berth point, so a ship within 35 units horizontally
        /// counts as arrived at any height.
        /// </summary>
        public bool AtDestination(Vector3 p) => Vector2.Distance(new Vector2(p.x, p.z), new Vector2(DeliveryTarget(true).x, DeliveryTarget(true).z)) < 35f;

        /// <summary>
        /// Candidates are the layout's treasure placements or the rule detours lifted to y 0; the
        /// one with the smallest squared distance wins, and with no candidates the shore delivery
        /// point is returned.
        /// </summary>
        public Vector3 NearestTreasure(Vector3 origin) => (layoutPrepared.value && Layout
            ? Layout.Placements.Where(p => p.content.kind == PirateersVoyageContentKind.Treasure).Select(p => p.Position)
            : PirateersNavigationRules.Detours.Select(p => new Vector3(p.x, 0, p.y)))
            .OrderBy(p => (p - origin).sqrMagnitude).DefaultIfEmpty(DeliveryTarget(false)).First();

        private void Update()
        {
            var state = PirateersSessionState.Current;
            // Reapplied every frame on every peer outside transitions so clients match the
            // server's seeded layout.
            if (layoutPrepared.value && state && !state.IsTransitioning && Layout) Layout.Apply(layoutSeed.value);
            // Tracked encounters are removed as soon as a transition starts, once per transition,
            // since the lists are empty afterwards.
            if (isServer && isSpawned && state && state.IsTransitioning && enemies.Count + guards.Count + cafes.Count > 0) ClearEncounters();
            if (isServer && isSpawned && state && state.phase.value == PirateersPhase.Sailing && !state.IsTransitioning && populatedTransition != state.transitionId.value)
            {
                populatedTransition = state.transitionId.value;
                // A layout that was not ready at PrepareLayout time is prepared here, before
                // contents read layoutPrepared.
                if (Layout && !layoutPrepared.value) PrepareLayout();
                PopulateIslandContents(state);
                PopulateEncounters(state);
            }
            if (!isServer || !isSpawned || !state || state.phase.value != PirateersPhase.AtNassau || state.IsTransitioning || Time.time < nextStarterToolCheck) return;
            nextStarterToolCheck = Time.time + 1f;
            if (navigationPrefabs == null) return;
            for (var i = 0; i < navigationPrefabs.Length; i++)
            {
                var model = navigationPrefabs[i];
                var item = model ? model.GetComponent<PirateersItem>() : null;
                // A tool is skipped when any live item in this scene already has its definition,
                // so each definition has at most one copy in play.
                if (!item || !item.definition || PirateersItem.Live.Any(x => x && x.gameObject.scene == gameObject.scene && x.definition == item.definition))
                    continue;
                // Tools line up along x from 10.5 in steps of 0.8, e.g. the third prefab lands at
                // x 12.1.
                var o = UnityEngine.Object.Instantiate(model, new(10.5f + i * .8f, 1.05f, -1), Quaternion.identity);
                UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(o, gameObject.scene);
                networkManager.Spawn(o); o.GetComponent<PirateersItem>().purchased.value = true;
            }
        }

        private void PopulateIslandContents(PirateersSessionState state)
        {
            // Same seed as the layout when prepared, so treasure values repeat for a given layout
            // seed.
            var random = new System.Random(layoutPrepared.value ? layoutSeed.value : state.transitionId.value);
            if (layoutPrepared.value && Layout)
            {
                foreach (var placement in Layout.Placements)
                {
                    var content = placement.content;
                    // Delivery and landmark placements are markers only and spawn nothing.
                    if (content.kind == PirateersVoyageContentKind.Delivery || content.kind == PirateersVoyageContentKind.Landmark) continue;
                    var o = UnityEngine.Object.Instantiate(content.prefab, placement.Position, placement.Rotation);
                    UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(o, gameObject.scene);
                    networkManager.Spawn(o);
                    // Max keeps the upper bound at or above the minimum, and the +1 makes the
                    // maximum inclusive, e.g. 20..20 gives random.Next(20, 21) and always 20.
                    if (content.kind == PirateersVoyageContentKind.Treasure) { o.GetComponent<PirateersLoot>().value.value = random.Next(content.minimumValue, Mathf.Max(content.minimumValue, content.maximumValue) + 1); o.GetComponent<PirateersItem>().purchased.value = true; }
                    if (o.TryGetComponent(out PirateersIslandEncounter encounter)) cafes.Add(encounter);
                    // Guards alternate sides and step outward in the placement's frame: i 0 to 3
                    // sit at x -3, 3, -4, 4, all 2 units forward.
                    if (enemyActorPrefab)
                        for (var i = 0; i < content.guards; i++) guards.Add(Actor(placement.Position + placement.Rotation * new Vector3((i % 2 == 0 ? -1 : 1) * (3 + i / 2), 0, 2), null));
                }
                return;
            }
            // Fallback: every detour gets one treasure worth 15 to 30 at height 2 and two guards 4
            // units either side.
            foreach (var p in PirateersNavigationRules.Detours)
            {
                if (treasurePrefab)
                {
                    var t = UnityEngine.Object.Instantiate(treasurePrefab, new(p.x, 2, p.y), Quaternion.identity);
                    UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(t, gameObject.scene);
                    networkManager.Spawn(t); t.GetComponent<PirateersLoot>().value.value = random.Next(15, 31); t.GetComponent<PirateersItem>().purchased.value = true;
                }
                if (enemyActorPrefab)
                    for (var i = 0; i < 2; i++)
                        guards.Add(Actor(new(p.x + (i == 0 ? -4 : 4), 2, p.y), null));
            }
        }

        private void PopulateEncounters(PirateersSessionState state)
        {
            // Ship encounters need all four references; without them no ships appear.
            if (!enemyShipPrefab || !enemyActorPrefab || !powderSupply || !ballSupply) return;
            // Board seed, or the transition id when there is no board, mixed with a fixed constant
            // so faction rolls differ from the layout seed.
            var random = new System.Random((state.Board ? state.Board.seed.value : populatedTransition) ^ 0x6FA9);
            // With board selection 0 in run period 0 there is a single Harbourguard ship instead
            // of two random-faction ships.
            bool finalHarbourPressure = state.Board && state.Board.selected.value == 0 && state.Run && state.Run.period.value == 0;
            for (int count = finalHarbourPressure ? 1 : 2, i = 0; i < count; i++)
            {
                // First ship at (-145, 0, 330) facing 40 degrees, second at (140, 0, 600) facing
                // -40 degrees.
                var o = UnityEngine.Object.Instantiate(enemyShipPrefab, new(i == 0 ? -145 : 140, 0, i == 0 ? 330 : 600), Quaternion.Euler(0, i == 0 ? 40 : -40, 0));
                UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(o, gameObject.scene);
                // Faction is set before Spawn; random.Next(4) yields enum values 0 to 3.
                var enemy = o.GetComponent<PirateersEnemyShip>(); enemy.SetFaction(finalHarbourPressure ? PirateersEnemyFaction.Harbourguard : (PirateersEnemyFaction)random.Next(4));
                networkManager.Spawn(o); enemies.Add(enemy);
                var ship = o.GetComponent<PirateersShip>();
                // Three crew go to fixed cabin points in the ship's local frame: seats 0 and 1
                // at z -2, and seat 2 at z 2.8. Each crew member is bound to its ship through
                // SpawnVessel.
                for (var seat = 0; seat < 3; seat++) { var cabin = ship.transform.TransformPoint(new(seat == 1 ? .8f : seat == 0 ? -.8f : 0, .9f, seat == 2 ? 2.8f : -2)); var crew = Actor(cabin, ship); enemy.crew.Add(crew); }
                // Profile matching the faction supplies ammunition and cargo value, defaulting to
                // 3 units and 35 when absent.
                var profile = enemy.profiles?.FirstOrDefault(p => p && p.faction == enemy.faction.value);
                var ammunition = profile ? profile.ammunition : 3;
                enemy.merchandise.Add(SpawnSupply(powderSupply, ship, new(-0.7f, 1.3f, 0), ammunition));
                enemy.merchandise.Add(SpawnSupply(ballSupply, ship, new(0.7f, 1.3f, 0), ammunition));
                if (!treasurePrefab) continue;
                var t = UnityEngine.Object.Instantiate(treasurePrefab, ship.transform.TransformPoint(new(0, 1.4f, 2)), ship.transform.rotation);
                UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(t, gameObject.scene);
                // Loot flags and value are set before Spawn, unlike the island treasure, which is
                // set after.
                t.GetComponent<PirateersLoot>().enemyMerchandise.value = true; t.GetComponent<PirateersLoot>().value.value = profile ? profile.merchandiseValue : 35;
                networkManager.Spawn(t); t.GetComponent<PirateersItem>().purchased.value = true; enemy.merchandise.Add(t.GetComponent<PirateersItem>());
            }
        }

        /// <summary>
        /// SpawnVessel is assigned before Spawn; shore guards pass null.
        /// </summary>
        private PirateersEnemyActor Actor(Vector3 position, PirateersShip ship)
        {
            var o = UnityEngine.Object.Instantiate(enemyActorPrefab, position, Quaternion.identity); UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(o, gameObject.scene);
            var actor = o.GetComponent<PirateersEnemyActor>(); actor.SpawnVessel = ship; networkManager.Spawn(o); return actor;
        }

        /// <summary>
        /// Places a supply at a local offset on the ship, marks it purchased and sets its unit
        /// count.
        /// </summary>
        private PirateersItem SpawnSupply(PirateersItemDefinition definition, PirateersShip ship, Vector3 local, int units)
        {
            var o = UnityEngine.Object.Instantiate(definition.prefab, ship.transform.TransformPoint(local), ship.transform.rotation);
            UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(o, gameObject.scene);
            networkManager.Spawn(o);
            var item = o.GetComponent<PirateersItem>();
            item.purchased.value = true; item.units.value = units;
            return item;
        }

        /// <summary>
        /// Ships go through their own Clear while guards and encounters are despawned; entries
        /// already destroyed or unspawned are skipped, and the lists are emptied either way.
        /// </summary>
        public void ClearEncounters()
        {
            if (!isServer) return;
            foreach (var enemy in enemies.ToArray()) if (enemy && enemy.isSpawned) enemy.Clear();
            enemies.Clear();
            foreach (var actor in guards.ToArray()) if (actor && actor.isSpawned) actor.Despawn();
            guards.Clear();
            foreach (var encounter in cafes.ToArray()) if (encounter && encounter.isSpawned) encounter.Despawn();
            cafes.Clear();
        }
    }
}
