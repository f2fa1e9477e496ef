using System.Linq;
using Interaction;
using Physical;
using Pirateers;
using Player;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Game.Tests
{
    public class CrewTests
    {
        static GameObject Player => Start.Gameplay.LocalPlayer;
        static InteractionController Controller => Player.GetComponent<InteractionController>();
        static PlayerMotor Motor => Player.GetComponent<PlayerMotor>();

        /// <summary>The start's scene, run until the session has opened Nassau; its ship.</summary>
        static PirateersShip Begin()
        {
            Start.Gameplay.Start();
            PlayerLoop.Run(3);
            return PirateersSessionState.Current.ship;
        }

        static void Move(float x, float y, float seconds)
        {
            Start.Gameplay.Action("Move").Set(new Vector2(x, y));
            PlayerLoop.Run(seconds);
            Start.Gameplay.Action("Move").Set(Vector2.zero);
        }

        static void Hold(string action, float seconds)
        {
            Start.Gameplay.Action(action).Press();
            PlayerLoop.Run(seconds);
            Start.Gameplay.Action(action).Release();
            PlayerLoop.Step(Time.fixedDeltaTime);
        }

        static void Look(Vector2 delta)
        {
            Start.Gameplay.Action("Look").Set(delta);
            PlayerLoop.Step(Time.fixedDeltaTime);
            Start.Gameplay.Action("Look").Set(Vector2.zero);
        }

        /// <summary>Turns the view onto a point with one look delta, as the mouse would.</summary>
        static void AimAt(Vector3 point)
        {
            Ray aim = Controller.AimRay;
            Vector3 from = Quaternion.LookRotation(aim.direction).eulerAngles, to = Quaternion.LookRotation(point - aim.origin).eulerAngles;
            Look(new Vector2(Mathf.DeltaAngle(from.y, to.y), -Mathf.DeltaAngle(from.x, to.x)) / Motor.lookSensitivity);
        }

        [Fact]
        public void APlayerClimbsTheLookoutLadderThroughTheHatchAndStandsAtTheLookout()
        {
            PirateersShip ship = Begin();
            PirateersLookoutHatch hatch = ship.GetComponentInChildren<PirateersLookoutHatch>();
            Assert.True(hatch.landingBoard.activeSelf);
            Move(1, 0, .59f);
            Move(0, 1, .3f);
            Hold("PirateersLeftHand", .1f);
            Assert.IsType<PirateersLookoutLadder>(Controller.CurrentStation);
            Assert.False(hatch.landingBoard.activeSelf);
            Move(0, 1, 4);
            PlayerLoop.Run(.5f);
            Assert.Null(Controller.CurrentStation);
            Assert.True(hatch.landingBoard.activeSelf);
            Assert.True(ship.OnLookout(Player.transform.position));
            Assert.True(Motor.IsGrounded);
            Assert.Same(ship.transform, Motor.MovingSurface);
        }

        [Fact]
        public void TheSwingRopeCarriesAPlayerFromTheDeckAcrossToTheQuay()
        {
            PirateersShip ship = Begin();
            PirateersSwingRope rope = ship.GetComponentInChildren<PirateersSwingRope>();
            Look(new Vector2(900, 0));
            Move(1, 0, .55f);
            AimAt(rope.grip.position + Vector3.up * .3f);
            Hold("PirateersLeftHand", .04f);
            Assert.Same(rope, Controller.CurrentStation);
            Move(0, 1, 3);
            Hold("Jump", .1f);
            PlayerLoop.Run(2);
            Assert.Null(Controller.CurrentStation);
            Assert.True(Motor.IsGrounded);
            Assert.False(ship.Contains(Player.transform.position));
            Assert.True(Player.transform.position.x - ship.transform.position.x > 6);
        }

        [Fact]
        public void APlankLetGoOverItsBoxIsStoredInTheSlot()
        {
            PirateersShip ship = Begin();
            PirateersPlankBox box = ship.GetComponentInChildren<PirateersPlankBox>();
            PhysicalItem plank = PirateersItem.Live.First(i => i.definition.kind == PirateersItemKind.BoardingPlank).Physical;
            Controller.ServerPlaceAt(ship.transform.TransformPoint(new Vector3(-.7f, 1, 1.8f)), Quaternion.identity, false);
            plank.ServerPickup(Controller);
            PlayerLoop.Run(.3f);
            AimAt(box.transform.position);
            Hold("PirateersDrop", .05f);
            Assert.Equal(PhysicalItemState.Socketed, plank.State);
            Assert.Contains(plank.Socket, box.slots);
        }

        [Fact]
        public void ASecondPlayerJoinsAndRevivesADownedCrewmateByHoldingTheRescue()
        {
            PirateersShip ship = Begin();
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
            AimAt(first.GetComponent<NetworkRagdoll>().Pelvis.position);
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
            PirateersShip ship = Begin();
            GameObject first = Player, second = Start.Gameplay.Join();
            Controller.ServerPlaceAt(ship.transform.TransformPoint(new Vector3(-5, -1, 0)), Quaternion.identity, false);
            first.GetComponent<NetworkHealth>().ServerApplyDamage(new DamageHit(100, first.transform.position, Vector3.down, DismembermentRegion.Torso));
            PlayerLoop.Run(1);
            Vector3 drowning = first.transform.position;
            Assert.True(Start.Gameplay.Choose(2));
            Controller.ServerPlaceAt(drowning + new Vector3(-1.5f, 0, 0), Quaternion.Euler(0, 90, 0), false);
            PlayerLoop.Run(1);
            Start.Gameplay.Action("PirateersLeftHand").Press();
            Move(0, -1, 3);
            Assert.Same(Controller, first.GetComponent<PirateersSwimmer>().rescuer.value);
            Assert.InRange(Vector3.Distance(first.transform.position, drowning), 6, 10);
            Assert.InRange(Vector3.Distance(first.transform.position, second.transform.position), 0, 1.5f);
        }

        [Fact]
        public void RestartFromThePauseMenuReloadsTheGameplaySceneWithAFreshSession()
        {
            PirateersShip ship = Begin();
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
