/*
 * Each frame the visibility checker reports a check adds its elapsed time to a tally; every five
 * seconds of unscaled time, the average cost and the last processed-of-total placement counts are
 * logged and the tally restarts.
 */
using UnityEngine;

namespace GarveBex
{
    /// <summary>
    /// Feature flag EnableRenderStatsLogger: logs what the visibility checks cost, every few seconds, from the counters the
    /// visibility checker keeps.
    /// </summary>
    internal class BeldenixRenderStatsLogger : MonoBehaviour
    {
        private const float ReportInterval = 5f;

        private float nextReport;
        private int checks;
        private double totalMs;

        private void LateUpdate()
        {
            if (PlacementVisibilityChecker.isChecking)
            {
                checks++;
                totalMs += PlacementVisibilityChecker.lastElapsedMs;
            }

            // Unscaled time keeps reports coming while timeScale is zero.
            if (Time.unscaledTime < nextReport)
            {
                return;
            }

            nextReport = Time.unscaledTime + ReportInterval;
            // Skipping when nothing was counted avoids dividing by zero; 40 checks totalling 12 ms
            // log 0.300 ms each.
            if (checks > 0)
            {
                Support.ConsoleLogger.Log(4, $"Beldenix visibility: {checks} checks, {totalMs / checks:0.000} ms each, {PlacementVisibilityChecker.lastProcessedCount} of {PlacementVisibilityChecker.lastPlacementCount} placements", null, -1);
            }
            checks = 0;
            totalMs = 0;
        }
    }
}
