/*
 * Plays whole voyages from the Nassau harbour: departure into the voyage scene, sailing against
 * land, docking at the delivery island, the clerk's receipt and payment, returning by the chart,
 * the tribute period over six voyages, treasure cashout and the weather. Each fact gets a fresh
 * instance, so the lines list starts empty; Play subscribes it to the log and Dispose unsubscribes
 * it. Depart, Arrive and Dock build on one another so a fact can begin at any point of a voyage,
 * and screen notices are read from the collected lines.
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
    public class VoyageTests : System.IDisposable
    {
        readonly List<string> lines = new();

        /// <summary>
        /// xUnit calls this after each fact, removing the handler that Play added.
        /// </summary>
        public void Dispose() => Debug.Logged -= lines.Add;

        void Play()
        {
            Debug.Logged += lines.Add;
            Harbour();
        }

        PirateersSessionState Depart()
        {
            Play();
            // Qualified because this method hides FromTheStart.Depart of the same name.
            FromTheStart.Depart(PirateersSessionState.Current);
            return PirateersSessionState.Current;
        }

        [Fact]
        public void TheVoyageSceneHoldsTheLayoutWithTheDeliveryDockAfterDeparture()
        {
            PirateersSessionState session = Depart();
            Assert.Equal(PirateersPhase.Sailing, session.phase.value);
            PirateersVoyageWorld world = session.GetComponent<PirateersVoyageWorld>();
            // The layout lives in the PirateersVoyage scene and is prepared, with the delivery
            // dock placed where the layout's delivery says.
            Assert.Equal("PirateersVoyage", world.Layout.gameObject.scene.name);
            Assert.True(world.layoutPrepared.value);
            Assert.Equal(world.Layout.Delivery.Position, world.Layout.deliveryDock.position);
            Assert.Equal(.9f, session.Delivery.FloorHeight, 3);
            Assert.Contains("[screen] DELIVERY\nSalt Cay", lines);
            // Exactly one chest not marked enemy merchandise exists, beside exactly one island
            // encounter.
            Assert.Single(Object.FindObjectsByType<PirateersLoot>(), chest => !chest.enemyMerchandise.value);
            Assert.Single(Object.FindObjectsByType<PirateersIslandEncounter>());
        }

        [Fact]
        public void AShipAlreadyOverlappingLandSailsOffItButNotIntoIt()
        {
            PirateersShip ship = Depart().ship;
            // Only the yaw is kept so the reef and the offsets stay level.
            Quaternion heading = Quaternion.Euler(0, ship.transform.eulerAngles.y, 0);
            // A 4 by 2 by 20 reef stands 4 m to the ship's right, already overlapping it.
            Fixtures.Box("Reef", ship.transform.position + heading * new Vector3(4, .5f, 0), new Vector3(4, 2, 20)).AddComponent<PirateersLand>();
            Vector3 off = heading * new Vector3(-.3f, 0, 0);
            // Moving 0.3 m away from the reef is allowed in full, while the same move toward it is
            // cut to zero.
            Assert.Equal(off, ship.ConstrainTravel(ship.transform.position, heading, off));
            Assert.Equal(Vector3.zero, ship.ConstrainTravel(ship.transform.position, heading, -off));
        }

        /// <summary>Departs, comes to the delivery island's berth and sets the loads down in the dock's receiving area.</summary>
        PirateersSessionState Arrive()
        {
            PirateersSessionState session = Depart();
            Dock(session);
            return session;
        }

        static void Dock(PirateersSessionState session)
        {
            PirateersVoyageWorld world = session.GetComponent<PirateersVoyageWorld>();
            // DeliveryTarget(true) places the ship at the berth, and (false) gives the receiving
            // area for the loads.
            session.ship.Place(world.DeliveryTarget(true), Quaternion.identity);
            for (int i = 0; i < session.Cargo.Count; i++)
                session.Cargo[i].GetComponent<PhysicalItem>().ServerTeleport(world.DeliveryTarget(false) + new Vector3(i - 1, 1.4f, 0), Quaternion.identity);
            PlayerLoop.Run(.5f);
        }

        static void PlaceCrew(Vector3 position, Quaternion rotation, float pitch)
        {
            Start.Gameplay.LocalPlayer.GetComponent<Interaction.InteractionController>().ServerPlaceAt(position, rotation, false);
            // A pitch of 30 becomes a look input of -300 on y for one 0.02 s step, then half a
            // second lets the crew settle.
            Set("Look", 0, -pitch * 10, .02f);
            PlayerLoop.Run(.5f);
        }

        [Fact]
        public void LoadsBroughtToTheClerkAreInspectedTheReceiptSignedAndTheCrewPaid()
        {
            PirateersSessionState session = Arrive();
            Assert.Equal(PirateersPhase.Delivering, session.phase.value);
            // From this spot a short left-hand hold brings up the inspection table checked next.
            PlaceCrew(session.DeliveryTarget(false) + new Vector3(-2.5f, 1, -4.5f), Quaternion.identity, 30);
            Hold("PirateersLeftHand", .1f);
            PlayerLoop.Run(.3f);
            Assert.Contains("[screen] LOAD                 DUE GOT CONDITION COINS\nWine                 3   3 Sound      30", lines);
            // Turning, pressing, then sweeping the look by 20 while held signs the receipt.
            Set("Look", -200, -287, .02f);
            Start.Gameplay.Action("PirateersLeftHand").Press();
            Set("Look", 20, 0, .4f);
            Start.Gameplay.Action("PirateersLeftHand").Release();
            PlayerLoop.Run(.5f);
            // Three sound loads settle with no losses, and the purse holds exactly the 50 paid.
            Assert.Contains("[screen] Shipment settled: 3 delivered, 0 destroyed, 0 missing. Deaths 0. Paid 50 coins.", lines);
            Assert.Equal(50, session.wallet.value);
        }

        [Fact]
        public void TheVoyageChartsMarkerNamesWhatIsMissingAndHoldingTheChartDepartsOnceLoaded()
        {
            Play();
            PirateersSessionState session = PirateersSessionState.Current;
            Transform ship = session.ship.transform;
            // With a contract taken but nothing aboard, the chart's marker names the anchor.
            session.AcceptJob(0);
            // This place and turn set the crew before the chart, looking down by 34.
            PlaceCrew(ship.TransformPoint(new Vector3(1.8f, 1.1f, -3.3f)), ship.rotation * Quaternion.Euler(0, 180, 0), 34);
            Assert.Contains("[screen] STOW ANCHOR", lines);
            for (int i = 0; i < session.Cargo.Count; i++)
                session.Cargo[i].GetComponent<PhysicalItem>().ServerTeleport(ship.TransformPoint(new Vector3(i - 1, 1.5f, 1)), ship.rotation);
            // With loads aboard and the anchor restored the marker turns to the hold prompt, and a
            // 1.5 s hold departs.
            ship.GetComponentInChildren<PirateersAnchorRope>().RestoreToBerth();
            PlayerLoop.Run(.5f);
            Assert.Contains("[screen] DEPART · HOLD", lines);
            Hold("PirateersLeftHand", 1.5f);
            PlayerLoop.Run(2);
            Assert.Equal(PirateersPhase.Sailing, session.phase.value);
        }

        [Fact]
        public void TheCrewReturnsToNassauByTheChartsReturn()
        {
            PirateersSessionState session = Arrive();
            // Preparing and signing settles the delivery, after which a 2.5 s chart hold brings
            // the session back to Nassau.
            session.Delivery.Prepare();
            session.Delivery.Sign();
            Transform ship = session.ship.transform;
            PlaceCrew(ship.TransformPoint(new Vector3(1.8f, 1.1f, -3.3f)), ship.rotation * Quaternion.Euler(0, 180, 0), 34);
            Hold("PirateersLeftHand", 2.5f);
            PlayerLoop.Run(2);
            Assert.Equal(PirateersPhase.AtNassau, session.phase.value);
            Assert.Equal("PirateersNassau", session.environment.value);
        }

        [Fact]
        public void ThreeVoyagesThatPayTheTributeBeginTheNextPeriodAndThreeThatFallShortFailTheRun()
        {
            PirateersSessionState session = Depart();
            // Voyages 1 to 5 each dock, settle and return, and voyage 6 ends with the local crew
            // killed; the period is 0 for the first two and 1 from the third on.
            for (int voyage = 1; voyage <= 6; voyage++)
            {
                if (voyage > 1) FromTheStart.Depart(session);
                if (voyage < 6)
                {
                    Dock(session);
                    session.Delivery.Prepare();
                    session.Delivery.Sign();
                    session.Return();
                }
                else Start.Gameplay.LocalPlayer.GetComponent<NetworkHealth>().ServerKill();
                // Six seconds let each return or death finish before the period is read.
                PlayerLoop.Run(6);
                Assert.Equal(voyage < 3 ? 0 : 1, session.Run.period.value);
            }
            Assert.True(session.Run.failed.value);
            // A failed run refuses departure with the tribute reason.
            Assert.False(session.CanDepart(false, out string reason));
            Assert.Equal("Blackbeard's Tribute was missed. Restart the run.", reason);
        }

        [Fact]
        public void TreasureBroughtBackIsCashedOutAtTheTreasuryAndTheRestAbandonedThere()
        {
            PirateersSessionState session = Arrive();
            session.Delivery.Prepare();
            session.Delivery.Sign();
            PirateersIslandEncounter raid = Object.FindObjectsByType<PirateersIslandEncounter>()[0];
            // Killing two supports collapses the tower and releases a second treasure chest.
            foreach (PirateersTowerSupport support in raid.GetComponentsInChildren<PirateersTowerSupport>().Take(2)) support.GetComponent<NetworkHealth>().ServerKill();
            PlayerLoop.Run(3);
            Assert.True(raid.collapsed.value);
            PirateersLoot[] loot = Object.FindObjectsByType<PirateersLoot>().Where(chest => !chest.enemyMerchandise.value).ToArray();
            Assert.Equal(2, loot.Length);
            // Both chests go aboard, one at z of -2 and one at 0.
            foreach (PirateersLoot chest in loot) chest.GetComponent<PhysicalItem>().ServerTeleport(session.ship.transform.TransformPoint(new Vector3(1, 1.5f, chest == loot[0] ? -2 : 0)), session.ship.transform.rotation);
            PlayerLoop.Run(.5f);
            session.Return();
            PlayerLoop.Run(3);
            Assert.Contains("[screen] Nassau: unload recovered treasure in the marked treasury receiving area. Finish cashout there before taking a new job.", lines);
            int value = loot[0].value.value;
            // Only the first chest is unloaded in the treasury area; its value joins the 50
            // already paid.
            loot[0].GetComponent<PhysicalItem>().ServerTeleport(new Vector3(8, 1.5f, 11), Quaternion.identity);
            PlayerLoop.Run(1);
            Assert.Equal(50 + value, session.wallet.value);
            PlaceCrew(new Vector3(8, 1, 13), Quaternion.identity, 0);
            // A 2.5 s right-hand hold by the treasury finishes cashout, and the chest left aboard
            // is destroyed, which Unity's bool shows as false.
            Hold("PirateersRightHand", 2.5f);
            PlayerLoop.Run(.5f);
            Assert.Contains($"[screen] Voyage paid {50 + value} coins, including {value} treasure. Choose the next contract.", lines);
            Assert.False(loot[1]);
        }

        [Fact]
        public void TheWeatherPassesFromOneKindToAnotherByItsOwnRule()
        {
            PirateersSessionState session = Depart();
            // The rule rolls from the board's seed: seed 4 draws a storm 25 s into the voyage.
            session.Board.seed.value = 4;
            PirateersWeather weather = PirateersWeather.Current;
            // At 23 s the weather is still clear; by 25 s the storm has begun, blending waves from
            // .6 to .84.
            PlayerLoop.Run(23);
            Assert.Equal(PirateersWeatherKind.Clear, weather.kind.value);
            PlayerLoop.Run(2);
            Assert.Equal(PirateersWeatherKind.Storm, weather.kind.value);
            Assert.Equal(.6f, weather.from.value.waves, 2);
            Assert.Equal(.84f, weather.to.value.waves);
            // Twelve seconds later the rain is full.
            PlayerLoop.Run(12);
            Assert.Equal(1f, weather.State.rain);
        }

        [Fact]
        public void TheNassauDockOffersTheStarterInstrumentsAndEachWorksAsItsCodeSays()
        {
            Play();
            // The walk, turn and walk reach the starter instruments, and the look then tilts down
            // toward the first.
            Set("Move", 0, 1, .45f);
            Set("Look", 900, 0, .02f);
            Set("Move", 0, 1, 3.35f);
            PlayerLoop.Run(.3f);
            Set("Look", 900, -376, .02f);
            PlayerLoop.Run(.2f);
            Camera view = Start.Gameplay.LocalPlayer.transform.GetComponentInChildren<Camera>();
            GameObject hud = Start.Gameplay.LocalPlayer.transform.Find("Navigation HUD").gameObject;
            foreach (string tool in new[] { "Spyglass", "Map", "Compass" })
            {
                // The first short hold picks the tool up and the second uses it.
                Hold("PirateersLeftHand", .1f);
                PlayerLoop.Run(.3f);
                Assert.Equal(tool + "(Clone)", Start.Gameplay.LocalPlayer.GetComponent<Interaction.InteractionController>().ItemInHand(1).name);
                Hold("PirateersLeftHand", .1f);
                PlayerLoop.Run(.3f);
                // Only the spyglass narrows the view to 22, the others leave 60, and only the map
                // shows the route chart.
                Assert.Equal(tool == "Spyglass" ? 22 : 60, view.fieldOfView);
                Assert.Equal(tool == "Map", hud.transform.Find("Route chart(Clone)").gameObject.activeSelf);
                // Dropping the tool and sidestepping for 0.2 s brings the next one within reach.
                Hold("PirateersDrop", .1f);
                PlayerLoop.Run(.5f);
                Set("Move", 1, 0, .2f);
                PlayerLoop.Run(.2f);
            }
            // Using the instruments leaves the delivery and treasure readouts among the logged
            // screen lines.
            Assert.Contains("[screen] DELIVERY · Read the ship chart", lines);
            Assert.Contains("[screen] TREASURE ISLAND · 270 m\n335° · Starboard 155°", lines);
        }
    }
}
