using UnityEngine;

namespace GarveBex
{
    /// <summary>
    /// The SDK's settings for this game, an asset in Resources ("BeldenixPreferences"). Read by Beldenix.Init
    /// and the SDK's components; null when the game ships none.
    /// </summary>
    public class BeldenixPreferences : ScriptableObject
    {
        public string gameId;
        public bool forceSandbox;
        public int maxConcurrentRequests = 2;
        public int maxActiveAdContents = 8;
        public float videoAdVolume = 1f;
        public Beldenix.LogLevel logLevel = Beldenix.LogLevel.Warning;
        public bool placementDebugOverlay;
        public bool showVisibilityRays;
        /// <summary>
        /// -1 sets every bit: all layers.
        /// </summary>
        public int interactionLayerMask = -1;

        /// <summary>
        /// Loads from Resources on each access; null when no asset of that name exists, so callers
        /// check.
        /// </summary>
        public static BeldenixPreferences Instance => Resources.Load<BeldenixPreferences>("BeldenixPreferences");
    }
}
