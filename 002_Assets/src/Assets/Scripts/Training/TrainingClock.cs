using UnityEngine;

namespace Eltedor.Training
{
    // The one time base every station judges against. Stations call Advance from
    // their Update; it moves once a frame however many of them call it, by the
    // frame's game time, so a hit-stop or a pause slows it with everything else.
    public static class TrainingClock
    {
        static int advancedFrame = -1;

        public static double Now { get; private set; }
        public static float Delta { get; private set; }

        public static void Advance()
        {
            if (Time.frameCount == advancedFrame) return;
            advancedFrame = Time.frameCount;
            Delta = Time.deltaTime;
            Now += Delta;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            advancedFrame = -1;
            Now = 0d;
            Delta = 0f;
        }
    }
}
