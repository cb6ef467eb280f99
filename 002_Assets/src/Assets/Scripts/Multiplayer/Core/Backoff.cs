using System;

namespace Eltedor.Multiplayer.Core
{
    /// <summary>How long to wait before trying again: doubling from two seconds up to a minute, with a
    /// quarter either way of jitter so a crowd that lost the server does not come back at once.</summary>
    public static class Backoff
    {
        public static float Delay(int attempt, Random rng)
        {
            double baseSeconds = Math.Min(60.0, 2.0 * Math.Pow(2.0, Math.Max(0, Math.Min(attempt, 10))));
            return (float)(baseSeconds * (0.75 + 0.5 * rng.NextDouble()));
        }
    }
}
