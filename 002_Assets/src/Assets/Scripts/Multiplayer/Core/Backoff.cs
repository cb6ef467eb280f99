using System;

namespace Eltedor.Multiplayer.Core
{
    /// <summary>How long to wait before trying again: doubling from two seconds up to a minute, with a
    /// quarter either way of jitter so a crowd that lost the server does not come back at once. The feeds'
    /// polls double their own interval the same way.</summary>
    public static class Backoff
    {
        public static float Delay(int attempt, Random rng)
        {
            double baseSeconds = Doubled(2f, attempt, 60f);
            return (float)(baseSeconds * (0.75 + 0.5 * rng.NextDouble()));
        }

        /// <summary><paramref name="seconds"/> doubled once per failure (ten times at most), capped at
        /// <paramref name="cap"/>.</summary>
        public static float Doubled(float seconds, int failures, float cap)
            => Math.Min(cap, seconds * (float)Math.Pow(2.0, Math.Max(0, Math.Min(failures, 10))));
    }
}
