/*
 * A ScriptableObject that collects the assets the UI layer needs in one place. It holds panel
 * settings for the three layers, the UXML documents for each screen, the boxer roster and the
 * pause volume profile. It also holds loading backdrops, the input action asset, mixer groups and
 * interface sound clips. LoadArtFor picks a backdrop by scene name, and IsUsable reports whether
 * the layer panel settings are all assigned.
 */
using Eltedor.Characters;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace Eltedor.UI
{
    [CreateAssetMenu(menuName = "Eltedor/UI Rig Assets", fileName = "UiRigAssets")]
    public sealed class UiRigAssets : ScriptableObject
    {
        /// <summary>
        /// Matches the default fileName given in CreateAssetMenu.
        /// </summary>
        public const string ResourcePath = "UiRigAssets";

        [Header("Panel settings, one per layer")]
        public PanelSettings hudPanelSettings;
        public PanelSettings screenPanelSettings;
        public PanelSettings overlayPanelSettings;

        [Header("Documents")]
        public VisualTreeAsset hudDocument;
        public VisualTreeAsset transitionDocument;
        public VisualTreeAsset pauseDocument;
        public VisualTreeAsset settingsDocument;
        public VisualTreeAsset modalDocument;
        public VisualTreeAsset resultsDocument;
        public VisualTreeAsset characterSelectDocument;
        [Tooltip("The full-screen map (M). Cloned into the screen layer.")]
        public VisualTreeAsset mapDocument;

        [Header("Characters")]
        [Tooltip("The selectable roster. Holds Resources PATHS, not model references, so having it loaded does not drag four 4K characters into memory.")]
        public BoxerRoster boxerRoster;

        [Header("Pause")]
        [Tooltip("Volume profile blended in while paused: saturation down, exposure down.")]
        public VolumeProfile pauseVolumeProfile;

        [Header("Loading backdrops, by destination scene")]
        [Tooltip("Referenced directly rather than loaded by Resources path, so a moved or renamed file is a compile-visible break instead of a silently blank loading screen.")]
        public Texture2D loadArtLobby;
        public Texture2D loadArtGym;
        public Texture2D loadArtStorefront;
        public Texture2D loadArtMenu;

        public Texture2D LoadArtFor(string sceneName)
        {
            // Matching is exact and case-sensitive. "SampleScene" maps to the gym art, and any
            // other name, including null, gets the menu art. The result is null if the chosen
            // field was left unassigned.
            switch (sceneName)
            {
                case "LobbyScene":      return loadArtLobby;
                case "SampleScene":     return loadArtGym;
                case "StorefrontScene": return loadArtStorefront;
                default:                return loadArtMenu;
            }
        }

        [Header("Input")]
        [Tooltip("InputSystem_Actions. The UI map drives navigation; Cancel is routed to the claim stack.")]
        public InputActionAsset inputActions;

        [Header("Audio")]
        public AudioMixer mixer;
        public AudioMixerGroup uiGroup;
        [Tooltip("PA announcements (the tour). Its own group so the Announcements slider can turn the PA down without muting effects.")]
        public AudioMixerGroup voiceGroup;

        [Header("UI sounds")]
        public AudioClip hover;
        public AudioClip confirm;
        public AudioClip back;
        public AudioClip error;
        public AudioClip open;
        public AudioClip close;
        public AudioClip tick;
        public AudioClip rebindCaptured;

        /// <summary>
        /// Only the three panel settings are checked, so this can be true while documents, audio or
        /// input references are still null.
        /// </summary>
        public bool IsUsable => hudPanelSettings != null &&
                               screenPanelSettings != null &&
                               overlayPanelSettings != null;
    }
}
