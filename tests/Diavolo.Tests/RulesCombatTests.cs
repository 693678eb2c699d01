using Diavolo;
using Xunit;

namespace Diavolo.Tests
{
    public class RulesCombatTests
    {
        public RulesCombatTests() { UnityEngine.EngineLoop.Reset(); }

        [Theory]
        [InlineData(TemporalAttack.Ordinary, AttackMoment.Start, true)]
        [InlineData(TemporalAttack.Ordinary, AttackMoment.PreContact, true)]
        [InlineData(TemporalAttack.Blood, AttackMoment.Start, false)]
        [InlineData(TemporalAttack.Blood, AttackMoment.PreContact, false)]
        [InlineData(TemporalAttack.Impale, AttackMoment.Start, false)]
        [InlineData(TemporalAttack.Impale, AttackMoment.PreContact, true)]
        [InlineData(TemporalAttack.Impale, AttackMoment.Contact, true)]
        public void ErasureEndsForEveryAttackButBloodAndImpaleOnlyFromPreContact(TemporalAttack attack, AttackMoment moment, bool ends)
        {
            Assert.Equal(ends, CombatRules.EndsErasure(attack, moment));
        }

        [Fact]
        public void ChargeCompletesAt1Point8SecondsAndCounterChopsTargetsOverHalfAgainAsTall()
        {
            Assert.False(CombatRules.FullyCharged(1.79f));
            Assert.True(CombatRules.FullyCharged(1.8f));
            Assert.True(CombatRules.CounterUsesChop(2f, 3.1f));
            Assert.False(CombatRules.CounterUsesChop(2f, 3f));
        }

        [Fact]
        public void ComboCyclesFiveStepsAndRestartsAfterItsWindow()
        {
            var combo = new ComboSequence();
            for (int i = 0; i < 6; i++) Assert.Equal(i % 5, combo.Take(1f + i));
            // The last Take at t=6 opened a window until 16: a Take exactly at 16 continues, one later restarts.
            Assert.Equal(1, combo.Take(16f));
            Assert.Equal(0, combo.Take(26.01f));
        }

        [Fact]
        public void FinishingASwingShortensTheWindowAndAMissResetsTheChain()
        {
            var combo = new ComboSequence();
            combo.Take(0f); combo.Take(1f);
            combo.Finish(2f, true);
            Assert.Equal(2, combo.Take(2.8f));
            combo.Finish(3f, true);
            Assert.Equal(0, combo.Take(3.9f));
            combo.Take(4f);
            combo.Finish(4.5f, false);
            Assert.Equal(0, combo.Take(4.6f));
        }

        [Theory]
        [InlineData(40f, 2f, 1f, 1002.0)]          // apparent 30 deg, 10 deg left over
        [InlineData(20f, 2f, 1f, 2.0)]             // inside the apparent size: distance alone
        [InlineData(5f, 1f, 3f, 1.0)]              // radius beyond distance: apparent 90 deg
        [InlineData(30f, 10f, -2f, 3010.0)]        // negative radius counts as 0; 30 deg left over still allowed
        [InlineData(30.01f, 10f, 0f, double.PositiveInfinity)] // more than 30 deg outside the target
        [InlineData(0f, 41f, 1f, 41.0)]            // surface exactly at 40 m
        [InlineData(0f, 41f, 0.5f, double.PositiveInfinity)] // surface past 40 m
        [InlineData(90f, 2f, 5f, double.PositiveInfinity)]   // behind or beside the aim
        [InlineData(0f, 0f, 1f, double.PositiveInfinity)]    // no distance
        public void UltimateAimScoresAngleOutsideTheTargetThenDistance(float angle, float distance, float radius, double expected)
        {
            Assert.Equal(expected, UltimateAimRules.Score(angle, distance, radius), 2);
        }
    }
}
