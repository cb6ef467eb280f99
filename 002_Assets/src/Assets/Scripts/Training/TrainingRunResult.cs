/*
 * Snapshots a finished run for display. The constructor copies station and combo labels with
 * fallbacks, the totals, the stored record and its placing, the personal-best flags and the board
 * it was ranked on. It also derives par from the beat count and scoring rules. The default None
 * has Valid false, which is how callers tell that nothing was recorded.
 */
using System.Collections.Generic;

namespace Eltedor.Training
{
    // Everything the results screen needs. Produced once, at the moment a
    // run ends, and handed around by value so every reader sees one shared
    // result instead of each scraping the session.
    public readonly struct TrainingRunResult
    {
        /// <summary>
        /// Left at its default, so Valid is false and every reference field is null.
        /// </summary>
        public static readonly TrainingRunResult None;

        public readonly bool Valid;
        public readonly string StationId;
        public readonly string StationLabel;
        public readonly string StationCode;
        public readonly string ComboId;
        public readonly string ComboName;
        public readonly DrillDifficulty Difficulty;
        public readonly TrainingTotals Totals;
        public readonly RunRecord Run;
        // 1-based rank on this run's board, or 0 when it did not place.
        public readonly int Placing;
        public readonly PersonalBestFlags Bests;
        public readonly TrainingBestRecord Record;
        public readonly int Par;
        /// <summary>
        /// The board's live list as returned by TrainingLeaderboard.For, not a copy, so later runs
        /// on the same board show through it.
        /// </summary>
        public readonly IReadOnlyList<RunRecord> Leaderboard;

        /// <summary>
        /// None has no run, so its medal reads as D.
        /// </summary>
        public RunMedal Medal => Run == null ? RunMedal.D : Run.Medal;
        public bool IsPersonalBest => Bests != PersonalBestFlags.None;

        /// <summary>
        /// Example: score 1200 against a par of 1000 gives 1.2. A par of 0 gives 0.
        /// </summary>
        public float ScoreOverPar => Par > 0 ? (float)Totals.Score / Par : 0f;

        public TrainingRunResult(
            ITrainingStation station,
            ComboDefinition combo,
            DrillDifficulty difficulty,
            TrainingTotals totals,
            RunRecord run,
            int placing,
            PersonalBestFlags bests,
            TrainingBestRecord record,
            ScoringRules rules,
            IReadOnlyList<RunRecord> leaderboard)
        {
            Valid = true;
            StationId = station != null ? station.StationId : "station";
            StationLabel = station != null ? station.StationLabel : "Station";
            StationCode = station != null ? station.StationCode : "";
            ComboId = combo != null ? combo.id : "";
            ComboName = combo != null ? combo.displayName : "";
            Difficulty = difficulty;
            Totals = totals;
            Run = run;
            Placing = placing;
            Bests = bests;
            Record = record;
            Par = RunGrade.Par(totals.Beats, rules);
            // A null board becomes an empty list, so readers never see null here.
            Leaderboard = leaderboard ?? System.Array.Empty<RunRecord>();
        }

        public string BestsLabel()
        {
            if (Bests == PersonalBestFlags.None) return "";
            // One slot per flag, always in this order. Landed shows as VOLUME and PerMinute as
            // RATE; for example, Score | Accuracy gives "SCORE, ACCURACY".
            var parts = new List<string>(6);
            if ((Bests & PersonalBestFlags.Score) != 0) parts.Add("SCORE");
            if ((Bests & PersonalBestFlags.Streak) != 0) parts.Add("STREAK");
            if ((Bests & PersonalBestFlags.Accuracy) != 0) parts.Add("ACCURACY");
            if ((Bests & PersonalBestFlags.Landed) != 0) parts.Add("VOLUME");
            if ((Bests & PersonalBestFlags.PeakPower) != 0) parts.Add("POWER");
            if ((Bests & PersonalBestFlags.PerMinute) != 0) parts.Add("RATE");
            return string.Join(", ", parts);
        }
    }
}
