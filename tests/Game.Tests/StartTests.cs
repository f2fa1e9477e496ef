/*
 * Starts the game from its entry point and checks the first seconds in Nassau: the opening scene,
 * notice and where the crew stands, then the first contract taken by walking to the board and
 * clicking. Play collects every logged line while it runs, so facts can assert on screen notices
 * and on the absence of errors.
 */
using System.Collections.Generic;
using Pirateers;
using Player;
using Start;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Game.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Starts gameplay, runs three seconds, runs the optional step, then the given seconds; the
        /// handler is removed in finally, so a failing step leaves no subscription for later tests.
        /// </summary>
        static List<string> Play(System.Action afterStart, float seconds)
        {
            var lines = new List<string>();
            Debug.Logged += lines.Add;
            try
            {
                Start.Gameplay.Start();
                PlayerLoop.Run(3);
                afterStart?.Invoke();
                PlayerLoop.Run(seconds);
            }
            finally { Debug.Logged -= lines.Add; }
            return lines;
        }

        [Fact]
        public void TheSessionOpensNassauShowsTheHarbourNoticeAndTheCrewStandsOnTheShip()
        {
            List<string> lines = Play(null, .5f);
            PirateersSessionState session = PirateersSessionState.Current;
            Assert.True(SceneManager.GetSceneByName("PirateersNassau").isLoaded);
            Assert.Equal(PirateersPhase.AtNassau, session.phase.value);
            Assert.Contains("[screen] Nassau: choose a contract and stage supplies at the dock.", lines);
            // Any line starting with Error or Exception fails the start.
            Assert.DoesNotContain(lines, line => line.StartsWith("Error") || line.StartsWith("Exception"));
            PlayerMotor motor = Start.Gameplay.LocalPlayer.GetComponent<PlayerMotor>();
            Assert.True(session.ship.Contains(motor.transform.position));
            Assert.True(motor.IsGrounded);
            // The crew stands grounded on the ship, which serves as its moving surface.
            Assert.Same(session.ship.transform, motor.MovingSurface);
        }

        [Fact]
        public void TheFirstContractBoardTakesItsOfferAndClearsTheOthers()
        {
            List<string> lines = Play(() =>
            {
                // One fixed step with a horizontal look of 900 turns the crew toward the board
                // before a 0.6 s walk forward.
                Start.Gameplay.Action("Look").Set(new Vector2(900, 0));
                PlayerLoop.Step(Time.fixedDeltaTime);
                Start.Gameplay.Action("Look").Set(Vector2.zero);
                Start.Gameplay.Action("Move").Set(new Vector2(0, 1));
                PlayerLoop.Run(.6f);
                Start.Gameplay.Action("Move").Set(Vector2.zero);
                PlayerLoop.Run(.2f);
                // A short left-hand press takes the board's offer.
                Start.Gameplay.Action("PirateersLeftHand").Press();
                PlayerLoop.Run(.1f);
                Start.Gameplay.Action("PirateersLeftHand").Release();
            }, 2);
            PirateersSessionState session = PirateersSessionState.Current;
            Assert.Equal(PirateersPhase.Loading, session.phase.value);
            Assert.Contains("[screen] Load all 3 loads. Tie-downs are optional. Gather aboard to depart.", lines);
            // Offer 0 is selected, and all three of its loads are accepted wine resting between .9
            // and 1.6 m.
            Assert.Equal(0, session.Board.selected.value);
            Assert.Equal(3, session.Cargo.Count);
            foreach (PirateersCargo box in session.Cargo)
            {
                Assert.True(box.accepted.value);
                Assert.Equal(PirateersCargoKind.Wine, box.kind);
                Assert.InRange(box.transform.position.y, .9f, 1.6f);
            }
            // Only these three cargo objects remain, so the other offers' loads were removed.
            Assert.Equal(3, Object.FindObjectsByType<PirateersCargo>().Length);
        }
    }
}
