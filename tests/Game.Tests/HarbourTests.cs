/*
 * Plays the gameplay scene from its start as the host does, feeding input through the FromTheStart
 * helpers and judging the result by what is printed. The constructor hooks the static Debug.Logged
 * event before the scene starts and plays one second, so each test begins settled in the harbour
 * with every line since startup kept; Dispose unhooks it. The move and look amounts walk the crew
 * to particular fixtures, so they depend on the harbour layout.
 */
using System.Collections.Generic;
using System.Linq;
using Physical;
using Pirateers;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static Game.Tests.FromTheStart;

namespace Game.Tests
{
    /// <summary>The harbour from the start, driven as the host drives it.</summary>
    public class HarbourTests : System.IDisposable
    {
        /// <summary>
        /// Every logged message in order; screen text arrives as "[screen] " lines, with a title
        /// and its instruction joined by a newline.
        /// </summary>
        readonly List<string> lines = new();

        /// <summary>Hosts the gameplay scene and plays a second, keeping what is printed.</summary>
        public HarbourTests()
        {
            // Subscribed before the scene starts, so lines printed during startup are kept too.
            Debug.Logged += lines.Add;
            Start.Gameplay.Start();
            PlayerLoop.Run(1);
        }

        /// <summary>
        /// Logged is static, so without this the handler would keep adding to this instance's list
        /// through later tests.
        /// </summary>
        public void Dispose() => Debug.Logged -= lines.Add;

        [Fact]
        public void AimingAtTheSailRopeShowsItsPrompt()
        {
            Set("Move", -1, 0, .04f);
            Set("Move", 0, 1, .45f);
            PlayerLoop.Run(.5f);
            Assert.Contains("[screen] Sail rope\n[LMB/RMB] Grip sail rope", lines);
        }

        [Fact]
        public void AContractBoardRefusesASecondContractWithItsReasonOnScreen()
        {
            PlayerLoop.Run(2);
            Set("Move", 1, -.06f, .98f);
            Set("Look", 900, 0, Time.fixedDeltaTime);
            Hold("<Mouse>/leftButton", .1f);
            PlayerLoop.Run(1);
            // The refused click leaves the session in its Loading phase, unchanged.
            Assert.Equal(PirateersPhase.Loading, PirateersSessionState.Current.phase.value);
            Assert.Contains("[screen] Contract board\nA contract is already under way.", lines);
        }

        [Fact]
        public void ALeftClickByControlPathMansTheWheel()
        {
            Set("Look", 1800, 0, Time.fixedDeltaTime);
            Set("Move", -1, 0, .19f);
            Set("Move", 0, 1, .6f);
            PlayerLoop.Run(.3f);
            // Presses every action bound to the left mouse control path rather than one named
            // action, so the wheel must answer whichever action carries that binding.
            foreach (InputAction action in InputAction.Bound("<Mouse>/leftButton")) action.Press();
            PlayerLoop.Run(.1f);
            Assert.IsType<PirateersWheel>(Crew.CurrentStation);
            Assert.Contains("[screen] Hold LMB - look around the wheel to turn - release to let go", lines);
        }
    
        [Fact]
        public void AThrownCrateLeavesItsThrowerUnhurtAndIntactUntilItLands()
        {
            Set("Look", 900, 0, Time.fixedDeltaTime);
            Set("Move", 0, 1, .6f);
            Hold("<Mouse>/leftButton", .1f);
            PlayerLoop.Run(2);
            Set("Move", -1, 0, .4f);
            Set("Move", 0, 1, 1);
            Set("Move", 1, 0, .35f);
            Set("Look", 0, -300, Time.fixedDeltaTime);
            PlayerLoop.Run(.3f);
            Hold("<Mouse>/leftButton", .1f);
            // Kept now, because HeldItem no longer points at the crate once it has been thrown.
            PirateersCargo crate = Crew.HeldItem.GetComponent<PirateersCargo>();
            Set("Look", 0, 450, Time.fixedDeltaTime);
            Hold("PirateersDrop", 1);
            PlayerLoop.Run(.3f);
            Assert.Equal(100, crate.integrity.value);
            Assert.Equal(PhysicalItemState.Free, crate.GetComponent<PhysicalItem>().State);
            Assert.True(Vector3.Distance(crate.transform.position, Crew.transform.position) > 2);
            Assert.Equal(100, Crew.GetComponent<NetworkHealth>().Health);
        }
    
        [Fact]
        public void HoldingACapstanBarAndPushingStowsTheAnchorAndDepartureIsNoLongerRefusedForIt()
        {
            PirateersSessionState session = PirateersSessionState.Current;
            PirateersAnchorRope capstan = session.ship.GetComponentInChildren<PirateersAnchorRope>();
            Set("Look", 900, 0, Time.fixedDeltaTime);
            Set("Move", 0, 1, .6f);
            Hold("<Mouse>/leftButton", .1f);
            Set("Look", -900, 0, Time.fixedDeltaTime);
            PlayerLoop.Run(18);
            // While the anchor is out, its reason is the one reported, even though the boxes are
            // not loaded yet either.
            Assert.False(session.CanDepart(false, out string reason));
            Assert.Equal("Recover and stow the anchor before travelling.", reason);
            Set("Move", -1, 0, .22f);
            Set("Move", 0, 1, .64f);
            Set("Look", -360, -320, Time.fixedDeltaTime);
            PlayerLoop.Run(.2f);
            foreach (InputAction action in InputAction.Bound("<Mouse>/leftButton")) action.Press();
            // Pushing forward while gripping the bar is what stows the anchor; fifty seconds gives
            // it time to finish.
            Set("Move", 0, 1, 50);
            Assert.True(capstan.Stowed);
            // Only the reason matters here: it has moved on to the cargo, so the anchor no longer
            // blocks departure.
            session.CanDepart(false, out reason);
            Assert.Equal("Load every surviving box aboard.", reason);
        }
    
        [Fact]
        public void TheStowedAnchorComesOffAtItsCleatGoesBackInItsSocketAndDropsFromTheCapstan()
        {
            PirateersAnchorRope capstan = PirateersSessionState.Current.ship.GetComponentInChildren<PirateersAnchorRope>();
            capstan.RestoreToBerth();
            PlayerLoop.Run(.5f);
            Set("Move", 1, 0, .38f);
            Set("Move", 0, 1, 1.3f);
            Set("Move", -1, 0, .27f);
            Set("Look", -610, -520, Time.fixedDeltaTime);
            PlayerLoop.Run(.3f);
            // The click is made with F held down, and the anchor comes away into the crew's hand,
            // leaving the capstan with no load.
            foreach (InputAction action in InputAction.Bound("<Keyboard>/f")) action.Press();
            PlayerLoop.Run(.1f);
            Hold("<Mouse>/leftButton", 1);
            foreach (InputAction action in InputAction.Bound("<Keyboard>/f")) action.Release();
            PhysicalItem anchor = Crew.HeldItem;
            Assert.NotNull(anchor.GetComponent<PirateersAnchorLoad>());
            Assert.Null(capstan.load.value);

            Set("Look", 187, 113, Time.fixedDeltaTime);
            PlayerLoop.Run(.3f);
            Hold("<Mouse>/leftButton", .1f);
            PlayerLoop.Run(.5f);
            Assert.True(capstan.Stowed);
            // Back in its socket, the very same item becomes the capstan's load again and counts
            // as stowed.
            Assert.Same(anchor, capstan.load.value.GetComponent<PhysicalItem>());

            Set("Look", -1609, -143, Time.fixedDeltaTime);
            PlayerLoop.Run(.3f);
            Hold("<Mouse>/leftButton", .1f);
            PlayerLoop.Run(1);
            Assert.False(capstan.Stowed);
            // Clicking it at the capstan lets the anchor drop, and the capstan's length passes 1.
            Assert.True(capstan.length.value > 1);
        }
    
        [Fact]
        public void TheOffersMarkersShowOverTheQuay()
        {
            Set("Look", 900, 0, Time.fixedDeltaTime);
            PlayerLoop.Run(1);
            Assert.Contains("[screen] Wine run · 3 loads · 50 coins maximum (complete delivery)", lines);
            Assert.Contains("[screen] Mixed hold · 6 loads · 92 coins maximum (complete delivery)", lines);
        }

        [Fact]
        public void TheAcceptedLoadsShowTheirMarkersAndALitKegItsFuse()
        {
            PlayerLoop.Run(2);
            PirateersSessionState.Current.AcceptJob(2);
            Set("Look", 900, 0, Time.fixedDeltaTime);
            PlayerLoop.Run(1);
            Assert.Contains("[screen] Wine · 100%", lines);
            Assert.Contains("[screen] Gunpowder · 100%", lines);
            // Takes the first cargo carrying an explosive component; First(keg => keg) relies on
            // Unity's object-to-bool test to skip the nulls Select gives for other cargo.
            PirateersSessionState.Current.Cargo.Select(c => c.GetComponent<PirateersExplosiveCargo>()).First(keg => keg).Arm();
            PlayerLoop.Run(.5f);
            // Read half a second after arming and matched by prefix, so only the whole seconds of
            // the fuse are checked.
            Assert.Contains(lines, line => line.StartsWith("[screen] ! FUSE 4."));
        }
    }
}
