/*
 * Holds a drill's tunable scoring settings and turns each judged beat into points, an accuracy
 * weight and a streak multiplier. Clamp repairs hand-edited values. Zero or negative windows fall
 * back to Default, and the windows are pulled into nesting: perfect within good, and good within
 * the wider of early and late. Window bundles the four windows for judging, so reading it after
 * Clamp gives windows that keep that order.
 */
using System;
using UnityEngine;

namespace Eltedor.Training
{
    // How a drill judges and pays: the timing windows, the points per grade, the
    // streak bonus and what a stray input does to the streak.
    [Serializable]
    public struct ScoringRules
    {
        [Tooltip("Seconds either side of the beat that still count as perfect.")]
        public float perfectWindow;
        [Tooltip("Seconds either side of the beat that still count as good.")]
        public float goodWindow;
        [Tooltip("How early an input may come and still be judged against the beat.")]
        public float earlyWindow;
        [Tooltip("How late an input may come and still be judged against the beat.")]
        public float lateWindow;

        public int perfectPoints;
        public int goodPoints;
        [Tooltip("Points for an early or late hit.")]
        public int offBeatPoints;

        [Tooltip("Each hit in the streak adds this much to the points multiplier...")]
        public float streakBonusPerHit;
        [Tooltip("...up to this many hits.")]
        public int streakBonusCap;

        public StrayPolicy strayPolicy;

        public static ScoringRules Default => new ScoringRules
        {
            perfectWindow = 0.07f,
            goodWindow = 0.13f,
            earlyWindow = 0.22f,
            lateWindow = 0.22f,
            perfectPoints = 100,
            goodPoints = 60,
            offBeatPoints = 25,
            streakBonusPerHit = 0.05f,
            streakBonusCap = 20,
            strayPolicy = StrayPolicy.Ignore,
        };

        public void Clamp()
        {
            ScoringRules d = Default;
            // A window of zero or less takes the default 0.22; anything else is held to 0.02..1,
            // so 1.5 becomes 1 and 0.01 becomes 0.02.
            earlyWindow = earlyWindow > 0f ? Mathf.Clamp(earlyWindow, 0.02f, 1f) : d.earlyWindow;
            lateWindow = lateWindow > 0f ? Mathf.Clamp(lateWindow, 0.02f, 1f) : d.lateWindow;
            // Runs after the early and late lines so it caps against their clamped values: early
            // 0.1 and late 0.05 turn a good window of 0.13 into 0.1.
            goodWindow = goodWindow > 0f ? Mathf.Min(goodWindow, Mathf.Max(earlyWindow, lateWindow)) : d.goodWindow;
            // Capped by the already capped good window, so a perfect of 0.07 under a good of 0.05
            // becomes 0.05.
            perfectWindow = perfectWindow > 0f ? Mathf.Min(perfectWindow, goodWindow) : d.perfectWindow;
            // Points and streak settings only get a floor of zero; there is no upper bound.
            perfectPoints = Mathf.Max(0, perfectPoints);
            goodPoints = Mathf.Max(0, goodPoints);
            offBeatPoints = Mathf.Max(0, offBeatPoints);
            streakBonusPerHit = Mathf.Max(0f, streakBonusPerHit);
            streakBonusCap = Mathf.Max(0, streakBonusCap);
        }

        public BeatWindow Window => new BeatWindow(earlyWindow, lateWindow, perfectWindow, goodWindow);

        public int PointsFor(BeatGrade grade)
        {
            switch (grade)
            {
                case BeatGrade.Perfect: return perfectPoints;
                case BeatGrade.Good: return goodPoints;
                case BeatGrade.Early:
                // Early and late share one payout; any other grade earns nothing.
                case BeatGrade.Late: return offBeatPoints;
                default: return 0;
            }
        }

        // The multiplier a hit earns on top of its streak so far.
        public float StreakMultiplier(int streak) => 1f + Mathf.Min(Mathf.Max(streak, 0), Mathf.Max(streakBonusCap, 0)) * Mathf.Max(streakBonusPerHit, 0f);

        // How much a judged beat counts toward accuracy.
        public static float AccuracyWeight(BeatGrade grade)
        {
            switch (grade)
            {
                case BeatGrade.Perfect: return 1f;
                case BeatGrade.Good: return 0.75f;
                case BeatGrade.Early:
                case BeatGrade.Late: return 0.4f;
                default: return 0f;
            }
        }
    }
}
