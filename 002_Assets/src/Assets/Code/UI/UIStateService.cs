using System;
using System.Collections.Generic;
using Eltedor.Multiplayer;
using Eltedor.Navigation;
using Eltedor.Tour;
using Eltedor.UI.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Eltedor.UI
{
    /// <summary>
    /// The UI shell. Placed once in the boot scene, it survives every scene load: it
    /// builds the UI rig (__EltedorUI, with its HUD, screen and overlay layers from
    /// Resources/UiRigAssets), binds the screens that live on it, applies the saved
    /// key bindings, and then sends the player on to the main menu.
    ///
    /// While the game runs it holds the UI claims: Escape goes to the top open
    /// claimant, and gameplay is locked while any claim blocks it. It also owns the
    /// player's settings and the gameplay audio duck.
    /// </summary>
    public sealed class UIStateService : MonoBehaviour
    {
        const string SettingsKey = "eltedor.settings.v1";

        [SerializeField] private string menuSceneName = "MainMenuScene";

        /// <summary>The player's settings, saved between sessions.</summary>
        [Serializable]
        public sealed class GameSettings
        {
            public bool reduceMotion;
            public bool showSessionStats = true;
            public bool showInteractionPrompts = true;
            [Range(0f, 1f)] public float masterVolume = 1f;
            [Range(0f, 1f)] public float musicVolume = 0.8f;
        }

        /// <summary>The claims in the order they were pushed.</summary>
        public sealed class ClaimSet
        {
            readonly List<IUiClaimant> claims = new List<IUiClaimant>();

            public bool BlocksGameplay
            {
                get
                {
                    foreach (var c in claims) if (c.BlocksGameplay) return true;
                    return false;
                }
            }

            /// <summary>The highest open claim: the highest-priority one that blocks gameplay,
            /// the latest among equals. A claim that is merely waiting for Escape is not open.</summary>
            public IUiClaimant Top
            {
                get
                {
                    IUiClaimant top = null;
                    for (int i = claims.Count - 1; i >= 0; i--)
                        if (claims[i].BlocksGameplay && (top == null || claims[i].Priority > top.Priority))
                            top = claims[i];
                    return top;
                }
            }

            internal bool Contains(IUiClaimant c) => claims.Contains(c);
            internal void Add(IUiClaimant c) { if (!claims.Contains(c)) claims.Add(c); }
            internal void Remove(IUiClaimant c) => claims.Remove(c);

            /// <summary>Who Escape is offered to, in turn: the open claims from the top, then
            /// the waiting ones from the latest.</summary>
            internal List<IUiClaimant> CancelOrder()
            {
                var open = new List<IUiClaimant>();
                var waiting = new List<IUiClaimant>();
                for (int i = claims.Count - 1; i >= 0; i--)
                    (claims[i].BlocksGameplay ? open : waiting).Add(claims[i]);
                // A stable sort keeps the latest first among equal priorities.
                var sorted = new List<IUiClaimant>();
                foreach (var c in open)
                {
                    int at = sorted.FindIndex(s => s.Priority < c.Priority);
                    sorted.Insert(at < 0 ? sorted.Count : at, c);
                }
                sorted.AddRange(waiting);
                return sorted;
            }
        }

        public static UIStateService Instance { get; private set; }

        public GameSettings Settings { get; private set; } = new GameSettings();
        public UiRigAssets Assets { get; private set; }
        public UiAudio Audio { get; private set; }
        public VisualElement HudRoot { get; private set; }
        public VisualElement ScreenRoot { get; private set; }
        public VisualElement OverlayRoot { get; private set; }
        public ClaimSet Claims { get; } = new ClaimSet();

        /// <summary>The gameplay audio level the ducks leave, 1 = none.</summary>
        public float GameplayDuck { get; private set; } = 1f;

        /// <summary>True while a claim blocks gameplay or an owner holds the player still.</summary>
        public bool GameplayLocked { get; private set; }

        readonly List<UiScreen> screens = new List<UiScreen>();
        readonly Dictionary<string, float> ducks = new Dictionary<string, float>();
        readonly HashSet<object> movementOwners = new HashSet<object>();
        GameObject rig;
        InputAction cancel;
        string bootScene;

        void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(this);
                return;
            }
            Instance = this;
            bootScene = gameObject.scene.name;
            DontDestroyOnLoad(gameObject);

            LoadSettings();
            Assets = Resources.Load<UiRigAssets>(UiRigAssets.ResourcePath);
            if (Assets == null || !Assets.IsUsable)
            {
                Debug.LogWarning("[UI] Resources/UiRigAssets is missing or incomplete; the game runs without its UI.");
                return;
            }
            RebindingController.LoadOverrides(Assets.inputActions);
            cancel = Assets.inputActions != null ? Assets.inputActions.FindAction("UI/Cancel") : null;
            cancel?.Enable();
            BuildRig();
            ApplySettings();
        }

        void Start()
        {
            // The boot scene's online session puts its tag on the HUD once every boot service is awake.
            MultiplayerSession.Instance?.Bind(HudRoot);
            if (SceneManager.GetActiveScene().name == bootScene)
                TransitionController.TravelTo(menuSceneName);
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        void Update()
        {
            if (cancel != null && cancel.WasPressedThisFrame()) RouteCancel();
        }

        // ------------------------------------------------------------------
        // The rig
        // ------------------------------------------------------------------

        void BuildRig()
        {
            rig = new GameObject("__EltedorUI");
            DontDestroyOnLoad(rig);
            HudRoot = Layer("HUD", Assets.hudPanelSettings);
            ScreenRoot = Layer("Screens", Assets.screenPanelSettings);
            OverlayRoot = Layer("Overlay", Assets.overlayPanelSettings);
            Assets.hudDocument?.CloneTree(HudRoot);

            Audio = rig.AddComponent<UiAudio>();
            rig.AddComponent<ToastController>().Bind(HudRoot);
            rig.AddComponent<InteractionPromptController>().Bind(HudRoot);
            rig.AddComponent<HudController>().Bind(HudRoot);
            rig.AddComponent<TrainingHudController>().Bind(HudRoot);
            rig.AddComponent<PauseScreenController>().Bind(ScreenRoot, Assets);
            rig.AddComponent<ResultsScreenController>().Bind(ScreenRoot, Assets);
            rig.AddComponent<SettingsScreenController>().Bind(ScreenRoot, Assets);
            var stage = rig.AddComponent<CharacterPreviewStage>();
            rig.AddComponent<CharacterSelectScreen>().Bind(ScreenRoot, Assets, stage);
            rig.AddComponent<ModalController>().Bind(OverlayRoot, Assets);
            rig.AddComponent<OnlineGateScreen>().Bind(OverlayRoot);
            rig.AddComponent<TransitionController>().Bind(OverlayRoot, Assets);
            rig.AddComponent<StoreOverlay>().Bind(rig.transform);

            // The tour: its tracker, compass marker and announcer on the HUD, its script from Resources.
            var tracker = rig.AddComponent<ObjectiveTrackerHud>();
            tracker.Bind(HudRoot);
            var marker = rig.AddComponent<TargetMarkerHud>();
            marker.Bind(HudRoot);
            var pa = rig.AddComponent<PaAnnouncer>();
            pa.Bind(HudRoot, Assets.voiceGroup);
            var script = Resources.Load<TourScript>(TourScript.ResourcePath);
            rig.AddComponent<TourDirector>().Bind(script, tracker, marker, pa);
            rig.AddComponent<AdminPaListener>().Bind(pa, script);
        }

        // One UIDocument per layer, each on its own panel.
        VisualElement Layer(string layerName, PanelSettings panel)
        {
            var go = new GameObject(layerName);
            go.SetActive(false);
            go.transform.SetParent(rig.transform, false);
            var document = go.AddComponent<UIDocument>();
            document.panelSettings = panel;
            go.SetActive(true);
            return document.rootVisualElement;
        }

        // ------------------------------------------------------------------
        // Claims and screens
        // ------------------------------------------------------------------

        public void PushClaim(IUiClaimant claimant)
        {
            if (claimant == null) return;
            Claims.Add(claimant);
            RefreshGameplayLock();
        }

        public void RemoveClaim(IUiClaimant claimant)
        {
            Claims.Remove(claimant);
            RefreshGameplayLock();
        }

        void RouteCancel()
        {
            foreach (var claimant in Claims.CancelOrder())
                if (Claims.Contains(claimant) && claimant.HandleCancel())
                    return;
        }

        public void PushScreen(UiScreen screen)
        {
            if (screen == null || screens.Contains(screen)) return;
            if (screens.Count > 0) screens[screens.Count - 1].OnCovered();
            screens.Add(screen);
            screen.Show();
        }

        public void PopScreen(UiScreen screen)
        {
            int index = screens.IndexOf(screen);
            if (index < 0) return;
            bool wasTop = index == screens.Count - 1;
            screens.RemoveAt(index);
            screen.Hide();
            if (wasTop && screens.Count > 0) screens[screens.Count - 1].OnRevealed();
        }

        public void RefreshGameplayLock()
        {
            GameplayLocked = Claims.BlocksGameplay || movementOwners.Count > 0;
            // The player's boxer holds still while locked, and throws no punch under a blocking claim.
            var player = FindAnyObjectByType<BoxerMovement>();
            if (player == null) return;
            player.SetMovementEnabled(!GameplayLocked);
            player.SetPunchEnabled(!Claims.BlocksGameplay);
        }

        /// <summary>Holds the player still while <paramref name="owner"/> asks for it.</summary>
        public void SetMovementSuppressed(object owner, bool suppressed)
        {
            if (owner == null) return;
            if (suppressed) movementOwners.Add(owner);
            else movementOwners.Remove(owner);
            RefreshGameplayLock();
        }

        // ------------------------------------------------------------------
        // Audio and settings
        // ------------------------------------------------------------------

        /// <summary>Lowers gameplay audio to <paramref name="linear"/> for as long as
        /// <paramref name="owner"/> wants it; 1 lifts that owner's duck.</summary>
        public void SetGameplayDuck(string owner, float linear)
        {
            if (string.IsNullOrEmpty(owner)) return;
            if (linear >= 1f) ducks.Remove(owner);
            else ducks[owner] = Mathf.Clamp01(linear);
            float level = 1f;
            foreach (var duck in ducks.Values) level *= duck;
            GameplayDuck = level;
            ApplySettings();
        }

        /// <summary>Saves the settings and applies them to the mixer.</summary>
        public void SaveSettings()
        {
            PlayerPrefs.SetString(SettingsKey, JsonUtility.ToJson(Settings));
            PlayerPrefs.Save();
            ApplySettings();
        }

        void LoadSettings()
        {
            string saved = PlayerPrefs.GetString(SettingsKey, "");
            if (string.IsNullOrEmpty(saved)) return;
            try { JsonUtility.FromJsonOverwrite(saved, Settings); }
            catch (ArgumentException) { Debug.LogWarning("[UI] Saved settings unreadable; using defaults."); }
        }

        void ApplySettings()
        {
            var mixer = Assets != null ? Assets.mixer : null;
            if (mixer == null) return;
            mixer.SetFloat("MasterVolume", Decibels(Settings.masterVolume));
            mixer.SetFloat("MusicVolume", Decibels(Settings.musicVolume));
            mixer.SetFloat("GameplayVolume", Decibels(GameplayDuck));
        }

        static float Decibels(float linear) => linear > 0.0001f ? 20f * Mathf.Log10(linear) : -80f;
    }
}
