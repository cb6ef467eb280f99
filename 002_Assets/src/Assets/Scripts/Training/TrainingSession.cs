/*
 * Accumulates a station's live totals. Graded judgements add beats, points, streak, grade counts
 * and accuracy. Landed hits add count and power, and work time feeds the per-minute rate.
 * BeginDrill and BeginFreestyle both reset everything and record what is being practised. Every
 * change except added work time raises TotalsChanged with a copy of the totals.
 */
using System;
using UnityEngine;

namespace Eltedor.Training
{
    // Running tallies for whatever a station is doing RIGHT NOW - a round of
    // a combo, or open freestyle. Reset when a drill begins and when
    // freestyle is (re-)entered; frozen by copy into the run result at the
    // end of a round.
    public struct TrainingTotals
    {
        public int Score;
        public int Streak;
        public int BestStreak;
        public int Beats;
        public int Perfects;
        public int Goods;
        public int Earlies;
        public int Lates;
        public int Wrongs;
        public int Misses;
        public int Strays;
        public int Landed;
        public float PeakPower;
        public float TotalPower;
        public float Accuracy01;
        public float WorkSeconds;
        /// <summary>
        /// Mean power across landed hits, or 0 before any.
        /// </summary>
        public float AveragePower => Landed > 0 ? TotalPower / Landed : 0f;
        // A raw rate for the HUD.
        public float PerMinute => WorkSeconds > 0.01f ? Landed * 60f / WorkSeconds : 0f;
    }

    public sealed class TrainingSession
    {
        /// <summary>
        /// Accuracy is the mean grade weight over every non-stray judgement, kept as a running sum
        /// and count.
        /// </summary>
        float accuracyWeightSum;
        int accuracySamples;
        TrainingTotals totals;

        public TrainingSession(string stationId, ScoringRules rules)
        {
            StationId = stationId;
            Rules = rules;
            Mode = DrillMode.Freestyle;
        }

        public string StationId { get; }
        public ScoringRules Rules { get; set; }
        public DrillMode Mode { get; private set; }
        public string ComboId { get; private set; }
        public DrillDifficulty Difficulty { get; private set; }
        /// <summary>
        /// Returns a copy of the struct, so callers cannot alter the live tallies.
        /// </summary>
        public TrainingTotals Totals => totals;

        public event Action<TrainingTotals> TotalsChanged;

        public void BeginFreestyle(double now)
        {
            Reset();
            Mode = DrillMode.Freestyle;
            ComboId = null;
        }

        public void BeginDrill(string comboId, DrillDifficulty difficulty, double now)
        {
            Reset();
            Mode = DrillMode.Rounds;
            ComboId = comboId;
            Difficulty = difficulty;
        }

        public void Reset()
        {
            // Zeroes every tally, including peak power and work time.
            totals = default;
            accuracyWeightSum = 0f;
            accuracySamples = 0;
            Raise();
        }

        // Folds a judgement into the totals. Freestyle judgements are ignored
        // here; landed hits are counted by NoteLanded.
        public void Apply(BeatJudgement j)
        {
            // Freestyle judgements add no beats, score or streak.
            if (j.IsFreestyle) return;

            // A stray still counts as a beat and adds its points and streak, but is left out of
            // accuracy below.
            totals.Beats++;
            totals.Score += j.Points;
            totals.Streak = j.StreakAfter;
            if (j.StreakAfter > totals.BestStreak) totals.BestStreak = j.StreakAfter;

            switch (j.Grade)
            {
                case BeatGrade.Perfect: totals.Perfects++; break;
                case BeatGrade.Good: totals.Goods++; break;
                case BeatGrade.Early: totals.Earlies++; break;
                case BeatGrade.Late: totals.Lates++; break;
                case BeatGrade.Wrong: totals.Wrongs++; break;
                case BeatGrade.Miss: totals.Misses++; break;
                case BeatGrade.Stray: totals.Strays++; break;
            }

            if (j.Grade != BeatGrade.Stray)
            {
                // Example: if Perfect weighs 1 and Good 0.5, then Perfect, Good, Stray gives (1 +
                // 0.5) / 2 = 0.75.
                accuracyWeightSum += ScoringRules.AccuracyWeight(j.Grade);
                accuracySamples++;
                totals.Accuracy01 = accuracySamples > 0 ? accuracyWeightSum / accuracySamples : 0f;
            }
            Raise();
        }

        public void NoteLanded(float power01)
        {
            // Power is clamped to 0..1 before it feeds the total and the peak.
            power01 = Mathf.Clamp01(power01);
            totals.Landed++;
            totals.TotalPower += power01;
            if (power01 > totals.PeakPower) totals.PeakPower = power01;
            Raise();
        }

        public void NoteWorkTime(float deltaSeconds)
        {
            // Zero or negative steps are ignored. No event is raised, so listeners see the new
            // time with the next other change.
            if (deltaSeconds <= 0f) return;
            totals.WorkSeconds += deltaSeconds;
        }

        void Raise()
        {
            if (TotalsChanged != null) TotalsChanged(totals);
        }
    }
}
