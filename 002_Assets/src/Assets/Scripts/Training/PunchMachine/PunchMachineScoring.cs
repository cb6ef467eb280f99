using UnityEngine;

namespace Eltedor.Training.PunchMachine
{
    /// <summary>One attempt's target window along the bar, in 24ths of the bar's length.</summary>
    public readonly struct PunchMachineZone
    {
        public readonly int Lo, Hi;
        public PunchMachineZone(int lo, int hi) { Lo = lo; Hi = hi; }
        public int Centre => (Lo + Hi) / 2;
        public bool Contains(int segment) => segment >= Lo && segment <= Hi;
        /// <summary>1–2 segments outside the zone on either side still counts as a good hit.</summary>
        public bool InGood(int segment) => !Contains(segment) && segment >= Lo - PunchMachineScoring.GoodMargin && segment <= Hi + PunchMachineScoring.GoodMargin;
    }

    /// <summary>Pure bag-punch arithmetic. No Unity objects, no scene reads — the scene owns the bar's
    /// animation clock and feeds it in — so editor tests can drive it directly.</summary>
    public static class PunchMachineScoring
    {
        public const int Segments = 24;
        public const int Attempts = 3;
        public const int GoodMargin = 2;   // segments either side of the zone that still count
        public const int MinZoneJump = 5;  // successive zones must differ by at least this many segments
        public const int EdgeKeepOut = 3;  // zones never touch the bar's first/last segments
        public const float MinImpulse = 2f;       // Punch2D's ImpulseThreshold — below this the bag does not move
        /// <summary>
        /// The span is 8.6, so a NominalImpulse click gives Power01 = 8/8.6 ≈ 0.93.
        /// </summary>
        public const float MaxImpulse = 10.6f;
        public const float NominalImpulse = 10f;  // Punch2D's defaultImpulse — what a charge-less click hits at

        private static readonly float[] sweepRates = { 0.8f, 1.05f, 1.35f };
        /// <summary>
        /// Attempts are 1-based. Any attempt outside 1..3 gets the nearest end rate.
        /// </summary>
        public static float SweepRate(int attempt) => sweepRates[Mathf.Clamp(attempt - 1, 0, sweepRates.Length - 1)];

        /// <summary>3 segments on the first two attempts, 2 on the last.</summary>
        public static int ZoneWidth(int attempt) => attempt >= Attempts ? 2 : 3;

        /// <summary>
        /// Next zone, offset by at least <see cref="MinZoneJump"/> and within the edge keep-out.
        /// Retries until the offset test passes (bounded);
        /// if it never does, returns the last candidate rather than hanging a frame.
        /// </summary>
        public static PunchMachineZone NextZone(System.Random rng, int attempt, PunchMachineZone previous)
        {
            int w = ZoneWidth(attempt);
            // Inclusive range for zone.Lo, chosen so the zone's last segment stays clear of the
            // keep-out. For width 3, starts run 3..18, so the highest zone is 18..20 and segments
            // 21–23 stay free.
            int lo = EdgeKeepOut, hi = Segments - EdgeKeepOut - w; // inclusive start range for zone.Lo
            int start = lo;
            // Capped at 32 draws. If no draw is far enough from the previous zone, the last draw
            // is used.
            for (int i = 0; i < 32; i++)
            {
                start = rng.Next(lo, hi + 1);
                // A negative previous.Lo means there is no earlier zone, so the first candidate is
                // accepted.
                if (previous.Lo < 0 || Mathf.Abs(start - previous.Lo) >= MinZoneJump) break;
            }
            return new PunchMachineZone(start, start + w - 1);
        }

        /// <summary>Bar position 0..1 from the local clock, ping-ponging at <paramref name="attempt"/>'s rate.
        /// The scene starts this at 0 on the first Idle frame each attempt; never a global Time timestamp.</summary>
        public static float BarPosition(float sweepSeconds, int attempt)
            => Mathf.PingPong(sweepSeconds * SweepRate(attempt), 1f);

        /// <summary>The 24th the bar is currently inside.</summary>
        public static int SegmentAt(float position01) => Mathf.Clamp(Mathf.FloorToInt(position01 * Segments), 0, Segments - 1);

        public static PunchMachineTiming Grade(int segment, PunchMachineZone zone)
            => zone.Contains(segment) ? PunchMachineTiming.Perfect : zone.InGood(segment) ? PunchMachineTiming.Good : PunchMachineTiming.Poor;

        /// <summary>Multiplier in 0.25..1. Graded on the CONTINUOUS bar position, not the segment: a zone is an
        /// interval on a line, so its centre is a real point the bar can stop on. Perfect: 0.92..1.00, falling
        /// with distance from the centre over the half-width. Good: 0.65..0.80, falling over the good margin.
        /// Poor: 0.25..0.45, falling with distance beyond the good margin.</summary>
        public static float Multiplier(float position01, PunchMachineZone zone, out PunchMachineTiming timing)
        {
            // Positions outside 0..1 are treated as the bar's ends.
            float barSeg = Mathf.Clamp01(position01) * Segments;            // continuous 0..24
            // The zone covers the continuous span [Lo, Hi+1). Lo=5, Hi=7 gives centre 6.5 and half
            // 1.5, whereas the integer Centre gives 6.
            float centre = (zone.Lo + zone.Hi + 1) * 0.5f;
            float half = (zone.Hi - zone.Lo + 1) * 0.5f;
            float distSeg = Mathf.Abs(barSeg - centre);
            // The grade comes from the floored segment, but the multiplier uses the continuous
            // distance. Just inside the zone's edge, distSeg is about half, which gives 0.92.
            timing = Grade(SegmentAt(position01), zone);
            switch (timing)
            {
                case PunchMachineTiming.Perfect:
                    return 1f - 0.08f * Mathf.Clamp01(distSeg / Mathf.Max(0.01f, half));
                case PunchMachineTiming.Good:
                    // distSeg - half runs 0..GoodMargin inside the good band, giving 0.80 down to
                    // 0.65.
                    return 0.8f - 0.15f * Mathf.Clamp01((distSeg - half) / GoodMargin);
                default:
                    // The floor of 0.25 is reached 8 segments beyond the good margin.
                    return 0.45f - 0.2f * Mathf.Clamp01((distSeg - half - GoodMargin) / 8f);
            }
        }

        /// <summary>Power signal for the MODEL, 0..1, before the multiplier. Always derived as
        /// (impulse - <see cref="MinImpulse"/>) / (<see cref="MaxImpulse"/> - <see cref="MinImpulse"/>) from the
        /// value the targets got applied, never a meter reading.</summary>
        public static float Power01(float impulse) => Mathf.Clamp01((impulse - MinImpulse) / (MaxImpulse - MinImpulse));

        /// <summary>Points shown on the bag and banked, 1..999.</summary>
        public static int Score(float power01, float multiplier)
            => Mathf.Clamp(Mathf.RoundToInt((220f + 779f * Mathf.Pow(Mathf.Clamp01(power01), 0.85f)) * multiplier), 1, 999);

        public static string Caption(int score, PunchMachineTiming timing) => timing switch
        {
            PunchMachineTiming.Perfect => "PERFECT",
            PunchMachineTiming.Good => "GOOD",
            _ => "WEAK",
        };
    }
}
