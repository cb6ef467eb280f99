namespace Eltedor.Multiplayer.Core
{
    /// <summary>The network protocol version of a build: clients and servers of different builds refuse each other.</summary>
    public static class BuildProtocol
    {
        public static ushort VersionFor(string build)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (char c in build ?? "") { hash ^= c; hash *= 16777619; }
                ushort folded = (ushort)(hash ^ hash >> 16);
                return folded == 0 ? (ushort)1 : folded;
            }
        }
    }
}
