// Stand-in for UnityEngine.Time: scaled and unscaled frame time, the fixed step, the frame count.
// The stand-in's "real time" is the sum of the frames' real lengths, so tests that step frames stay exact.
namespace UnityEngine
{
    public static class Time
    {
        static float scaledDelta, unscaledDelta;
        static double timeValue, unscaledTimeValue, fixedTimeValue;
        static bool inFixed;

        public static float timeScale { get; set; } = 1f;
        /// <summary>
        /// fixedDeltaTime is fixed at Unity's default of 0.02 seconds, and maximumDeltaTime below
        /// is fixed at a third of a second. Neither has a setter, while Unity lets both be
        /// assigned.
        /// </summary>
        public static float fixedDeltaTime => 0.02f;
        public static float maximumDeltaTime => 1f / 3f;
        public static int frameCount { get; private set; }

        public static float deltaTime => inFixed ? fixedDeltaTime : scaledDelta;
        public static float unscaledDeltaTime => unscaledDelta;
        public static float time => inFixed ? (float)fixedTimeValue : (float)timeValue;
        public static float unscaledTime => (float)unscaledTimeValue;
        public static double unscaledTimeAsDouble => unscaledTimeValue;
        public static float fixedTime => (float)fixedTimeValue;
        public static float realtimeSinceStartup => (float)unscaledTimeValue;

        internal static void BeginFrame(float realDelta)
        {
            frameCount++;
            unscaledDelta = Mathf.Max(0f, realDelta);
            unscaledTimeValue += unscaledDelta;
            scaledDelta = Mathf.Min(unscaledDelta, maximumDeltaTime) * timeScale;
            timeValue += scaledDelta;
        }

        internal static void BeginFixedStep()
        {
            fixedTimeValue += fixedDeltaTime;
            inFixed = true;
        }

        internal static void EndFixedStep() => inFixed = false;

        internal static void ResetState()
        {
            scaledDelta = unscaledDelta = 0f;
            timeValue = unscaledTimeValue = fixedTimeValue = 0d;
            frameCount = 0;
            timeScale = 1f;
            inFixed = false;
        }
    }
}
