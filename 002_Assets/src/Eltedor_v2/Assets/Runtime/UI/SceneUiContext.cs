using UnityEngine;

namespace Eltedor.UI
{
    /// <summary>
    /// Per-level UI identity: the signage shown in the pause header, the art
    /// on this level's loading screen, and where Cancel goes. One instance in
    /// each level scene; the text fields fall back to defaults when left blank.
    /// </summary>
    public sealed class SceneUiContext : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Shown in the pause header and stamped on the loading screen, e.g. \"Gym Lobby\".")]
        string displayName = "SyraNo";

        [SerializeField]
        [Tooltip("Short signage code, e.g. \"G-01\".")]
        string sceneCode = "G-00";

        [SerializeField]
        [Tooltip("Full-bleed zine backdrop used while loading INTO this scene.")]
        Texture2D loadingArt;

        [SerializeField]
        [Tooltip("Where Cancel goes from here: the lobby returns to the main menu, " +
                 "everywhere else returns to the lobby.")]
        string returnSceneName = "LobbyScene";

        [SerializeField]
        [Tooltip("Label for the pause menu's context row.")]
        string returnLabel = "RETURN TO LOBBY";

        public string DisplayName => string.IsNullOrWhiteSpace(displayName) ? "SyraNo" : displayName;
        public string SceneCode => string.IsNullOrWhiteSpace(sceneCode) ? "G-00" : sceneCode;
        public Texture2D LoadingArt => loadingArt;
        public string ReturnSceneName => returnSceneName;
        public string ReturnLabel => string.IsNullOrWhiteSpace(returnLabel) ? "RETURN TO LOBBY" : returnLabel;

        public static SceneUiContext Active => FindAnyObjectByType<SceneUiContext>();
    }
}
