// Stand-in for Unity.Profiling's ProfilerMarker and ProfilerCategory: the Auto() scope records nothing (there is
// no profiler here).
using System;

namespace Unity.Profiling
{
    public readonly struct ProfilerCategory
    {
        public static ProfilerCategory Scripts => default;
    }

    public readonly struct ProfilerMarker
    {
        public ProfilerMarker(ProfilerCategory category, string name) { }

        /// <summary>Begins the marker; disposing the scope ends it (for a `using` block).</summary>
        public AutoScope Auto() => default;

        public readonly struct AutoScope : IDisposable
        {
            public void Dispose() { }
        }
    }
}
