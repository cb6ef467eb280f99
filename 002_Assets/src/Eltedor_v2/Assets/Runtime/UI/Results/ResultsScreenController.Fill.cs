/*
 * Writes a finished run's station, combo, medal, placing, score against par, accuracy, streak and
 * bests into the screen's labels, skipping any label that is null. It then hands the totals and
 * the result to the breakdown and board fillers.
 */
using Eltedor.Training;
using UnityEngine;

namespace Eltedor.UI
{
    public sealed partial class ResultsScreenController
    {
        /// <summary>Paints a finished run: who and what, the grade against par, the bests it set, then the
        /// timing breakdown and the board.</summary>
        void Fill(TrainingRunResult result)
        {
            TrainingTotals t = result.Totals;
            if (station != null) station.text = result.StationLabel.ToUpperInvariant();
            if (code != null) code.text = result.StationCode;
            // Trim drops the gap when the combo name is empty or null.
            if (combo != null) combo.text = (result.ComboName + "   " + result.Difficulty.ToString().ToUpperInvariant()).Trim();
            if (grade != null) grade.text = RunGrade.Label(result.Medal);
            if (note != null)
            {
                // A placing above zero wins; otherwise completion picks the message, and a null
                // run reads as stopped.
                note.text = result.Placing > 0
                    ? "#" + result.Placing + " ON THIS BOARD"
                    : result.Run != null && result.Run.completed ? "ROUNDS COMPLETE" : "ROUNDS STOPPED";
            }
            if (score != null) score.text = t.Score.ToString();
            if (par != null) par.text = "PAR " + result.Par;
            // Rounds to a whole percent: 0.876 shows as 88%.
            if (accuracy != null) accuracy.text = Mathf.RoundToInt(t.Accuracy01 * 100f) + "%";
            if (streak != null) streak.text = t.BestStreak.ToString();
            if (personalBest != null)
            {
                personalBest.text = result.IsPersonalBest ? "PERSONAL BEST · " + result.BestsLabel() : string.Empty;
                personalBest.EnableInClassList("cb-hidden", !result.IsPersonalBest);
            }
            FillBreakdown(t);
            FillBoard(result);
        }
    }
}
