/*
 * Tests ship weapons end to end by driving simulated input through a harbour session: cannon
 * loading and firing, a pistol hit and its reload, the harpoon's load, fire, traverse and reel
 * cycle, and cutlass combat between two players. Each test builds a fresh session with Harbour,
 * buys its items, places the crew member with Stand, and then alternates Click, Aim, Hold or Set
 * input with PlayerLoop runs so that each step settles before the next is checked. The harpoon
 * helpers must run in order: LinedHarpoon, then Fire, then Reel. Positions are given in ship-local
 * coordinates through TransformPoint, so the setups hold wherever the ship lies.
 */
using System.Linq;
using Interaction;
using Physical;
using Pirateers;
using UnityEngine;
using Xunit;
using static Game.Tests.FromTheStart;

namespace Game.Tests
{
    public class WeaponTests
    {
        /// <summary>
        /// Puts the crew member at ship-local (x, z), one unit above the ship origin, facing the
        /// ship's heading turned by yaw degrees. It then runs half a second so the placement
        /// settles before the next input is aimed from it.
        /// </summary>
        static void Stand(Transform ship, float x, float z, float yaw = 0)
        {
            Crew.ServerPlaceAt(ship.TransformPoint(new Vector3(x, 1, z)), ship.rotation * Quaternion.Euler(0, yaw, 0), false);
            PlayerLoop.Run(.5f);
        }

        [Fact]
        public void ACannonInItsSocketLoadedFromTheRacksAndLitWithATorchFiresABallThatFliesAndLands()
        {
            PirateersSessionState session = Harbour();
            PirateersItem[] bought = Buy(session, PirateersItemKind.Cannon, PirateersItemKind.Torch);
            Transform ship = session.ship.transform;
            // Socket 2 of the equipment rig takes the cannon, and the next half-second run is
            // needed before IsInstalled reports true.
            Assert.True(ship.GetComponent<PirateersEquipmentRig>().sockets[2].socket.ServerPlace(bought[0].Physical));
            PirateersCannon cannon = bought[0].GetComponent<PirateersCannon>();
            PirateersCannonPort[] ports = cannon.GetComponentsInChildren<PirateersCannonPort>();
            ItemSocket[] racks = ship.GetComponent<PirateersCannonSupplies>().racks;
            PlayerLoop.Run(.5f);
            Assert.True(bought[0].IsInstalled);

            // Each pass walks to rack 0 and then rack 1, takes from it, walks back and clicks the
            // first port that is not the fuse. Two passes must leave the load stage at 3 and rack
            // 0 empty.
            for (int rack = 0; rack < 2; rack++)
            {
                Stand(ship, -1.9f, -4.15f);
                Click(racks[rack].transform.position);
                Stand(ship, -2.3f, -3.2f);
                // First throws if every port is a fuse, so the cannon must have at least one
                // non-fuse port.
                Click(ports.First(p => !p.fuse).transform.position);
            }
            Assert.Equal(3, cannon.loadStage.value);
            Assert.Null(racks[0].Occupant);
            // The torch goes straight into the hand, and the left-hand press at the fuse port
            // lights it.
            bought[1].Physical.ServerPickup(Crew);
            Stand(ship, -1.5f, -3.2f);
            Aim(ports.First(p => p.fuse).transform.position);
            Start.Gameplay.Action("PirateersLeftHand").Press();
            PirateersCannonball ball = null;
            // Steps fixed frames one at a time, up to 100, and stops at the first frame in which a
            // cannonball exists, so spawn is read before the ball has moved far.
            for (int step = 0; step < 100 && !ball; step++)
            {
                PlayerLoop.Step(Time.fixedDeltaTime);
                ball = Object.FindObjectsByType<PirateersCannonball>(FindObjectsSortMode.None).FirstOrDefault();
            }
            Vector3 spawn = ball.transform.position;
            PlayerLoop.Run(.2f);
            // The distance travelled is measured along -ship.right, out to the side the cannon
            // faces. Covering 5 to 10 units in 0.2 s means a speed of about 25 to 50 units per
            // second.
            Assert.InRange(Vector3.Dot(ball.transform.position - spawn, -ship.right), 5, 10);
            PlayerLoop.Run(2);
            // A destroyed UnityEngine.Object converts to false, so the ball must be gone within
            // two more seconds, and the cannon must then be back at stage 0.
            Assert.False(ball);
            Assert.Equal(0, cannon.loadStage.value);
        }

        [Fact]
        public void APistolHitsACrateInFrontThenReloadsInItsThreeStepsFromAStowedCartridge()
        {
            PirateersSessionState session = Harbour();
            // Accepting job 0 fills session.Cargo, which supplies the crate used as the target.
            session.AcceptJob(0);
            PirateersItem[] bought = Buy(session, PirateersItemKind.Pistol, PirateersItemKind.Cartridge);
            PirateersPistol pistol = bought[0].GetComponent<PirateersPistol>();
            PirateersCargo crate = session.Cargo[0];
            // The crew stands 3 units along -x from the crate and 0.3 below it, so the clicks at
            // 0.3 above the crate aim at it.
            Crew.ServerPlaceAt(crate.transform.position + new Vector3(-3, -.3f, 0), Quaternion.identity, false);
            // The cartridge is taken first and Slot1 is held next, so the pistol picked up
            // afterwards is the item in hand while the cartridge stays with the crew.
            bought[1].Physical.ServerPickup(Crew);
            PlayerLoop.Run(.3f);
            Hold("Slot1", .1f, .6f);
            bought[0].Physical.ServerPickup(Crew);
            PlayerLoop.Run(.3f);

            Click(crate.transform.position + Vector3.up * .3f);
            // After the second hit the integrity goes from 60 to 20, so each shot removes 40.
            Assert.Equal(60, crate.integrity.value);
            Assert.False(pistol.loaded.value);
            // Each 1.4 s left-hand hold advances the reload by one step. The cartridge count is 5
            // after the first step and still 5 after the third, so one unit is spent for the whole
            // reload.
            Hold("PirateersLeftHand", 1.4f, .6f);
            Assert.Equal(1, pistol.reloadStage.value);
            Assert.Equal(5, bought[1].units.value);
            Hold("PirateersLeftHand", 1.4f, .6f);
            Assert.False(pistol.loaded.value);
            Hold("PirateersLeftHand", 1.4f, .6f);
            Assert.True(pistol.loaded.value);
            Assert.Equal(5, bought[1].units.value);
            Click(crate.transform.position + Vector3.up * .3f);
            Assert.Equal(20, crate.integrity.value);
        }

        [Fact]
        public void TheHarpoonIsLoadedTiedAndFiredIntoTheQuayItsLineIsTraversedAndReeledHomeWhereItsBrokenBoltIsPickedUp()
        {
            PirateersSessionState session = Harbour();
            PirateersItem[] bought = Buy(session, PirateersItemKind.Harpoon, PirateersItemKind.HarpoonBolt);
            Transform ship = session.ship.transform;
            PirateersHarpoon gun = bought[0].GetComponent<PirateersHarpoon>();
            // The gun is set on deck at ship-local (1.2, 1.05, 2.5), turned 90 degrees from the
            // ship's heading.
            bought[0].Physical.ServerTeleport(ship.TransformPoint(new Vector3(1.2f, 1.05f, 2.5f)), ship.rotation * Quaternion.Euler(0, 90, 0));
            bought[1].Physical.ServerPickup(Crew);
            Stand(ship, 1.1f, 3.4f);
            // With the bolt in hand, the loading point is clicked and then the Tie line action is
            // held for one second. The gun must then be both loaded and lined, and the session's
            // rope count must read 5.
            Click(gun.GetComponentInChildren<PirateersHarpoonLoading>().transform.position);
            Aim(gun.GetComponentsInChildren<PirateersHarpoonLineAction>().First(a => a.action == PirateersHarpoonLineActionKind.Tie).transform.position);
            Hold("PirateersLeftHand", 1, .6f);
            Assert.True(gun.loaded.value && gun.lineFitted.value);
            Assert.Equal(5, session.ropes.value);

            // Clicking half a unit above the gun mans it. The aim point at x = 9 lies ahead of the
            // gun, and the bolt must embed between x = 4 and 10 before the grip is released.
            Stand(ship, .3f, 2.5f, 90);
            Click(gun.transform.position + Vector3.up * .5f);
            Aim(new Vector3(9, .9f, ship.position.z + 3));
            Hold("MainInteract", .1f, .6f);
            PlayerLoop.Run(.5f);
            PirateersHarpoonBolt bolt = gun.activeBolt.value;
            Assert.True(bolt.embedded.value);
            Assert.InRange(bolt.transform.position.x, 4, 10);
            Hold("PirateersReleaseGrip", .1f, .6f);

            Stand(ship, 1.5f, 3.4f);
            // (2·origin + bolt) / 3 is the point one third of the way from the line origin to the
            // bolt. Clicking there must make the traverse the crew's current station.
            Click((gun.LineOrigin * 2 + bolt.transform.position) / 3);
            PirateersHarpoonTraverse rope = gun.GetComponentInChildren<PirateersHarpoonTraverse>();
            Assert.Same(rope, Crew.CurrentStation);
            // Moving forward for one second must take progress to at least 0.4 and carry the crew
            // member to x between 3 and 5. Jumping then clears the station.
            Set("Move", 0, 1, 1);
            Assert.InRange(rope.progress.value, .4f, 1);
            Assert.InRange(Crew.transform.position.x, 3, 5);
            Hold("Jump", .1f, .6f);
            Assert.Null(Crew.CurrentStation);

            Stand(ship, .9f, 1.3f);
            // Three seconds of winding must bring the bolt exactly to ReturnContact, and must also
            // leave the crew member without a station.
            Click(gun.GetComponentInChildren<PirateersHarpoonReel>().transform.position);
            Hold("MainInteract", 3, .6f);
            Assert.True(gun.caught.value);
            Assert.Equal(gun.ReturnContact, bolt.transform.position);
            Assert.Null(Crew.CurrentStation);

            Stand(ship, 2f, 3.6f);
            // The click lands 0.7 units behind the bolt along its local -z. Taking the bolt by
            // hand must clear both caught and activeBolt.
            Click(bolt.transform.TransformPoint(new Vector3(0, 0, -.7f)));
            Assert.Same(bolt.GetComponent<PhysicalItem>(), Crew.HeldItem);
            Assert.False(gun.caught.value || gun.activeBolt.value);
        }

        [Fact]
        public void ALoadedHarpoonBoltIsTakenBackOutOfTheGunIntoTheHand()
        {
            PirateersHarpoon gun = LinedHarpoon(Harbour());
            Assert.True(gun.loaded.value);
            // Single requires exactly one bolt reporting ProtectedLoaded, and that bolt is the one
            // inside the gun.
            PhysicalItem bolt = Object.FindObjectsByType<PirateersHarpoonBolt>().Single(b => b.ProtectedLoaded).GetComponent<PhysicalItem>();
            Click(bolt.transform.TransformPoint(new Vector3(0, 0, -.7f)));
            Assert.Same(bolt, Crew.HeldItem);
            Assert.False(gun.loaded.value);
        }

        /// <summary>A bought harpoon gun set on deck aft, facing the bow, loaded and its recovery line tied by the crew.</summary>
        static PirateersHarpoon LinedHarpoon(PirateersSessionState session)
        {
            // Sets the gun on deck at ship-local (0, 1.05, -2.5), facing the ship's heading. The
            // crew member stands nearby with the bolt, loads it and holds Tie for one second.
            // Tying the line therefore happens before the gun is returned.
            PirateersItem[] bought = Buy(session, PirateersItemKind.Harpoon, PirateersItemKind.HarpoonBolt);
            Transform ship = session.ship.transform;
            PirateersHarpoon gun = bought[0].GetComponent<PirateersHarpoon>();
            bought[0].Physical.ServerTeleport(ship.TransformPoint(new Vector3(0, 1.05f, -2.5f)), ship.rotation);
            bought[1].Physical.ServerPickup(Crew);
            Stand(ship, -.5f, -1);
            Click(gun.GetComponentInChildren<PirateersHarpoonLoading>().transform.position);
            Aim(gun.GetComponentsInChildren<PirateersHarpoonLineAction>().First(a => a.action == PirateersHarpoonLineActionKind.Tie).transform.position);
            Hold("PirateersLeftHand", 1, .6f);
            return gun;
        }

        /// <summary>The gun manned and fired so that the bolt flies from its muzzle at a point, then left.</summary>
        static void Fire(PirateersHarpoon gun, Transform ship, System.Func<Vector3> point)
        {
            // Clicking above the gun mans it. The aim is offset by (point − LineOrigin) from the
            // crew's interaction origin, so the direction the crew looks matches the direction
            // from the muzzle to the target.
            Stand(ship, -.8f, -3.3f);
            Click(gun.transform.position + Vector3.up * .5f);
            // A second pass re-reads point() and LineOrigin after the first aim, since the gun
            // turns and the target can drift in between.
            for (int pass = 0; pass < 2; pass++) Aim(Crew.InteractionOrigin + point() - gun.LineOrigin);
            Hold("MainInteract", .1f, .6f);
            Hold("PirateersReleaseGrip", .1f, .6f);
        }

        /// <summary>The reel gripped and wound for four seconds.</summary>
        static void Reel(PirateersHarpoon gun, Transform ship)
        {
            // The reel is gripped from ship-local (1, -2.6), and MainInteract is held for four
            // seconds of winding.
            Stand(ship, 1, -2.6f);
            Click(gun.GetComponentInChildren<PirateersHarpoonReel>().transform.position);
            Hold("MainInteract", 4, .6f);
        }

        [Fact]
        public void AFloatingLoadStruckByTheLinedHarpoonIsReeledToTheGunAndTakenThere()
        {
            PirateersSessionState session = Harbour();
            Transform ship = session.ship.transform;
            PirateersHarpoon gun = LinedHarpoon(session);
            session.AcceptJob(0);
            PhysicalItem load = session.Cargo[0].GetComponent<PhysicalItem>();
            // The cargo is teleported to ship-local (-5, -1, 2), beside the hull and below the
            // deck. The one-second run lets it settle before the gun aims at a point 0.3 above it.
            load.ServerTeleport(ship.TransformPoint(new Vector3(-5, -1, 2)), ship.rotation);
            PlayerLoop.Run(1);
            Fire(gun, ship, () => load.transform.position + Vector3.up * .3f);
            Assert.Same(load, gun.target.value);
            Reel(gun, ship);
            // After reeling, the gun must hold the load as caught and the load's catch must report
            // it attached.
            Assert.True(gun.caught.value && load.GetComponent<PirateersHarpoonCatch>().IsAttached);

            PirateersHarpoonBolt bolt = gun.activeBolt.value;
            Stand(ship, .8f, -1.6f);
            // The bolt is taken from 0.4 behind it and dropped first, which frees the hand so the
            // load itself can be picked up.
            Click(bolt.transform.TransformPoint(new Vector3(0, 0, -.4f)));
            Assert.Same(bolt.GetComponent<PhysicalItem>(), Crew.HeldItem);
            Hold("PirateersDrop", .1f, 1);
            Click(load.transform.position);
            Assert.Same(load, Crew.HeldItem);
        }

        [Fact]
        public void ACrewmateSwimmingStruckByTheLinedHarpoonIsHookedAndReeledAlongside()
        {
            PirateersSessionState session = Harbour();
            Transform ship = session.ship.transform;
            PirateersHarpoon gun = LinedHarpoon(session);
            // Joining adds a second player, who is placed at the same spot used for the floating
            // load. The shot aims 1.45 above that player's position.
            PirateersSwimmer swimmer = Start.Gameplay.Join().GetComponent<PirateersSwimmer>();
            swimmer.GetComponent<InteractionController>().ServerPlaceAt(ship.TransformPoint(new Vector3(-5, -1, 2)), ship.rotation, false);
            PlayerLoop.Run(1);
            Fire(gun, ship, () => swimmer.transform.position + Vector3.up * 1.45f);
            Assert.Same(gun, swimmer.harpoon.value);
            Reel(gun, ship);
            // Reeling must unhook the swimmer, leave them swimming and reload the gun. The swimmer
            // must end within 3 units of the line origin, measured horizontally.
            Assert.Null(swimmer.harpoon.value);
            Assert.True(swimmer.swimming.value && gun.loaded.value);
            Assert.InRange(Vector3.ProjectOnPlane(swimmer.transform.position - gun.LineOrigin, Vector3.up).magnitude, 0, 3);
        }

        /// <summary>Two crew members face to face on deck, each with a cutlass bought from the shop, restocked for the second.</summary>
        static GameObject Duel(PirateersSessionState session)
        {
            // The shop is restocked between the two purchases so that a second cutlass can be
            // bought.
            PirateersItem cutlass = Buy(session, PirateersItemKind.Cutlass)[0];
            session.Shop.Restock(session);
            PirateersItem second = Buy(session, PirateersItemKind.Cutlass)[0];
            GameObject other = Start.Gameplay.Join();
            Transform ship = session.ship.transform;
            // The other player stands at ship-local (0, 1.2), turned 180 degrees. The crew member
            // stands at (0, 0), so the two face each other 1.2 apart, and the crew aims at a point
            // 1.2 above the other's position.
            other.GetComponent<InteractionController>().ServerPlaceAt(ship.TransformPoint(new Vector3(0, 1, 1.2f)), ship.rotation * Quaternion.Euler(0, 180, 0), false);
            second.Physical.ServerPickup(other.GetComponent<InteractionController>());
            cutlass.Physical.ServerPickup(Crew);
            Stand(ship, 0, 0);
            Aim(other.transform.position + Vector3.up * 1.2f);
            return other;
        }

        [Fact]
        public void ASwordStrikeInEachDirectionCutsTheCrewmateInFrontAndNeverTheStriker()
        {
            PirateersSessionState session = Harbour();
            NetworkHealth other = Duel(session).GetComponent<NetworkHealth>();
            PirateersDirectionalCombat combat = Crew.GetComponent<PirateersDirectionalCombat>();
            // The three strikes use the left hand, the right hand, and both hands together. Both
            // hands must give Centre, and a single hand gives the direction of that hand.
            foreach (string[] hands in new[] { new[] { "PirateersLeftHand" }, new[] { "PirateersRightHand" }, new[] { "PirateersLeftHand", "PirateersRightHand" } })
            {
                foreach (string hand in hands) Start.Gameplay.Action(hand).Press();
                PlayerLoop.Run(.1f);
                foreach (string hand in hands) Start.Gameplay.Action(hand).Release();
                PlayerLoop.Run(1);
                Assert.Equal(hands.Length == 2 ? PirateersStrikeDirection.Centre : hands[0] == "PirateersLeftHand" ? PirateersStrikeDirection.Left : PirateersStrikeDirection.Right,
                    (PirateersStrikeDirection)combat.direction.value);
            }
            // Three strikes take the other from 100 to 40. That is 20 each if the strikes are
            // equal, while the striker stays at 100.
            Assert.Equal(40, other.Health);
            Assert.Equal(100, Crew.GetComponent<NetworkHealth>().Health);
        }

        [Fact]
        public void CrewmatesParryMatchingStrikesAndAHeavyHitShovesACrewMemberInsteadOfFellingHim()
        {
            PirateersSessionState session = Harbour();
            GameObject other = Duel(session);
            Start.Gameplay.Action("PirateersLeftHand").Press();
            PlayerLoop.Run(.1f);
            Start.Gameplay.Action("PirateersLeftHand").Release();
            // After the crew member's left strike, Choose(2) moves input to the second player,
            // whose left strike must start a clash and cost that player no health.
            Assert.True(Start.Gameplay.Choose(2));
            Hold("PirateersLeftHand", .1f, .6f);
            PlayerLoop.Run(1);
            Assert.True(other.GetComponent<PirateersDirectionalCombat>().clashUntil.value > 0);
            Assert.Equal(100, other.GetComponent<NetworkHealth>().Health);

            Assert.True(Start.Gameplay.Choose(1));
            Assert.Equal(100, Crew.GetComponent<NetworkHealth>().Health);
            Vector3 before = Crew.transform.position;
            // Choose(1) returns input to the crew member, who is then hit for 60 on the torso
            // along the ship's heading. Instead of going ragdoll, the crew member must drop to 40
            // health and be pushed 0.2 to 2 units forward.
            Crew.GetComponent<NetworkHealth>().ServerApplyDamage(new DamageHit(60, before + Vector3.up, session.ship.transform.forward, DismembermentRegion.Torso));
            PlayerLoop.Run(.5f);
            Assert.False(Crew.GetComponent<NetworkRagdoll>().IsRagdolled);
            Assert.Equal(40, Crew.GetComponent<NetworkHealth>().Health);
            Assert.InRange(Vector3.Dot(Crew.transform.position - before, session.ship.transform.forward), .2f, 2);
        }
    }
}
