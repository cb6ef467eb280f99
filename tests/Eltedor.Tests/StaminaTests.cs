/*
 * Checks the training stamina bar under default settings: exhaustion with a gap between setting
 * and clearing it, regen that waits after spending and depends on rest and recent load, the bar's
 * limits, the power and speed scales, and how Clamp repairs bad settings.
 */
using System.Collections.Generic;
using Eltedor.Training;
using Xunit;

namespace Eltedor.Tests
{
    public class StaminaTests
    {
        static TrainingStamina Fresh()
        {
            var s = new TrainingStamina(StaminaSettings.Default);
            s.Reset();
            return s;
        }

        [Fact]
        public void ExhaustionSetsAtTheLowThresholdAndClearsOnlyAtTheRecoveryThreshold()
        {
            var s = Fresh();
            var flips = new List<bool>();
            // The final check expects exactly one set and one clear, so each threshold crossing
            // fires the event once.
            s.ExhaustionChanged += flips.Add;

            // From full, 0.85 leaves 0.15, which is not exhausted; another 0.05 leaves 0.10, which
            // is.
            s.Spend(0.85f);
            Assert.False(s.Exhausted);
            s.Spend(0.05f);
            Assert.True(s.Exhausted);

            while (s.Current01 < 0.25f) s.Tick(0.1f, resting: true);
            Assert.True(s.Exhausted);
            while (s.Current01 < 0.30f) s.Tick(0.1f, resting: true);
            Assert.False(s.Exhausted);
            Assert.Equal(new[] { true, false }, flips);
        }

        [Fact]
        public void RegenWaitsOutTheTwitchGuardIsFasterAtRestAndSlowerUnderLoad()
        {
            var s = Fresh();
            s.Spend(0.5f);
            // A 0.05 s tick right after spending adds nothing, because the twitch guard holds
            // regen back.
            s.Tick(0.05f, resting: false);
            Assert.Equal(0.5f, s.Current01, 5);

            var working = Fresh(); working.Spend(0.5f);
            var resting = Fresh(); resting.Spend(0.5f);
            working.Tick(0.5f, resting: false);
            resting.Tick(0.5f, resting: true);
            Assert.Equal(2.6f, (resting.Current01 - 0.5f) / (working.Current01 - 0.5f), 3);

            var light = Fresh();
            light.Spend(0.02f);
            var heavy = Fresh();
            // Ten spends of 0.03 are a heavier recent load than one spend of 0.02, so the same
            // tick regains less.
            for (int i = 0; i < 10; i++) heavy.Spend(0.03f);
            float lightBefore = light.Current01, heavyBefore = heavy.Current01;
            light.Tick(0.5f, false);
            heavy.Tick(0.5f, false);
            Assert.True(light.Current01 - lightBefore > heavy.Current01 - heavyBefore);
        }

        [Fact]
        public void TheBarStaysBetweenEmptyAndMaxAndScalesPowerAndSpeed()
        {
            var s = Fresh();
            Assert.Equal(1f, s.PowerScale, 5);
            s.Spend(0f);
            s.Spend(-1f);
            Assert.Equal(1f, s.Current01);
            s.Tick(5f, resting: true);
            Assert.Equal(1f, s.Current01);

            // Spending 3, more than the whole bar, stops at empty, where power scales to 0.6 and
            // speed to 0.7.
            s.Spend(3f);
            Assert.Equal(0f, s.Current01);
            Assert.Equal(0.6f, s.PowerScale, 5);
            Assert.Equal(0.7f, s.SpeedScale, 5);

            s.Reset();
            Assert.Equal(1f, s.Current01);
            Assert.False(s.Exhausted);
        }

        [Fact]
        public void ClampKeepsTheRecoveryGapAndFallsBackForUnsetRates()
        {
            var settings = new StaminaSettings { max = 50f, exhaustedThreshold = 0.4f, recoveryThreshold = 0.1f };
            // Clamp cuts max to 10 and lifts a recovery threshold that sits below the exhausted
            // one to 0.02 above it; rates left unset fall back to 0.075 and 3.5.
            settings.Clamp();
            Assert.Equal(10f, settings.max);
            Assert.Equal(0.42f, settings.recoveryThreshold, 5);
            Assert.Equal(0.075f, settings.sustainableSpendPerSecond);
            Assert.Equal(3.5f, settings.spendRateTau);
        }
    }
}
