/*
 * Builds the settings screen from the rig's settings document and runs it. Bind clones the tree,
 * pairs each tab button with its page, and hooks the toggle and volume buttons that edit
 * UIStateService's shared settings in place. Open(tab) records the tab, opens the screen and then
 * shows only that page. Every change is saved at once, and Render rewrites the captions and
 * percentages from the live settings, so no label holds its own copy of a value.
 */
using System.Collections.Generic;
using Eltedor.Multiplayer;
using Eltedor.UI.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace Eltedor.UI
{
    /// <summary>
    /// The settings screen, one page per tab: Video, Audio, Controls (the rebinding
    /// table), Gameplay, Accessibility and Account. The toggles and volumes edit
    /// UIStateService.Settings, which saves them.
    /// </summary>
    public sealed class SettingsScreenController : UiScreen
    {
        /// <summary>
        /// Each tab is paired with the suffix of its element names: "audio" looks up
        /// settings-tab-audio and settings-page-audio.
        /// </summary>
        static readonly (SettingsTab tab, string id)[] Tabs =
        {
            (SettingsTab.Video, "video"),
            (SettingsTab.Audio, "audio"),
            (SettingsTab.Controls, "controls"),
            (SettingsTab.Gameplay, "gameplay"),
            (SettingsTab.Accessibility, "accessibility"),
            (SettingsTab.Account, "account"),
        };

        public static SettingsScreenController Instance { get; private set; }

        /// <summary>
        /// A tab gets entries here only when both its button and its page exist in the document, so
        /// later lookups can miss a tab.
        /// </summary>
        readonly Dictionary<SettingsTab, Button> tabButtons = new Dictionary<SettingsTab, Button>();
        readonly Dictionary<SettingsTab, VisualElement> pages = new Dictionary<SettingsTab, VisualElement>();
        VisualElement root;
        Button reduceMotion, sessionStats, prompts;
        Label masterVolume, musicVolume;
        RebindingController rebinding;
        AccountSettingsPage account;
        SettingsTab current;

        // The settings overlay sits with the modals, above the pause menu that opens it.
        public override UiClaimPriority Priority => UiClaimPriority.Modal;
        protected override VisualElement Root => root;
        // Escape that cancels a key rebind is the rebind's alone.
        public override bool HandleCancel() => (rebinding != null && rebinding.IsListening) || base.HandleCancel();
        /// <summary>
        /// Focus lands on the current tab's button, or on nothing when that tab was not found in
        /// the document.
        /// </summary>
        protected override Focusable FirstFocus => tabButtons.TryGetValue(current, out var tab) ? tab : null;

        void Awake()
        {
            // A second instance destroys only this component and leaves the first one as Instance.
            if (Instance != null && Instance != this)
            {
                Destroy(this);
                return;
            }
            Instance = this;
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Must run before Open can work. If the asset or the settings-root element is missing,
        /// root stays null and Open does nothing.
        /// </summary>
        internal void Bind(VisualElement screenRoot, UiRigAssets assets)
        {
            if (assets == null || assets.settingsDocument == null)
            {
                Debug.LogWarning("[UI] No settings document; the settings screen is unavailable.");
                return;
            }
            assets.settingsDocument.CloneTree(screenRoot);
            root = screenRoot.Q<VisualElement>("settings-root");
            if (root == null) return;

            foreach (var (tab, id) in Tabs)
            {
                var button = root.Q<Button>("settings-tab-" + id);
                var page = root.Q<VisualElement>("settings-page-" + id);
                if (button == null || page == null) continue;
                var captured = tab;
                button.clicked += () => ShowTab(captured);
                tabButtons[tab] = button;
                pages[tab] = page;
            }

            var close = root.Q<Button>("btn-settings-close");
            if (close != null) close.clicked += Close;

            // Each toggle inverts its flag. The buttons are kept so that Render can rewrite their
            // captions.
            reduceMotion = SettingButton("btn-setting-reduce-motion", s => s.reduceMotion = !s.reduceMotion);
            sessionStats = SettingButton("btn-setting-session-stats", s => s.showSessionStats = !s.showSessionStats);
            prompts = SettingButton("btn-setting-prompts", s => s.showInteractionPrompts = !s.showInteractionPrompts);
            masterVolume = root.Q<Label>("master-volume");
            musicVolume = root.Q<Label>("music-volume");
            // Volume buttons step by 0.1 and clamp to 0..1. Music at 0.8 goes to 0.9, then 1.0,
            // and a further press stays at 1.0.
            SettingButton("btn-master-down", s => s.masterVolume = Mathf.Clamp01(s.masterVolume - 0.1f));
            SettingButton("btn-master-up", s => s.masterVolume = Mathf.Clamp01(s.masterVolume + 0.1f));
            SettingButton("btn-music-down", s => s.musicVolume = Mathf.Clamp01(s.musicVolume - 0.1f));
            SettingButton("btn-music-up", s => s.musicVolume = Mathf.Clamp01(s.musicVolume + 0.1f));

            // The rebinding table and the account page are created only when their page was found.
            if (pages.TryGetValue(SettingsTab.Controls, out var controls)) rebinding = new RebindingController(controls, assets);
            if (pages.TryGetValue(SettingsTab.Account, out var accountPage)) account = new AccountSettingsPage(accountPage);

            // The screen starts hidden until it is opened.
            root.AddToClassList("cb-hidden");
        }

        public void Open(SettingsTab tab)
        {
            if (root == null) return;
            // current is set before Open(), so FirstFocus already names the requested tab's
            // button.
            current = tab;
            Open();
            ShowTab(tab);
        }

        void ShowTab(SettingsTab tab)
        {
            current = tab;
            // Every other page gets cb-hidden, and only the chosen tab's button carries the on
            // class.
            foreach (var pair in pages) pair.Value.EnableInClassList("cb-hidden", pair.Key != tab);
            foreach (var pair in tabButtons) pair.Value.EnableInClassList("settings-tab--on", pair.Key == tab);
            // The rebinding table is rebuilt and the account page refreshed each time their tab is
            // shown, not only the first time.
            if (tab == SettingsTab.Controls) rebinding?.Build();
            if (tab == SettingsTab.Account) account?.Refresh();
            Render();
        }

        // A button that changes a setting when clicked (a toggle flips it, a volume step moves it).
        Button SettingButton(string name, System.Action<UIStateService.GameSettings> change)
        {
            var button = root.Q<Button>(name);
            if (button != null) button.clicked += () => Change(change);
            return button;
        }

        void Change(System.Action<UIStateService.GameSettings> change)
        {
            // Edits the shared settings object in place and then saves it. With no UIStateService
            // the click does nothing.
            var service = UIStateService.Instance;
            if (service == null) return;
            change(service.Settings);
            service.SaveSettings();
            Render();
        }

        void Render()
        {
            var settings = UIStateService.Instance != null ? UIStateService.Instance.Settings : null;
            if (settings == null) return;
            if (reduceMotion != null) reduceMotion.text = "REDUCE MOTION · " + (settings.reduceMotion ? "ON" : "OFF");
            if (sessionStats != null) sessionStats.text = "SESSION STATS · " + (settings.showSessionStats ? "ON" : "OFF");
            if (prompts != null) prompts.text = "INTERACTION PROMPTS · " + (settings.showInteractionPrompts ? "ON" : "OFF");
            // The stored fraction is scaled and rounded, so 0.9 shows as 90%.
            if (masterVolume != null) masterVolume.text = Mathf.RoundToInt(settings.masterVolume * 100f) + "%";
            if (musicVolume != null) musicVolume.text = Mathf.RoundToInt(settings.musicVolume * 100f) + "%";
        }
    }
}
