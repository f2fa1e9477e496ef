/*
 * Exercises the ship's hull in the harbour: a hit leaks until the hold floods and the ship sinks,
 * a bucket moves water, wood and a repair station's nails mend damage and close a leak, and spilt
 * rum burns once lit while a drink heals. Each test takes a fresh Harbour() session and places the
 * crew directly, giving positions in the ship's local space through TransformPoint.
 */
using System.Linq;
using Physical;
using Pirateers;
using UnityEngine;
using Xunit;
using static Game.Tests.FromTheStart;

namespace Game.Tests
{
    public class HullTests
    {
        /// <summary>Takes an item in hand, and stows it in a slot if asked.</summary>
        static void Take(PirateersItem item, int stowIn = 0)
        {
            // The server puts the item straight into the crew's hand, then .3 s passes before any
            // input; pressing a slot's key with the item in hand stows it there, and 0 leaves it
            // in hand.
            item.Physical.ServerPickup(Crew);
            PlayerLoop.Run(.3f);
            if (stowIn > 0) Hold("Slot" + stowIn, .1f, .5f);
        }

        [Fact]
        public void ADamagedSectionLeaksAndTheHoldFloodsByTheGridUntilTheShipSinks()
        {
            PirateersSessionState session = Harbour();
            PirateersHull hull = session.ship.GetComponent<PirateersHull>();
            hull.Damage(session.ship.transform.TransformPoint(new Vector3(2, 1.3f, 2)), 30);
            // The hit at local (2, 1.3, 2) lands on section 3 alone: 100 − 30 = 70, the other
            // three are untouched, and it opens one leak.
            Assert.Equal(new[] { 100f, 100f, 100f, 70f }, Enumerable.Range(0, 4).Select(i => hull.sections[i]));
            Assert.Equal(1, hull.Leaks);
            PlayerLoop.Run(10);
            Assert.InRange(hull.FluidLitres, 39, 40);
            // Flooding is the fluid as a percentage of hullCriticalVolume, so litres and
            // percentage must agree.
            Assert.Equal(hull.FluidLitres / hull.fluidConfig.hullCriticalVolume * 100, hull.flooding.value, 3);
            PirateersRepairStation station = session.ship.GetComponentsInChildren<PirateersRepairStation>().Single(s => s.section == 3);
            Assert.InRange(Vector3.Distance(hull.transform.TransformPoint(hull.leakPoints[3]), station.transform.position), 0, .01f);

            // Steps a second at a time for at most a minute, stopping as soon as the ship starts
            // sinking.
            for (int second = 0; second < 60 && !hull.sinking.value; second++) PlayerLoop.Run(1);
            Assert.True(hull.sinking.value);
            Assert.True(session.ship.SinkDepth > 0);
        }

        [Fact]
        public void ABucketScoopedInTheHoldAndEmptiedOverboardLowersTheWater()
        {
            PirateersSessionState session = Harbour();
            PirateersHull hull = session.ship.GetComponent<PirateersHull>();
            PirateersItem bucket = Buy(session, PirateersItemKind.Bucket)[0];
            hull.SetFloodingPercentage(40);
            Crew.ServerPlaceAt(session.ship.transform.TransformPoint(new Vector3(1, 1, 0)), Quaternion.identity, false);
            Take(bucket);
            Aim(session.ship.transform.TransformPoint(new Vector3(1, 1.1f, 1.2f)));
            Hold("PirateersLeftHand", .1f, .5f);
            Assert.Equal(15, bucket.GetComponent<PirateersBucket>().water.value);
            // The 15 litres in the bucket left the hold, so 40% flooding had put 60 litres in it.
            Assert.Equal(45, hull.FluidLitres, 3);

            Aim(session.ship.transform.TransformPoint(new Vector3(6, 1.5f, 0)));
            Hold("PirateersRightHand", .1f, .5f);
            PlayerLoop.Run(2);
            Assert.Equal(0, bucket.GetComponent<PirateersBucket>().water.value);
            Assert.Equal(15, bucket.GetComponent<PirateersBucket>().EscapedLitres);
            // Poured over the side, all 15 litres count as escaped and none returns to the hold.
            Assert.Equal(45, hull.FluidLitres, 3);
        }

        [Fact]
        public void HullWorkMendsALightDamageWithOneWoodAndAStationsNailsPatchALeak()
        {
            PirateersSessionState session = Harbour();
            PirateersHull hull = session.ship.GetComponent<PirateersHull>();
            Transform ship = session.ship.transform;
            PirateersItem[] tools = Buy(session, PirateersItemKind.Wood, PirateersItemKind.Hammer);
            Crew.ServerPlaceAt(ship.TransformPoint(new Vector3(1.9f, 1, 1.5f)), Quaternion.identity, false);
            Take(tools[0], 1);
            Take(tools[1]);

            hull.Damage(ship.TransformPoint(new Vector3(2.5f, 1.3f, 2.5f)), 20);
            Aim(ship.TransformPoint(new Vector3(2.55f, .98f, 1.5f)));
            Hold("PirateersLeftHand", 4, .5f);
            // Four seconds of hammering is not enough to mend 20 points; after 5.2 s more, the
            // section is whole and the wood stack is down to 2.
            Assert.Equal(80, hull.sections[3]);
            Hold("PirateersLeftHand", 5.2f, .5f);
            Assert.Equal(100, hull.sections[3]);
            Assert.Equal(2, tools[0].units.value);

            hull.Damage(ship.TransformPoint(new Vector3(2.5f, 1.3f, 2.5f)), 30);
            PirateersRepairStation station = session.ship.GetComponentsInChildren<PirateersRepairStation>().Single(s => s.section == 3);
            Aim(station.transform.position);
            Hold("PirateersLeftHand", .1f, .5f);
            Assert.Same(station, Crew.CurrentStation);
            // The pointer to each corner nail in turn; a click between them strikes nothing.
            foreach (var (x, y, mask) in new[] { (-220f, -43.3f, 1), (220f, 0f, 1), (220f, 0f, 3), (0f, 86.7f, 11), (-440f, 0f, 15) })
            {
                // Look moves add up, so each step starts where the pointer was left; the mask
                // gains 1, nothing on the between-nails click, then 2, 8 and 4, reaching 15.
                Set("Look", x, y, Time.fixedDeltaTime);
                Hold("PirateersLeftHand", .1f, .5f);
                Assert.Equal(mask, station.hammered.value);
            }
            // With all four nails in, the section is whole, the leak is closed, one more wood is
            // spent and the crew is let go from the station.
            Assert.Equal(100, hull.sections[3]);
            Assert.Equal(0, hull.Leaks);
            Assert.Null(Crew.CurrentStation);
            Assert.Equal(1, tools[0].units.value);
            float litres = hull.FluidLitres;
            PlayerLoop.Run(2);
            // Once the leak is patched, the water level holds still.
            Assert.Equal(litres, hull.FluidLitres, 3);
        }

        [Fact]
        public void AThrownRumSpillOnceLitBurnsCratesAndCrewAndGoesOutWhileADrinkHeals()
        {
            PirateersSessionState session = Harbour();
            session.AcceptJob(0);
            PlayerLoop.Run(1);
            Transform ship = session.ship.transform;
            PirateersItem[] rum = Buy(session, PirateersItemKind.Rum, PirateersItemKind.RumCarrier);
            PirateersCargo crate = session.Cargo[0];
            crate.GetComponent<PhysicalItem>().ServerTeleport(ship.TransformPoint(new Vector3(0, 1.45f, 2.5f)), ship.rotation);
            Crew.ServerPlaceAt(ship.TransformPoint(new Vector3(-.5f, 1, .5f)), ship.rotation, false);
            Take(rum[0]);
            Aim(ship.TransformPoint(new Vector3(0, 1, 2)));
            Hold("PirateersDrop", .5f, .5f);
            PlayerLoop.Run(1);
            PirateersFire fire = session.GetComponent<PirateersFire>();
            // Unity's bool test on a destroyed object is false, so the thrown bottle is gone.
            Assert.False(rum[0]);
            Assert.Equal(1, fire.areas.Count);
            Assert.False(fire.areas[0].burning);

            // Lights the spill with a ray cast 2 m downward from a metre above its world position.
            Assert.True(fire.IgniteRay(fire.World(fire.areas[0]) + Vector3.up, Vector3.down, 2));
            PlayerLoop.Run(3);
            NetworkHealth health = Crew.GetComponent<NetworkHealth>();
            Assert.InRange(health.Health, 1, 99);
            Assert.InRange(crate.integrity.value, 1, 99);
            PlayerLoop.Run(10);
            // Ten more seconds burn the crate away, and the fire dies out with no areas left.
            Assert.False(crate);
            Assert.Equal(0, fire.areas.Count);
            float burnt = health.Health;

            Take(rum[1].GetComponent<PirateersRumCarrier>().Contents.First());
            Hold("PirateersLeftHand", .1f, .5f);
            PlayerLoop.Run(1.5f);
            // Drinking the carrier's rum restores exactly 25 health and empties the hand.
            Assert.Equal(burnt + 25, health.Health);
            Assert.Null(Crew.HeldItem);
        }
    }
}
