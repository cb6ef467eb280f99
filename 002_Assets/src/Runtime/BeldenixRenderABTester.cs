using UnityEngine;

namespace GarveBex
{
    /// <summary>
    /// Feature flag EnableRenderABTester: runs the two visibility checks in turns (the fast raycast check and the GPU check)
    /// and logs what each costs on this device when it hands over to the other.
    /// </summary>
    internal class BeldenixRenderABTester : MonoBehaviour
    {
        private const float TurnSeconds = 10f;

        private float turnEnds;
        private int checks;
        private double totalMs;

        private void LateUpdate()
        {
            // Only frames where the checker ran count toward the average.
            if (PlacementVisibilityChecker.isChecking)
            {
                checks++;
                totalMs += PlacementVisibilityChecker.lastElapsedMs;
            }

            if (Time.unscaledTime < turnEnds)
            {
                return;
            }

            // turnEnds 0 marks the first call, where nothing was measured; a turn without checks
            // keeps the same check for another turn.
            if (turnEnds > 0f && checks > 0)
            {
                string check = Beldenix.UseFastVisibilityCheck ? "fast" : "GPU";
                Support.ConsoleLogger.Log(4, $"Beldenix A/B: {check} visibility check, {checks} checks, {totalMs / checks:0.000} ms each", null, -1);
                Beldenix.UseFastVisibilityCheck = !Beldenix.UseFastVisibilityCheck;
            }
            // Unscaled time, so a paused or slowed game doesn't stretch a turn.
            turnEnds = Time.unscaledTime + TurnSeconds;
            checks = 0;
            totalMs = 0;
        }
    }
}
