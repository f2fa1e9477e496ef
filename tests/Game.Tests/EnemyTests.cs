/*
 * Enemy scenarios after a standard departure: island guards that approach, shoot and fight the
 * player, a pirate knocked down who recovers, an enemy ship that closes in, fires and sinks, and
 * an island tower brought down by cutting its supports. Log output is captured into lines so that
 * tests can assert on exact messages. xUnit creates a new instance for each test and disposes it
 * afterwards, which unsubscribes the capture.
 */
using System.Collections.Generic;
using System.Linq;
using Physical;
using Pirateers;
using UnityEngine;
using Xunit;
using static Game.Tests.FromTheStart;

namespace Game.Tests
{
    public class EnemyTests : System.IDisposable
    {
        /// <summary>
        /// Every message logged through Debug.Logged after Depart subscribes, in order.
        /// </summary>
        readonly List<string> lines = new();

        /// <summary>
        /// lines.Add creates a new delegate here, but delegates with the same target and method
        /// compare equal, so this removes the one added in Depart.
        /// </summary>
        public void Dispose() => Debug.Logged -= lines.Add;

        /// <summary>
        /// A cutlass bought at the shop, the first contract's loads set on deck, the anchor wound
        /// home and the voyage begun.
        /// </summary>
        PirateersItem Depart()
        {
            // Subscribing before Harbour also captures messages from setting up the session.
            Debug.Logged += lines.Add;
            PirateersSessionState session = Harbour();
            PirateersItem cutlass = Buy(session, PirateersItemKind.Cutlass)[0];
            FromTheStart.Depart(session);
            return cutlass;
        }

        [Fact]
        public void PiratesOnAnIslandWalkToACrewMemberShootAndStrikeHimAndFallToHisCutlass()
        {
            // Two guards stand within 20 units of (-6,1,115), and the player is put 10 units short
            // of that point on z, facing +x, holding the cutlass. Within 2.5 seconds the first
            // guard must have moved 5 to 8 units toward -x at y 0.9, and the AI line and a health
            // of 88 must have been logged. Up to 40 swings, each aimed 1.2 above the first living
            // guard, must kill both and leave the player alive at 68.
            PirateersItem cutlass = Depart();
            PirateersEnemyActor[] guards = Object.FindObjectsByType<PirateersEnemyActor>().Where(a => Vector3.Distance(a.transform.position, new Vector3(-6, 1, 115)) < 20).ToArray();
            Assert.Equal(2, guards.Length);
            Crew.ServerPlaceAt(new Vector3(-6, 1, 105), Quaternion.Euler(0, 90, 0), false);
            cutlass.Physical.ServerPickup(Crew);
            Vector3 before = guards[0].transform.position;
            PlayerLoop.Run(2.5f);
            Assert.InRange(before.x - guards[0].transform.position.x, 5, 8);
            Assert.Equal(.9f, guards[0].transform.position.y, 3);
            Assert.Contains("PIRATEERS AI resolve=2 elapsed=1.120 target=Player", lines);
            Assert.Contains("[screen] HEALTH  88 / 100", lines);

            for (int swing = 0; swing < 40 && guards.Any(g => !g.GetComponent<NetworkHealth>().IsDead); swing++)
            {
                Flick(guards.First(g => !g.GetComponent<NetworkHealth>().IsDead).transform.position + Vector3.up * 1.2f);
                Hold("PirateersLeftHand", .1f, .4f);
            }
            Assert.All(guards, g => Assert.True(g.GetComponent<NetworkHealth>().IsDead));
            Assert.Contains("[screen] HEALTH  68 / 100", lines);
            Assert.False(Crew.GetComponent<NetworkHealth>().IsDead);
        }

        [Fact]
        public void AHardHitKnocksAPirateDownAndHeRisesAgainWhileADeadOneStaysDown()
        {
            // Once the guards have had 1.5 seconds, 60 damage knocks the first down and 100 kills
            // the second. Half a second later the first must be ragdolled, with attack 0, its
            // NavMeshAgent off and its pelvis more than 1 unit from its root. Five seconds on, it
            // must be up again at y 0.9 with the agent back, while the dead one stays ragdolled.
            Depart();
            PirateersEnemyActor[] guards = Object.FindObjectsByType<PirateersEnemyActor>().Where(a => Vector3.Distance(a.transform.position, new Vector3(-6, 1, 115)) < 20).ToArray();
            Crew.ServerPlaceAt(new Vector3(-6, 1, 105), Quaternion.Euler(0, 90, 0), false);
            PlayerLoop.Run(1.5f);
            NetworkRagdoll ragdoll = guards[0].GetComponent<NetworkRagdoll>();
            guards[0].GetComponent<NetworkHealth>().ServerApplyDamage(new DamageHit(60, guards[0].transform.position, Vector3.right, DismembermentRegion.Torso));
            guards[1].GetComponent<NetworkHealth>().ServerApplyDamage(new DamageHit(100, guards[1].transform.position, Vector3.right, DismembermentRegion.Torso));
            PlayerLoop.Run(.5f);
            Assert.True(ragdoll.IsRagdolled);
            Assert.Equal(0, guards[0].attack.value);
            Assert.False(guards[0].GetComponent<UnityEngine.AI.NavMeshAgent>().enabled);
            Assert.True(Vector3.Distance(ragdoll.Pelvis.position, guards[0].transform.position) > 1);
            PlayerLoop.Run(5);
            Assert.False(ragdoll.IsRagdolled || ragdoll.IsRecovering);
            Assert.Equal(.9f, guards[0].transform.position.y, 2);
            Assert.True(guards[0].GetComponent<UnityEngine.AI.NavMeshAgent>().enabled);
            Assert.True(guards[1].GetComponent<NetworkHealth>().IsDead && guards[1].GetComponent<NetworkRagdoll>().IsRagdolled);
        }

        [Fact]
        public void AnEnemyShipApproachesUnderSailFiresItsGunAtTheCrewsShipAndFloodsAndSinksWhenItsHullBreaks()
        {
            // The spawn log must show all four hull sections at 100 on the server. The crew ship
            // is placed 100 units ahead of the enemy hull. Time then runs in one-second steps, at
            // most 20, until the second cannon reaches load stage 3, by which point the hull must
            // be 50 to 75 units away.
            Depart();
            PirateersShip ship = PirateersSessionState.Current.ship;
            PirateersEnemyShip enemy = Object.FindObjectsByType<PirateersEnemyShip>().Single();
            Transform hull = enemy.transform;
            Assert.Contains("PIRATEERS ENEMY HULL SPAWN server=True sections=100,100,100,100", lines);
            PirateersCannon gun = enemy.GetComponentsInChildren<PirateersCannon>()[1];
            Assert.True(gun.transform.IsChildOf(hull) && gun.GetComponent<PirateersItem>().IsInstalled);
            ship.Place(hull.position + hull.forward * 100, hull.rotation);
            for (int second = 0; second < 20 && gun.loadStage.value < 3; second++) PlayerLoop.Run(1);
            Assert.Equal(3, gun.loadStage.value);
            Assert.InRange(Vector3.Distance(hull.position, ship.transform.position), 50, 75);

            Vector3 aim = gun.AimRotation * Vector3.forward;
            aim.y = 0;
            // The ship is set 18 units along the flattened aim from the muzzle, where the shot
            // must strike hull planking and open one leak.
            ship.Place(gun.MuzzlePosition + aim.normalized * 18, hull.rotation);
            PlayerLoop.Run(1);
            Assert.Contains(lines, line => line.StartsWith("PIRATEERS BALL collision=Hull planking"));
            Assert.Equal(1, ship.GetComponent<PirateersHull>().Leaks);

            PirateersHull broken = enemy.GetComponent<PirateersHull>();
            // Each pass hits one quadrant at height 1.3 in hull space: section % 2 picks x = -2 or
            // 2, and section < 2 picks z = -2 or 2. This gives (-2,-2), (2,-2), (-2,2) and (2,2),
            // each hit for 60.
            for (int section = 0; section < 4; section++) broken.Damage(hull.TransformPoint(new Vector3(section % 2 == 0 ? -2 : 2, 1.3f, section < 2 ? -2 : 2)), 60);
            PlayerLoop.Run(2);
            Assert.InRange(broken.flooding.value, 15, 30);
            // Flooding after two seconds must lie between 15 and 30. Forcing it to 100 must sink
            // the ship within 20 one-second steps and leave all its crew dead.
            broken.SetFloodingPercentage(100);
            for (int second = 0; second < 20 && !enemy.sunk.value; second++) PlayerLoop.Run(1);
            Assert.True(enemy.sunk.value);
            Assert.All(enemy.crew, pirate => Assert.True(pirate.GetComponent<NetworkHealth>().IsDead));
        }

        [Fact]
        public void InTheIslandRaidAPirateLandsFromTheTowerAndTwoNeighbouringSupportsCutDownBringItDownWithItsTreasure()
        {
            // Guards without a vessel are killed, and the player stands 3.2 units behind the tower
            // in the tower's frame with the cutlass. The player gives the first two supports six
            // aimed swings each. The raid must then count three broken supports and be collapsing.
            // After 2.5 seconds it has collapsed, the tower visual is hidden and a loot chest lies
            // within 1 unit of the tower. Exactly one living island pirate must have landed at y
            // 0.9 and no longer be falling.
            PirateersItem cutlass = Depart();
            PirateersIslandEncounter raid = Object.FindObjectsByType<PirateersIslandEncounter>().Single();
            Transform tower = raid.transform;
            foreach (PirateersEnemyActor guard in Object.FindObjectsByType<PirateersEnemyActor>()) if (!guard.vessel.value) guard.GetComponent<NetworkHealth>().ServerKill();
            Crew.ServerPlaceAt(tower.TransformPoint(new Vector3(0, 0, -3.2f)), tower.rotation, false);
            cutlass.Physical.ServerPickup(Crew);
            foreach (PirateersTowerSupport support in raid.GetComponentsInChildren<PirateersTowerSupport>().Take(2))
                for (int swing = 0; swing < 6; swing++)
                {
                    Flick(support.transform.position + Vector3.up * .3f);
                    Hold("PirateersLeftHand", .1f, .9f);
                }
            Assert.Equal(3, raid.brokenSupports.value);
            Assert.True(raid.collapsing.value);
            PlayerLoop.Run(2.5f);
            Assert.True(raid.collapsed.value);
            Assert.False(raid.towerVisual.gameObject.activeSelf);
            Assert.Contains(Object.FindObjectsByType<PirateersLoot>(), chest => Vector3.Distance(chest.transform.position, tower.position) < 1);
            PirateersEnemyActor landed = Object.FindObjectsByType<PirateersEnemyActor>().Single(pirate => pirate.islandConfig && !pirate.GetComponent<NetworkHealth>().IsDead);
            Assert.False(landed.fallingFromTower);
            Assert.Equal(.9f, landed.transform.position.y, 3);
        }
    }
}
