/*
 * Runs an island raid in which the server spawns guards at landing points, keeps a list of its
 * enemies and adds periodic attackers once a living player comes within the activation radius.
 * Breaking two adjacent tower supports starts a timed fall that every peer animates from the
 * synced start time and direction. When the fall ends, the server spawns collapse guards and a
 * treasure. A second class steers a moored ship toward its landing position once a sail is fitted
 * and players are present, slowing it as it nears, then drops anchor.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Interaction;
using Physical;
using PurrNet;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace Pirateers
{
    public static class PirateersTowerRules
    {
        /// <summary>
        /// Checks each support against the next one, wrapping 3 back to 0, and returns the
        /// direction for the first adjacent pair. For example, mask 0b0011 matches at i=0 and gives
        /// back, and 0b1001 matches at i=3 and gives left. Opposite pairs such as 0b0101 never
        /// match.
        /// </summary>
        public static bool TryCollapse(int mask, out Vector3 direction)
        {
            for(int i = 0; i < 4; i++)
                if((mask & (1 << i)) != 0 && (mask & (1 << ((i + 1) % 4))) != 0)
                {
                    direction = i == 0 ? Vector3.back : i == 1 ? Vector3.right : i == 2 ? Vector3.forward : Vector3.left;
                    return true;
                }
            direction = Vector3.zero;
            return false;
        }
    }

    [UnityEngine.Scripting.Preserve]
    public sealed class PirateersIslandEncounter : NetworkBehaviour, Creator.IGameHudPolicy, Gameplay.IRunRestartPolicy
    {
        public static PirateersIslandEncounter Current { get; private set; }
        /// <summary>
        /// Only a standalone encounter registers itself as Current, so an embedded one leaves it
        /// untouched.
        /// </summary>
        void Awake() { if(standalone) Current = this; }
        protected override void OnDestroy() { if(Current == this) Current = null; base.OnDestroy(); }

        public bool SuppressSharedRunHud => true;
        public bool CanRestart => standalone && isServer && isSpawned;
        public bool RequestRestart()
        {
            var flow = FindFirstObjectByType<Creator.SceneFlow>();
            // Returns false without reloading when restart is disallowed or no SceneFlow exists.
            if(!CanRestart || !flow) return false;
            flow.ReloadGameplayAsync(gameObject.scene.name).Forget();
            return true;
        }

        PirateersDirectionalCombatConfig DirectionalSettings => PirateersCombatMode.Directional ? PirateersCombatMode.Current.config : null;
        /// <summary>
        /// Outside directional mode the baseline is used unchanged.
        /// </summary>
        int Count(int baseline) => DirectionalSettings
            ? PirateersDirectionalRules.EnemyCount(baseline, DirectionalSettings.enemyCountMultiplier, PirateersCombatMode.Current.soloEnemyTest.value)
            : baseline;
        int MaximumEnemies => Count(config.maximumEnemies);
        /// <summary>
        /// The multiplier is floored at .05 and the result at .25 seconds. For example, an interval
        /// of 4 with multiplier 2 gives 2s, and with multiplier 0 it gives 4/.05 = 80s.
        /// </summary>
        float SpawnInterval => Mathf.Max(.25f, config.spawnInterval / (DirectionalSettings
            ? Mathf.Max(.05f, DirectionalSettings.enemyCountMultiplier) : 1f));

        public PirateersShip ship;
        public PirateersIslandConfig config;
        public GameObject enemyPrefab;
        public GameObject treasurePrefab;
        public Transform towerVisual;
        public Transform[] landingPoints;
        public bool standalone = true;
        /// <summary>
        /// Bitmask in which bit i marks support index i as broken.
        /// </summary>
        public SyncVar<int> brokenSupports = new(0);
        public SyncVar<bool> collapsing = new();
        public SyncVar<bool> collapsed = new();
        public SyncVar<double> fallStarted = new();
        public SyncVar<Vector3> fallDirection = new();
        public struct EnemyEntry : PurrNet.Packing.IPurrEquatable<EnemyEntry>, PurrNet.Packing.IDuplicate<EnemyEntry>
        {
            /// <summary>
            /// A deadAt of 0 means the death has not been recorded yet.
            /// </summary>
            public PirateersEnemyActor actor; public NetworkHealth health; public double deadAt;
            public bool PurrEquals(EnemyEntry other) => PurrNet.Packing.PurrEquality<PirateersEnemyActor>.Equals(other.actor, actor) &&
                PurrNet.Packing.PurrEquality<NetworkHealth>.Equals(other.health, health) && other.deadAt == deadAt;
            public EnemyEntry Duplicate() { var copy = this; copy.actor = PurrNet.Packing.PurrCopy<PirateersEnemyActor>.Duplicate(ref actor); copy.health = PurrNet.Packing.PurrCopy<NetworkHealth>.Duplicate(ref health); return copy; }
        }
        readonly List<EnemyEntry> enemies = new(48);
        double nextSpawn, nextMaintenance;
        bool active, guardsInitialized;
        int sequence;

        protected override void OnSpawned()
        {
            if(!isServer || !config) return;
            // Clearing the flag makes the next server Update spawn the initial guards.
            guardsInitialized = false;
        }
        public void BreakSupport(int index)
        {
            // Calls are ignored once the fall has begun, and for indices outside 0..3. Breaking an
            // already broken support leaves the mask unchanged.
            if(!isServer || !isSpawned || collapsing.value || index < 0 || index > 3) return;
            brokenSupports.value |= 1 << index;
            if(PirateersTowerRules.TryCollapse(brokenSupports.value, out var direction))
            {
                // The fall start time is synced so clients compute the same fall progress.
                fallDirection.value = direction; fallStarted.value = PirateersWater.Seconds; collapsing.value = true;
            }
        }
        void Update()
        {
            if(!isSpawned || !config) return;
            var now = PirateersWater.Seconds;
            if(towerVisual)
            {
                towerVisual.gameObject.SetActive(!collapsed.value);
                if(collapsing.value)
                {
                    // Eases from 0 to 1 over fallDuration (at least .5s) and tips the tower 90°
                    // about the horizontal axis perpendicular to the fall direction.
                    var progress = Mathf.SmoothStep(0, 1, Mathf.Clamp01((float)(now - fallStarted.value) / Mathf.Max(.5f, config.fallDuration)));
                    towerVisual.localRotation = Quaternion.AngleAxis(90 * progress, Vector3.Cross(Vector3.up, fallDirection.value));
                }
            }
            if(!isServer) return;
            if(!guardsInitialized)
            {
                guardsInitialized = true;
                // The initial count is capped at MaximumEnemies, and SpawnEnemy checks that cap
                // again.
                for(int i = 0; i < Mathf.Min(Count(config.initialGuards), MaximumEnemies); i++) SpawnEnemy(false);
                nextSpawn = now + SpawnInterval;
            }
            // Collapse completion is checked every frame, outside the 0.25s maintenance throttle.
            if(collapsing.value && !collapsed.value && now - fallStarted.value >= Mathf.Max(.5f, config.fallDuration))
            {
                // Corpses are cleared at once to free slots under MaximumEnemies before the
                // collapse guards spawn.
                collapsed.value = true; RemoveCorpses(now, true);
                for(int i = 0; i < Count(config.collapseGuards) && enemies.Count < MaximumEnemies; i++) SpawnEnemy(false);
                if(treasurePrefab)
                {
                    var treasure = UnityProxy.Instantiate(treasurePrefab, transform.position + Vector3.up * 1.2f, Quaternion.identity);
                    // The treasure is moved into the encounter's scene before it is
                    // network-spawned.
                    SceneManager.MoveGameObjectToScene(treasure, gameObject.scene); networkManager.Spawn(treasure);
                }
            }
            if(now < nextMaintenance) return;
            nextMaintenance = now + .25;
            RemoveCorpses(now, false);
            // Activation latches and is never reset here.
            if(!active)
                foreach(var player in Player.NetworkPlayer.LivePlayers)
                    if(player && !player.IsDead && player.IsPlayableRole && (player.transform.position - transform.position).sqrMagnitude < config.activationRadius * config.activationRadius)
                    { active = true; nextSpawn = now + SpawnInterval; break; }
            // Reserves room for the collapse guards so periodic spawns cannot fill it. For
            // example, max 12, collapse guards 4 and periodic limit 10 give min(10, 8) = 8. In the
            // solo test nothing is reserved.
            int guards = DirectionalSettings && PirateersCombatMode.Current.soloEnemyTest.value
                ? 0 : Count(config.collapseGuards);
            int periodicLimit = Mathf.Max(0, Mathf.Min(Count(config.periodicEnemyLimit),
                MaximumEnemies - guards));
            if(active && !collapsing.value && now >= nextSpawn)
            {
                // The timer advances even when the limit is reached, so the next attempt waits a
                // full interval.
                nextSpawn = now + SpawnInterval;
                if(enemies.Count < periodicLimit) SpawnEnemy(true);
            }
        }
        void RemoveCorpses(double now, bool immediate)
        {
            // Iterating backwards lets RemoveAt run without skipping entries.
            for(int i = enemies.Count - 1; i >= 0; i--)
            {
                var entry = enemies[i];
                // Entries whose actor is already destroyed are dropped without despawning.
                if(!entry.actor) { enemies.RemoveAt(i); }
                else if(entry.health && entry.health.IsDead)
                {
                    // EnemyEntry is a struct, so the stamped copy must be written back into the
                    // list.
                    if(entry.deadAt == 0) { entry.deadAt = now; enemies[i] = entry; }
                    // Corpse lifetime is floored at one second, and immediate removal ignores it.
                    if(immediate || now - entry.deadAt >= Mathf.Max(1, config.corpseLifetime)) { entry.actor.Despawn(); enemies.RemoveAt(i); }
                }
            }
        }
        void SpawnEnemy(bool falling)
        {
            if(!enemyPrefab || landingPoints == null || landingPoints.Length == 0 || enemies.Count >= MaximumEnemies) return;
            // Landing points are used round-robin. A null point skips this spawn but still
            // consumes its turn.
            var point = landingPoints[sequence++ % landingPoints.Length]; if(!point) return;
            // Gives up if no navmesh lies within 2 units of the landing point.
            if(!NavMesh.SamplePosition(point.position, out var hit, 2, NavMesh.AllAreas)) return;
            var radial = Vector3.ProjectOnPlane(hit.position - transform.position, Vector3.up).normalized;
            // Falling enemies start 7 units up and 2.6 units out from the tower centre, along the
            // horizontal line toward their landing point.
            var position = falling ? transform.position + radial * 2.6f + Vector3.up * 7 : hit.position;
            var instance = UnityProxy.Instantiate(enemyPrefab, position, Quaternion.identity);
            SceneManager.MoveGameObjectToScene(instance, gameObject.scene);
            var enemy = instance.GetComponent<PirateersEnemyActor>();
            // A prefab without the actor is destroyed locally and never network-spawned.
            if(!enemy) { UnityProxy.Destroy(instance); Debug.LogError("Island enemy prefab has no PirateersEnemyActor", this); return; }
            enemy.islandConfig = config; enemy.fallingFromTower = falling; enemy.landingPoint = hit.position;
            networkManager.Spawn(instance); enemies.Add(new EnemyEntry { actor = enemy, health = instance.GetComponent<NetworkHealth>() });
        }
        protected override void OnDespawned()
        {
            // Only the server despawns enemies that are still spawned. Every peer clears its list
            // and re-arms the guard spawn.
            if(isServer) for(int i = enemies.Count - 1; i >= 0; i--) if(enemies[i].actor && enemies[i].actor.isSpawned) enemies[i].actor.Despawn();
            enemies.Clear(); guardsInitialized = false; base.OnDespawned();
        }
        void OnGUI()
        {
            if(!standalone || !Player.NetworkPlayer.Local) return;
            // Only the local player of a standalone encounter sees this HUD box.
            GUI.Box(new Rect(16, 16, 530, 70), collapsed.value
                ? "Tower down! Carry the treasure to the ship."
                : "ISLAND RAID · Prepare your weapons on the ship\nBreak two adjacent tower supports. Opposite supports do not topple the tower.");
        }
    }

    public sealed class PirateersIslandMooredShip : MonoBehaviour
    {
        public bool sailToIsland;
        public Vector3 landingPosition = new(-4.8f, 0, 0);
        [Min(.1f)] public float approachSpeed = 2.5f;
        [Min(.25f)] public float arrivalDistance = 1;
        double crewReadyAt = -1;
        PirateersShip ship;
        bool started, arrived;
        public bool CanSail => sailToIsland && started && !arrived;
        public float SpeedLimit => ApproachSpeed(transform.position, landingPosition,
            approachSpeed, arrivalDistance);
        /// <summary>
        /// Speed allowed is the square root of twice the horizontal distance left beyond
        /// stopDistance, capped by maximum (floored at .1). For example, 5.5m away with stop 1
        /// gives sqrt(9) = 3, capped to 2.5; 1.5m away gives sqrt(1) = 1. Inside stopDistance it
        /// returns 0.
        /// </summary>
        public static float ApproachSpeed(Vector3 position, Vector3 destination,
            float maximum, float stopDistance)
        {
            float remaining = Mathf.Max(0, Vector3.ProjectOnPlane(destination - position, Vector3.up)
                .magnitude - stopDistance);
            float brakingSpeed = Mathf.Sqrt(2 * remaining);
            return Mathf.Min(Mathf.Max(.1f, maximum), brakingSpeed);
        }
        void Awake()
        {
            ship = GetComponent<PirateersShip>();
            // A ship that is not meant to sail stays frozen.
            if(ship) ship.Frozen = !sailToIsland;
        }
        void Update()
        {
            // Runs only on the server and stops for good after arrival.
            if(!sailToIsland || !ship || !ship.isSpawned || !ship.isServer || arrived) return;
            if(!started)
            {
                var rig = ship.GetComponent<PirateersEquipmentRig>();
                if(!rig || !rig.HasSail || Player.NetworkPlayer.LivePlayers.Count == 0) return;
                // Waits one second after a sail and players are first present before departing.
                if(crewReadyAt < 0) crewReadyAt = PirateersWater.Seconds + 1;
                if(PirateersWater.Seconds < crewReadyAt) return;
                // Sets full sail, raises the anchor and ties the rope before steering begins.
                ship.sail.value = 1; ship.anchor.value = false;
                var rope = ship.GetComponentInChildren<PirateersSailRope>(); if(rope) rope.TieForHub();
                started = true;
            }
            var offset = Vector3.ProjectOnPlane(landingPosition - transform.position, Vector3.up);
            // Arrival latches, centres the helm and drops anchor.
            if(offset.magnitude <= arrivalDistance) { arrived = true; ship.Steering = 0; ship.anchor.value = true; return; }
            // Steering scales with heading error and saturates at 15°. For example, 7.5° off gives
            // 0.5.
            ship.Steering = Mathf.Clamp(Vector3.SignedAngle(transform.forward, offset, Vector3.up) / 15, -1, 1);
        }
    }
}
