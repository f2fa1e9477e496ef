/*
 * Pins the pure game rules with fixed inputs and expected outputs, one fact per family: harbour
 * exit and crew recovery, payment and damage, swimming stamina, rope purchase, tribute, mechanisms
 * and the loot ledger. Each fact calls static methods directly with no scene, so the cases read as
 * a table of boundaries: equal values, negatives, zero, NaN and overflow. Only the ledger fact
 * keeps state across calls, so its order of credits and resets matters.
 */
using Pirateers;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class RulesTests
    {
        [Fact]
        public void HarbourExitNeedsLoadingPhaseAndFlatDistanceOfAtLeastTwentyMetres()
        {
            Vector3 berth = new Vector3(10, 0, 10);
            // 50 m of height plus 25 m along z passes when the last argument is 25, so height does
            // not count toward the distance.
            Assert.True(PirateersRules.HarbourExit(PirateersPhase.Loading, berth, berth + new Vector3(0, 50, 25), 25));
            // 24 m fails against 25, so reaching the distance exactly is enough.
            Assert.False(PirateersRules.HarbourExit(PirateersPhase.Loading, berth, berth + new Vector3(0, 50, 24), 25));
            // 19 m fails even though the last argument is only 5, matching the twenty-metre floor
            // in the fact's name.
            Assert.False(PirateersRules.HarbourExit(PirateersPhase.Loading, berth, berth + new Vector3(19, 0, 0), 5));
            // Sailing refuses at any distance.
            Assert.False(PirateersRules.HarbourExit(PirateersPhase.Sailing, berth, berth + new Vector3(0, 0, 40), 25));
            // A NaN position fails instead of slipping through a comparison.
            Assert.False(PirateersRules.HarbourExit(PirateersPhase.Loading, berth, new Vector3(float.NaN, 0, 0), 25));
        }

        [Fact]
        public void CrewRecoveryOnlyInHarbourWhenEveryConnectedPlayerIsDead()
        {
            // True needs the third count at zero and the second above it; AtNassau and Loading
            // both qualify.
            Assert.True(PirateersRules.NeedsHubCrewRecovery(PirateersPhase.AtNassau, 2, 0));
            Assert.True(PirateersRules.NeedsHubCrewRecovery(PirateersPhase.Loading, 1, 0));
            Assert.False(PirateersRules.NeedsHubCrewRecovery(PirateersPhase.Loading, 2, 1));
            Assert.False(PirateersRules.NeedsHubCrewRecovery(PirateersPhase.Sailing, 2, 0));
            // With zero in the second argument the answer is false, so an empty session never asks
            // for recovery.
            Assert.False(PirateersRules.NeedsHubCrewRecovery(PirateersPhase.AtNassau, 0, 0));
        }

        [Fact]
        public void PaymentImpactAndRopeRules()
        {
            Assert.Equal(20, PirateersRules.Payment(3, 2));
            // A small first argument against a large second yields 0, never a negative payment.
            Assert.Equal(0, PirateersRules.Payment(1, 5));
            // A negative second argument gives 30, more than the 20 that a positive one gives.
            Assert.Equal(30, PirateersRules.Payment(3, -4));
            // 86 is 100 less 14 for the one unit by which 5 exceeds 4; at 3 nothing is lost, and
            // at 50 the result stops at 0.
            Assert.Equal(86f, PirateersRules.ImpactIntegrity(100, 5, 4, 14));
            Assert.Equal(100f, PirateersRules.ImpactIntegrity(100, 3, 4, 14));
            Assert.Equal(0f, PirateersRules.ImpactIntegrity(10, 50, 4, 14));
            // The normal has length 5 yet the result is 3, the size of the velocity's -3 along it,
            // so the normal's length does not scale the result and the sign is dropped.
            Assert.Equal(3f, PirateersRules.NormalImpactSpeed(new Vector3(4, -3, 0), Vector3.up * 5));
            // The rope breaks when the first value exceeds the third or the second exceeds the
            // fourth; at exactly 10 and 2 it holds.
            Assert.True(PirateersRules.RopeBreaks(11, 0, 10, 2));
            Assert.True(PirateersRules.RopeBreaks(5, 2.5f, 10, 2));
            Assert.False(PirateersRules.RopeBreaks(10, 2, 10, 2));
        }

        [Fact]
        public void SwimmingStaminaDrainsFasterWhenSwimmingFastAndCarrying()
        {
            // With 10 as the third argument, one unit drains a tenth; fast swimming raises that to
            // .17 and carrying multiplies it by 1.5.
            Assert.Equal(.9f, PirateersRules.SwimmingStamina(1, 1, 10, false, false), 4);
            Assert.Equal(1 - .17f * 1.5f, PirateersRules.SwimmingStamina(1, 1, 10, true, true), 4);
            // A negative second argument leaves stamina at full rather than raising it.
            Assert.Equal(1f, PirateersRules.SwimmingStamina(1, -3, 10, true, false));
            // A zero third argument empties stamina at once.
            Assert.Equal(0f, PirateersRules.SwimmingStamina(.5f, 1, 0, false, false));
        }

        [Fact]
        public void BuyingRopeTakesThePriceOrChangesNothing()
        {
            // 25 coins at price 10 leaves 15 and one more rope.
            Assert.True(PirateersRules.BuyRope(25, 2, 10, out int wallet, out int ropes));
            Assert.Equal((15, 3), (wallet, ropes));
            // A refused purchase still writes the out values, equal to the inputs.
            Assert.False(PirateersRules.BuyRope(9, 2, 10, out wallet, out ropes));
            Assert.Equal((9, 2), (wallet, ropes));
            // A rope count at int.MaxValue is refused instead of wrapping.
            Assert.False(PirateersRules.BuyRope(100, int.MaxValue, 10, out wallet, out ropes));
            Assert.Equal((100, int.MaxValue), (wallet, ropes));
            // A price of 0 is refused.
            Assert.False(PirateersRules.BuyRope(100, 2, 0, out _, out _));
        }

        [Fact]
        public void TributeAndContractsScaleWithThePeriod()
        {
            // The target rises from 120 at period 0 to 240 at period 2; negative periods count as
            // 0.
            Assert.Equal(120, PirateersTributeRules.Target(0));
            Assert.Equal(240, PirateersTributeRules.Target(2));
            Assert.Equal(120, PirateersTributeRules.Target(-3));
            // By period 2 a contract is worth half again, a negative base gives 0 and a negative
            // period leaves the base unchanged.
            Assert.Equal(150, PirateersTributeRules.ContractValue(100, 2));
            Assert.Equal(0, PirateersTributeRules.ContractValue(-100, 2));
            Assert.Equal(100, PirateersTributeRules.ContractValue(100, -1));
            // Period 3 is the first past the deadline.
            Assert.False(PirateersTributeRules.Deadline(2));
            Assert.True(PirateersTributeRules.Deadline(3));
            // Rank text is read straight from the number given.
            Assert.Equal("Feared crew", PirateersTributeRules.Rank(2));
            Assert.Equal("Wealthy operation", PirateersTributeRules.Rank(7));
        }

        [Fact]
        public void MechanismRules()
        {
            // The wheel value stops at plus or minus 540 whatever the push, and a NaN input leaves
            // the first value unchanged.
            Assert.Equal(540f, PirateersMechanismRules.Wheel(500, 90));
            Assert.Equal(-540f, PirateersMechanismRules.Wheel(-500, -90));
            Assert.Equal(12f, PirateersMechanismRules.Wheel(12, float.NaN));
            // Only a first value of 1 with the third a third of a unit past the fourth counts; 0.2
            // past does not, and first values 0 or 2 fail.
            Assert.True(PirateersMechanismRules.Stroke(1, 0, 10 + 1.0 / 3, 10));
            Assert.False(PirateersMechanismRules.Stroke(0, 0, 20, 10));
            Assert.False(PirateersMechanismRules.Stroke(1, 0, 10.2, 10));
            Assert.False(PirateersMechanismRules.Stroke(2, 0, 20, 10));
            // Sail pull is 0 at 1/12; .5 gives .5 less 1/12, about .4167.
            Assert.Equal(0f, PirateersMechanismRules.SailPull(1f / 12));
            Assert.Equal(.4167f, PirateersMechanismRules.SailPull(.5f), 3);
            // Tension is 0 below the length, .5 at 0.75 beyond it and caps at 1.
            Assert.Equal(0f, PirateersMechanismRules.AnchorTension(9, 10));
            Assert.Equal(.5f, PirateersMechanismRules.AnchorTension(10.75f, 10), 4);
            Assert.Equal(1f, PirateersMechanismRules.AnchorTension(30, 10));
        }

        [Fact]
        public void LootLedgerCreditsEachPieceOnceAndPaysOnlyAboveThePenalty()
        {
            var ledger = new PirateersLootLedger();
            // The 30 set here is a penalty that credits must cover before anything becomes
            // payable.
            ledger.Reset(30);
            // The first 20 go wholly against the penalty.
            Assert.True(ledger.TryCredit("gold:1", 20, out int payable));
            Assert.Equal(0, payable);
            Assert.False(ledger.TryCredit("gold:1", 20, out payable));
            // The second 20 takes the gross to 40, which is 10 above the penalty.
            Assert.True(ledger.TryCredit("gold:2", 20, out payable));
            Assert.Equal(10, payable);
            // Empty ids and negative amounts are rejected and change neither total, as the Gross
            // and Net check shows.
            Assert.False(ledger.TryCredit("", 5, out _));
            Assert.False(ledger.TryCredit("gold:3", -5, out _));
            Assert.Equal((40, 10), (ledger.Gross, ledger.Net));
            // Reset also forgets credited ids, so gold:1 counts again and with no penalty pays in
            // full.
            ledger.Reset(0);
            Assert.True(ledger.TryCredit("gold:1", 20, out payable));
            Assert.Equal(20, payable);
        }
    }
}
