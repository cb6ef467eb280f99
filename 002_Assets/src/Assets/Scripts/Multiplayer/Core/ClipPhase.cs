using UnityEngine;

namespace Eltedor.Multiplayer.Core
{
    /// <summary>Where a held clip (the jump rope, the speed bag) has got to, in sixteen bits on the wire.
    /// Zero means no phase is being sent.</summary>
    public static class ClipPhase
    {
        const float Steps = 65534f;

        public static ushort Encode(float normalizedTime)
        {
            float phase = normalizedTime - Mathf.Floor(normalizedTime);
            return (ushort)(1 + Mathf.RoundToInt(phase * Steps));
        }

        /// <summary>The phase 0..1, or -1 when none was sent.</summary>
        public static float Decode(ushort wire) => wire == 0 ? -1f : (wire - 1) / Steps;

        /// <summary>Eases <paramref name="current"/> towards <paramref name="target"/> the short way round the loop.</summary>
        public static float Follow(float current, float target, float deltaTime, float rate)
        {
            float delta = Mathf.Repeat(target - current + 0.5f, 1f) - 0.5f;
            return Mathf.Repeat(current + delta * (1f - Mathf.Exp(-rate * Mathf.Max(0f, deltaTime))), 1f);
        }
    }
}
