/*
 * End-to-end crew scenarios that start from the harbour session given by FromTheStart and drive
 * the local player with timed input. They cover climbing the lookout ladder, swinging on a rope,
 * stowing a plank, a second player joining to revive or tow a downed crewmate, a crewmate leaving,
 * boarding from the sea and restarting from the pause menu. Player is read anew on every access,
 * so after Choose(2) both it and Motor refer to the second player.
 */
using System.Linq;
using Physical;
using Pirateers;
using Player;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static Game.Tests.FromTheStart;

namespace Game.Tests
{
    public class CrewTests
    {
        static GameObject Player => Start.Gameplay.LocalPlayer;
        static PlayerMotor Motor => Player.GetComponent<PlayerMotor>();

        [Fact]
        public void APlayerClimbsTheLookoutLadderThroughTheHatchAndStandsAtTheLookout()
        {
            // The landing board starts shown. Stepping right, then forward, and holding the
            // left-hand action must make the ladder the current station and hide the board.
            // Climbing for 4 seconds and settling must clear the station, show the board again and
            // leave the player grounded on the lookout with the ship as moving surface.
            PirateersShip ship = Harbour().ship;
            PirateersLookoutHatch hatch = ship.GetComponentInChildren<PirateersLookoutHatch>();
            Assert.True(hatch.landingBoard.activeSelf);
            Set("Move", 1, 0, .59f);
            Set("Move", 0, 1, .3f);
            Hold("PirateersLeftHand", .1f);
            Assert.IsType<PirateersLookoutLadder>(Crew.CurrentStation);
            Assert.False(hatch.landingBoard.activeSelf);
            Set("Move", 0, 1, 4);
            PlayerLoop.Run(.5f);
            Assert.Null(Crew.CurrentStation);
            Assert.True(hatch.landingBoard.activeSelf);
            Assert.True(ship.OnLookout(Player.transform.position));
            Assert.True(Motor.IsGrounded);
            Assert.Same(ship.transform, Motor.MovingSurface);
        }

        [Fact]
        public void TheSwingRopeCarriesAPlayerFromTheDeckAcrossToTheQuay()
        {
            // One fixed step of large look input turns the player, a side-step follows, and a
            // short left-hand hold aimed 0.3 above the rope grip grabs it. Pressing forward and
            // jumping must release the rope. Two seconds later the player must be grounded off the
            // ship, more than 6 units along x from it.
            PirateersShip ship = Harbour().ship;
            PirateersSwingRope rope = ship.GetComponentInChildren<PirateersSwingRope>();
            Set("Look", 900, 0, Time.fixedDeltaTime);
            Set("Move", 1, 0, .55f);
            Flick(rope.grip.position + Vector3.up * .3f);
            Hold("PirateersLeftHand", .04f);
            Assert.Same(rope, Crew.CurrentStation);
            Set("Move", 0, 1, 3);
            Hold("Jump", .1f);
            PlayerLoop.Run(2);
            Assert.Null(Crew.CurrentStation);
            Assert.True(Motor.IsGrounded);
            Assert.False(ship.Contains(Player.transform.position));
            Assert.True(Player.transform.position.x - ship.transform.position.x > 6);
        }

        [Fact]
        public void APlankLetGoOverItsBoxIsStoredInTheSlot()
        {
            // The player is placed at a deck point given in ship space and handed the plank on the
            // server. Aiming at the plank box and holding drop must socket the plank into one of
            // the box's slots.
            PirateersShip ship = Harbour().ship;
            PirateersPlankBox box = ship.GetComponentInChildren<PirateersPlankBox>();
            PhysicalItem plank = PirateersItem.Live.First(i => i.definition.kind == PirateersItemKind.BoardingPlank).Physical;
            Crew.ServerPlaceAt(ship.transform.TransformPoint(new Vector3(-.7f, 1, 1.8f)), Quaternion.identity, false);
            plank.ServerPickup(Crew);
            PlayerLoop.Run(.3f);
            Flick(box.transform.position);
            Hold("PirateersDrop", .05f);
            Assert.Equal(PhysicalItemState.Socketed, plank.State);
            Assert.Contains(plank.Socket, box.slots);
        }

        [Fact]
        public void ASecondPlayerJoinsAndRevivesADownedCrewmateByHoldingTheRescue()
        {
            // A 100-point hit leaves the first player incapacitated. The second player joins, is
            // chosen and stands on the ship. Holding the left-hand action on the first player's
            // pelvis for 2 seconds is not enough, while 5.5 more seconds, 7.5 in all, must revive
            // with 100 health and no ragdoll.
            PirateersShip ship = Harbour().ship;
            GameObject first = Player;
            first.GetComponent<NetworkHealth>().ServerApplyDamage(new DamageHit(100, first.transform.position, Vector3.down, DismembermentRegion.Torso));
            PirateersSwimmer downed = first.GetComponent<PirateersSwimmer>();
            Assert.True(downed.Incapacitated);
            PlayerLoop.Run(1);
            GameObject second = Start.Gameplay.Join();
            Assert.True(Start.Gameplay.Choose(2));
            PlayerLoop.Run(.5f);
            Assert.Same(second, Player);
            Assert.Same(ship.transform, Motor.MovingSurface);
            Flick(first.GetComponent<NetworkRagdoll>().Pelvis.position);
            Hold("PirateersLeftHand", 2);
            Assert.True(downed.Incapacitated);
            Hold("PirateersLeftHand", 5.5f);
            Assert.False(downed.Incapacitated);
            Assert.False(first.GetComponent<NetworkRagdoll>().IsRagdolled);
            Assert.Equal(100, first.GetComponent<NetworkHealth>().Health);
        }

        [Fact]
        public void EveryJoinedPlayersClientRunsSoACrewmateTowsADrowningPlayerAlong()
        {
            // The first player is put in the water beside the ship and downed, and its position
            // after one second is kept. The second player, once chosen, is placed 1.5 units toward
            // -x from that point, facing +x. It keeps the left hand pressed and walks backwards
            // for 3 seconds. Crew must be the recorded rescuer, the drowning body must have moved
            // 6 to 10 units, and it must stay within 1.5 units of the second player.
            PirateersShip ship = Harbour().ship;
            GameObject first = Player, second = Start.Gameplay.Join();
            Crew.ServerPlaceAt(ship.transform.TransformPoint(new Vector3(-5, -1, 0)), Quaternion.identity, false);
            first.GetComponent<NetworkHealth>().ServerApplyDamage(new DamageHit(100, first.transform.position, Vector3.down, DismembermentRegion.Torso));
            PlayerLoop.Run(1);
            Vector3 drowning = first.transform.position;
            Assert.True(Start.Gameplay.Choose(2));
            Crew.ServerPlaceAt(drowning + new Vector3(-1.5f, 0, 0), Quaternion.Euler(0, 90, 0), false);
            PlayerLoop.Run(1);
            Start.Gameplay.Action("PirateersLeftHand").Press();
            Set("Move", 0, -1, 3);
            Assert.Same(Crew, first.GetComponent<PirateersSwimmer>().rescuer.value);
            Assert.InRange(Vector3.Distance(first.transform.position, drowning), 6, 10);
            Assert.InRange(Vector3.Distance(first.transform.position, second.transform.position), 0, 1.5f);
        }

        [Fact]
        public void ACrewmateWhoLeavesDropsWhatHeHoldsAndTheCrewDepartsWithoutWaitingForHim()
        {
            // The second player takes the compass on the server and then leaves. A destroyed Unity
            // object converts to false, so Assert.False(second) checks its removal. The compass
            // must fall free, and departure must still reach Sailing.
            PirateersSessionState session = Harbour();
            GameObject second = Start.Gameplay.Join();
            PhysicalItem compass = PirateersItem.Live.First(i => i.definition.kind == PirateersItemKind.Compass).Physical;
            compass.ServerPickup(second.GetComponent<Interaction.InteractionController>());
            PlayerLoop.Run(.5f);
            Assert.True(Start.Gameplay.Leave(2));
            PlayerLoop.Run(.5f);
            Assert.False(second);
            Assert.Equal(PhysicalItemState.Free, compass.State);
            Depart(session);
            Assert.Equal(PirateersPhase.Sailing, session.phase.value);
        }

        [Fact]
        public void ACrewMemberInTheSeaByTheSternClimbsAboardByTheRecoveryLadder()
        {
            // The player is placed 1 unit below the ship origin and 5.7 units behind it, where it
            // must be swimming. Clicking the Board action must bring it onto the ship, grounded,
            // within 2 seconds.
            PirateersShip ship = Harbour().ship;
            PirateersSwimmer swimmer = Player.GetComponent<PirateersSwimmer>();
            Crew.ServerPlaceAt(ship.transform.TransformPoint(new Vector3(0, -1, -5.7f)), Quaternion.identity, false);
            PlayerLoop.Run(1);
            Assert.True(swimmer.swimming.value);
            Click(ship.GetComponentsInChildren<PirateersAction>().First(a => a.action == PirateersActionKind.Board).transform.position);
            PlayerLoop.Run(2);
            Assert.False(swimmer.swimming.value);
            Assert.True(ship.Contains(Player.transform.position));
            Assert.True(Motor.IsGrounded);
        }

        [Fact]
        public void RestartFromThePauseMenuReloadsTheGameplaySceneWithAFreshSession()
        {
            // Restarting from the open pause menu must, within 3 seconds, destroy the old session,
            // body and ship, each of which then converts to false, and close the menu. It must
            // also load a different gameplay scene instance whose new session is at AtNassau, with
            // the Nassau scene loaded and the new ship as the player's moving surface.
            PirateersShip ship = Harbour().ship;
            PirateersSessionState session = PirateersSessionState.Current;
            GameObject body = Player;
            Scene scene = SceneManager.GetSceneByName(Start.Gameplay.SceneName);
            Start.Gameplay.PauseMenu.gameObject.SetActive(true);
            Assert.True(Debugging.PauseMenuView.IsOpen);
            Start.Gameplay.PauseMenu.Restart();
            PlayerLoop.Run(3);
            Assert.False(session || body || ship);
            Assert.False(Debugging.PauseMenuView.IsOpen);
            Assert.NotEqual(scene, SceneManager.GetSceneByName(Start.Gameplay.SceneName));
            Assert.Equal(PirateersPhase.AtNassau, PirateersSessionState.Current.phase.value);
            Assert.True(SceneManager.GetSceneByName("PirateersNassau").isLoaded);
            Assert.Same(PirateersSessionState.Current.ship.transform, Motor.MovingSurface);
        }
    }
}
