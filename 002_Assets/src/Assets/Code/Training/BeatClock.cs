/*
 * Holds the timing types for training drills. TempoProfile stores per-difficulty beat rates and
 * cleans them. SteadyBeatClock converts between seconds and beat counts with one linear mapping,
 * anchored at an origin time and beat. The read-only structs record when a beat is scheduled, how
 * one hit was graded and what one combo run added up to. ScheduledBeat can be moved forward or
 * back in time as a whole.
 */
using System;
using UnityEngine;

namespace Eltedor.Training
{
    [Serializable]
    public struct TempoProfile
    {
        public TempoSourceKind source;

        [Tooltip("Beats per second at Rookie. Read only when source is Station.")]
        public float rookieBps;
        public float proBps;
        public float championBps;

        public float StationBpsFor(DrillDifficulty d)
        {
            // Champion picks championBps, Pro picks proBps, and every other difficulty falls
            // through to rookieBps.
            float v = d == DrillDifficulty.Champion ? championBps
                    : d == DrillDifficulty.Pro ? proBps
                    : rookieBps;
            // Rates at or below 0.05, including an unset zero, return 1.5; NaN also fails the
            // comparison and gets 1.5.
            return v > 0.05f ? v : 1.5f;
        }

        /// <summary>
        /// Each rate is first replaced by its own fallback if it is NaN, infinite or not positive,
        /// then clamped to 0.1..12. For example, -3 on rookie becomes 1.5, and 40 on pro becomes
        /// 12.
        /// </summary>
        public void Clamp()
        {
            rookieBps = Mathf.Clamp(Safe(rookieBps, 1.5f), 0.1f, 12f);
            proBps = Mathf.Clamp(Safe(proBps, 2.0f), 0.1f, 12f);
            championBps = Mathf.Clamp(Safe(championBps, 2.5f), 0.1f, 12f);
        }

        private static float Safe(float v, float fallback)
        {
            return float.IsNaN(v) || float.IsInfinity(v) || v <= 0f ? fallback : v;
        }
    }

    /// <summary>
    /// The anchor starts at time 0, beat 0 until Rebase or Retune moves it, and the rate always
    /// stays within 0.1..12.
    /// </summary>
    public sealed class SteadyBeatClock : IBeatClock
    {
        private double originTime;
        private double originBeat;
        private float bps;

        public SteadyBeatClock(float beatsPerSecond = 1.5f)
        {
            bps = Mathf.Clamp(beatsPerSecond, 0.1f, 12f);
        }

        public float BeatsPerSecond => bps;
        /// <summary>
        /// Never divides by zero, since every path that sets bps clamps it to at least 0.1.
        /// </summary>
        public float SecondsPerBeat => 1f / bps;

        public double BeatAt(double now)
        {
            // Example: origin 10 s at beat 4, 2 beats per second, now 12.5 gives 4 + 2.5 * 2 = 9.
            return originBeat + (now - originTime) * bps;
        }

        public double TimeOfBeat(double beat)
        {
            // The inverse of BeatAt under the same anchor, so TimeOfBeat(BeatAt(t)) returns t.
            return originTime + (beat - originBeat) / bps;
        }

        /// <summary>
        /// Re-anchors at the current beat before changing rate, so the beat count continues without
        /// a jump. From the BeatAt example, retuning to 3 at 12.5 s sets the origin to (12.5, 9),
        /// and 13.5 s reads beat 12. Keeping the old origin would read 4 + 3.5 * 3 = 14.5.
        /// </summary>
        public void Retune(float beatsPerSecond, double now)
        {
            float next = Mathf.Clamp(beatsPerSecond, 0.1f, 12f);
            // An unchanged rate leaves the anchor where it is.
            if (Mathf.Approximately(next, bps)) return;
            originBeat = BeatAt(now);
            originTime = now;
            bps = next;
        }

        /// <summary>
        /// Moves the anchor but keeps the current rate.
        /// </summary>
        public void Rebase(double now, double beat = 0d)
        {
            originTime = now;
            originBeat = beat;
        }

        public float Phase01(double now)
        {
            double b = BeatAt(now);
            // Floor keeps the result in 0..1 even for negative beats, so -0.25 gives 0.75.
            return (float)(b - Math.Floor(b));
        }
    }

    public readonly struct ScheduledBeat
    {
        public readonly int Index;
        public readonly int PositionInCombo;
        public readonly BeatCall Call;
        public readonly double CallTime;
        public readonly double TargetTime;
        public readonly double OpenTime;
        public readonly double CloseTime;
        public readonly long GridBeat;
        public readonly BeatWindow Window;

        public ScheduledBeat(int index, int pos, BeatCall call, double callTime,
                             double targetTime, double open, double close,
                             long gridBeat, BeatWindow window)
        {
            Index = index;
            PositionInCombo = pos;
            Call = call;
            CallTime = callTime;
            TargetTime = targetTime;
            OpenTime = open;
            CloseTime = close;
            GridBeat = gridBeat;
            Window = window;
        }

        /// <summary>
        /// All four times move by the same seconds, and the index, call and window stay as they
        /// are. A negative GridBeat is left unchanged rather than shifted.
        /// </summary>
        public ScheduledBeat ShiftedBy(double seconds, long gridShift)
        {
            return new ScheduledBeat(
                Index, PositionInCombo, Call,
                CallTime + seconds, TargetTime + seconds,
                OpenTime + seconds, CloseTime + seconds,
                GridBeat < 0 ? GridBeat : GridBeat + gridShift,
                Window);
        }
    }

    public readonly struct BeatJudgement
    {
        public readonly int Index;
        public readonly BeatCall Expected;
        public readonly BeatCall Actual;
        public readonly BeatGrade Grade;
        public readonly double Delta;
        public readonly float Power01;
        public readonly int Points;
        public readonly int StreakAfter;
        public readonly bool IsFreestyle;

        public BeatJudgement(int index, BeatCall expected, BeatCall actual, BeatGrade grade,
                             double delta, float power01, int points, int streakAfter,
                             bool isFreestyle)
        {
            Index = index;
            Expected = expected;
            Actual = actual;
            Grade = grade;
            Delta = delta;
            Power01 = power01;
            Points = points;
            StreakAfter = streakAfter;
            IsFreestyle = isFreestyle;
        }
    }

    public readonly struct ComboRunSummary
    {
        public readonly string ComboId;
        public readonly int Beats;
        public readonly int Perfects;
        public readonly int Goods;
        public readonly int Earlies;
        public readonly int Lates;
        public readonly int Wrongs;
        public readonly int Misses;
        public readonly int Points;
        public readonly bool Clean;

        public ComboRunSummary(string id, int beats, int perfects, int goods, int earlies,
                               int lates, int wrongs, int misses, int points)
        {
            ComboId = id;
            Beats = beats;
            Perfects = perfects;
            Goods = goods;
            Earlies = earlies;
            Lates = lates;
            Wrongs = wrongs;
            Misses = misses;
            Points = points;
            // Goods and perfects don't affect this, but any early, late, wrong or miss does. A run
            // with zero beats is never clean.
            Clean = wrongs + misses + earlies + lates == 0 && beats > 0;
        }
    }
}
