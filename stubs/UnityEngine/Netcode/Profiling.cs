// Stand-in for Unity.Profiling's ProfilerMarker and ProfilerCategory: markers keep their name and category;
// Begin, End and the Auto() scope record nothing (there is no profiler here).
using System;

namespace Unity.Profiling
{
    public readonly struct ProfilerCategory
    {
        readonly string name;

        public ProfilerCategory(string categoryName) => name = categoryName;

        public string Name => name ?? "";

        public static ProfilerCategory Scripts => new ProfilerCategory("Scripts");

        public override string ToString() => Name;
    }

    public readonly struct ProfilerMarker
    {
        readonly string name;
        readonly ProfilerCategory category;

        public ProfilerMarker(string name) : this(ProfilerCategory.Scripts, name) { }

        public ProfilerMarker(ProfilerCategory category, string name)
        {
            this.name = name ?? "";
            this.category = category;
        }

        public void Begin() { }

        public void End() { }

        /// <summary>Begins the marker; disposing the scope ends it (for a `using` block).</summary>
        public AutoScope Auto()
        {
            Begin();
            return new AutoScope(this);
        }

        public override string ToString() => $"{category.Name}/{name}";

        public readonly struct AutoScope : IDisposable
        {
            readonly ProfilerMarker marker;

            internal AutoScope(ProfilerMarker marker) => this.marker = marker;

            public void Dispose() => marker.End();
        }
    }
}
