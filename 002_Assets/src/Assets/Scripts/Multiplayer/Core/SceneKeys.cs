namespace Eltedor.Multiplayer.Core
{
    /// <summary>The online name of each level that has a room: what the API, tickets and feeds call it.</summary>
    public static class SceneKeys
    {
        static readonly (string unityScene, string key)[] Rooms =
        {
            ("LobbyScene", "lobby"),
            ("SampleScene", "gym"),
            ("StorefrontScene", "storefront"),
            ("TheaterScene", "theater"),
            ("PollingScene", "polling"),
        };

        /// <summary>The key of a Unity scene, or null for a scene with no room (the menu, boot).</summary>
        public static string ForUnityScene(string unitySceneName)
        {
            foreach (var (unityScene, key) in Rooms)
                if (unityScene == unitySceneName) return key;
            return null;
        }

        public static string UnitySceneFor(string key)
        {
            foreach (var (unityScene, roomKey) in Rooms)
                if (roomKey == key) return unityScene;
            return null;
        }
    }
}
