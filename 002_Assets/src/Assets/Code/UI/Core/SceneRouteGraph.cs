using System.Collections.Generic;

namespace Eltedor.UI.Core
{
    /// <summary>Which scenes open onto which through a doorway (every location is a door off the lobby, and
    /// has a door back), and so which scene to walk into next on the way to another.</summary>
    public static class SceneRouteGraph
    {
        static readonly (string a, string b)[] Doorways =
        {
            ("LobbyScene", "SampleScene"),
            ("LobbyScene", "StorefrontScene"),
            ("LobbyScene", "PollingScene"),
            ("LobbyScene", "TheaterScene"),
        };

        /// <summary>The scene whose doorway leads from <paramref name="from"/> towards <paramref name="to"/> on a
        /// shortest route: <paramref name="from"/> itself once there, null with no route.</summary>
        public static string NextScene(string from, string to)
        {
            if (string.IsNullOrEmpty(from) || string.IsNullOrEmpty(to)) return null;
            if (from == to) return from;

            // Breadth first from the destination back, so each scene learns its next step towards it.
            var next = new Dictionary<string, string> { [to] = to };
            var frontier = new Queue<string>();
            frontier.Enqueue(to);
            while (frontier.Count > 0)
            {
                string scene = frontier.Dequeue();
                foreach (var (a, b) in Doorways)
                {
                    string other = a == scene ? b : b == scene ? a : null;
                    if (other == null || next.ContainsKey(other)) continue;
                    next[other] = scene;
                    if (other == from) return scene;
                    frontier.Enqueue(other);
                }
            }
            return null;
        }
    }
}
