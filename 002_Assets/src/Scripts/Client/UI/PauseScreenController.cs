/*
 * Runs the in-game pause menu as a single modal instance. A shell calls Bind with a screen root
 * and assets. Bind clones the pause document, looks up its named elements, hooks the button
 * handlers, creates an optional global post-processing volume and pushes this object as a UI
 * claim. HandleCancel routes the Cancel input to Open or Close. Open freezes Time.timeScale, ducks
 * gameplay audio, shows the root and blends the volume weight up, and Close reverses those steps.
 * Because scaled time is stopped while the menu is open, the elapsed clock and the volume blend
 * both read unscaled time.
 */
using System.Collections;
using Eltedor.Tour;
using Eltedor.UI.Core;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Eltedor.UI
{
    /// <summary>
    /// The pause menu. Runtime modal that owns Time.timeScale = 0 while open
    /// and animates the pause profile's weight under UnscaledTime. As a UI
    /// claimant it blocks gameplay while it is up.
    ///
    /// Items: resume / open store / settings / controls / return to the
    /// scene's context (lobby or main menu) / quit / replay or skip the tour.
    /// </summary>
    public sealed class PauseScreenController : MonoBehaviour, IUiClaimant
    {
        /// <summary>
        /// Set by the first instance to wake; OnDestroy clears it only while it still points at
        /// this instance.
        /// </summary>
        public static PauseScreenController Instance { get; private set; }

        public UiClaimPriority Priority => UiClaimPriority.Modal;
        /// <summary>
        /// The claim stays registered after Bind, but it blocks gameplay only while the menu is
        /// open.
        /// </summary>
        public bool BlocksGameplay => IsOpen;

        public bool IsOpen { get; private set; }

        /// <summary>
        /// BlendSeconds is the length of every volume fade. DuckedLinear is the linear gain sent
        /// under the "pause" duck key while open; Close restores the gain to 1.
        /// </summary>
        const float BlendSeconds = 0.15f;
        const float DuckedLinear = 0.25f;

        VisualElement root;
        Label sceneName;
        Label sceneCode;
        Label elapsed;
        Button resume;
        Button store;
        Button settings;
        Button controls;
        Button context;
        Label contextLabel;
        Button quit;
        Button tour;
        Label tourLabel;
        Button tourStep;

        /// <summary>
        /// Stays null when the assets carry no pause profile, and StartBlend then does nothing.
        /// </summary>
        Volume volume;
        /// <summary>
        /// The running blend, kept so a new blend can stop it before starting its own.
        /// </summary>
        Coroutine blend;
        /// <summary>
        /// Unscaled time at the last Open; Update measures the elapsed display from it.
        /// </summary>
        float openedAtUnscaled;

        void Awake()
        {
            // A second instance removes only this component, not its GameObject.
            if (Instance != null && Instance != this)
            {
                Destroy(this);
                return;
            }

            Instance = this;
        }

        void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Clones the document into the screen root the shell built, wires
        /// buttons, and registers the claim so gameplay yields while open.
        /// </summary>
        internal void Bind(VisualElement screenRoot, UiRigAssets assets)
        {
            // Returning here leaves root null, so Open always bails out and no claim is pushed.
            if (assets == null || assets.pauseDocument == null)
            {
                Debug.LogWarning("[UI] No pause document; Cancel will not open a pause menu.");
                return;
            }

            // The tree must be cloned before the queries below. Q returns null for any name the
            // document lacks, which is why every later use is null-checked.
            assets.pauseDocument.CloneTree(screenRoot);

            root = screenRoot.Q<VisualElement>("pause-root");
            sceneName = screenRoot.Q<Label>("pause-scene-name");
            sceneCode = screenRoot.Q<Label>("pause-scene-code");
            elapsed = screenRoot.Q<Label>("pause-elapsed");
            resume = screenRoot.Q<Button>("pause-resume");
            store = screenRoot.Q<Button>("pause-store");
            settings = screenRoot.Q<Button>("pause-settings");
            controls = screenRoot.Q<Button>("pause-controls");
            context = screenRoot.Q<Button>("pause-context");
            contextLabel = screenRoot.Q<Label>("pause-context-label");
            quit = screenRoot.Q<Button>("pause-quit");
            tour = screenRoot.Q<Button>("pause-tour");
            tourLabel = screenRoot.Q<Label>("pause-tour-label");
            tourStep = screenRoot.Q<Button>("pause-tour-step");

            if (resume != null) resume.clicked += Close;
            if (store != null) store.clicked += OpenStore;
            // Settings and controls open different tabs of the settings screen without closing the
            // pause menu, so it stays up underneath.
            if (settings != null) settings.clicked += () => SettingsScreenController.Instance?.Open(SettingsTab.Video);
            if (controls != null) controls.clicked += () => SettingsScreenController.Instance?.Open(SettingsTab.Controls);
            if (context != null) context.clicked += ReturnToContextScene;
            if (quit != null) quit.clicked += ConfirmQuit;
            if (tour != null) tour.clicked += TourClicked;
            if (tourStep != null) tourStep.clicked += SkipTourStep;

            BuildVolume(assets);
            UIStateService.Instance?.PushClaim(this);
        }

        void BuildVolume(UiRigAssets assets)
        {
            if (assets.pauseVolumeProfile == null) return;

            // The volume is parented to this object so it lives and dies with it. It starts at
            // weight 0 so the profile has no effect until Open blends it in.
            var holder = new GameObject("PauseVolume");
            holder.transform.SetParent(transform, false);
            volume = holder.AddComponent<Volume>();
            volume.isGlobal = true;
            volume.priority = 100f;
            volume.profile = assets.pauseVolumeProfile;
            volume.weight = 0f;
        }

        /// <summary>
        /// Escape (or the gamepad Cancel). When closed and idle, opens the
        /// menu; while open, closes; while a transition runs, swallows it;
        /// in the main menu, leaves it to whatever owns the screen.
        /// </summary>
        public bool HandleCancel()
        {
            // The open check comes first, so Cancel closes the menu even during a transition.
            // Returning true means the input was consumed. During a busy transition the input is
            // swallowed without opening. A false result in the main menu leaves the input to
            // another handler.
            if (IsOpen)
            {
                Close();
                return true;
            }

            if (TransitionController.IsBusy) return true;
            if (!AvailableHere) return false;

            Open();
            return true;
        }

        /// <summary>True in every scene except the main menu.</summary>
        public static bool AvailableHere =>
            SceneManager.GetActiveScene().name != "MainMenuScene";

        /// <summary>
        /// Closes the menu and opens the store on the apparel tab.
        /// </summary>
        void OpenStore()
        {
            // This check runs before Close, so a missing store leaves the menu open and shows a
            // toast instead.
            if (StoreOverlay.Instance == null || StoreOverlay.Instance.Shop == null)
            {
                ToastController.Post("The store isn't available right now.", 3f, null);
                return;
            }

            Close();
            StoreOverlay.Instance.Open(StoreTab.Apparel);
        }

        public void Open()
        {
            // root is null when Bind found no document. Open also refuses during transitions and
            // in the main menu, matching HandleCancel.
            if (IsOpen || root == null) return;
            if (TransitionController.IsBusy || !AvailableHere) return;

            IsOpen = true;
            openedAtUnscaled = Time.unscaledTime;

            RefreshHeader();
            // Both hidden classes are removed here and both are added back in Close.
            root.RemoveFromClassList("cb-hidden");
            root.RemoveFromClassList("pause-root--hidden");

            // Zero scale stops gameplay; everything built on unscaled time
            // keeps working.
            Time.timeScale = 0f;

            DuckGameplayAudio(ducked: true);
            // Runs after IsOpen changes because BlocksGameplay reads IsOpen.
            UIStateService.Instance?.RefreshGameplayLock();
            UiAudioOneShot(a => a.Open());

            // Rows animate in with a 0.04 s stagger; the stagger is cleared again in Close.
            UiMotion.StaggerIn(root.Q<VisualElement>("pause-rows"), 0.04f);
            resume?.Focus();
            StartBlend(1f);
        }

        public void Close()
        {
            // Closing twice does nothing, so handlers that call Close ahead of another action are
            // harmless when the menu is already shut.
            if (!IsOpen) return;

            IsOpen = false;

            UiMotion.ClearStagger(root?.Q<VisualElement>("pause-rows"));

            root?.AddToClassList("pause-root--hidden");
            root?.AddToClassList("cb-hidden");

            // Time scale is reset to 1 rather than to any value it had before Open.
            Time.timeScale = 1f;

            DuckGameplayAudio(ducked: false);
            UIStateService.Instance?.RefreshGameplayLock();
            UiAudioOneShot(a => a.Close());

            StartBlend(0f);
        }

        /// <summary>
        /// Shows how long the menu has been open. Unscaled on purpose: scaled
        /// time is frozen while the menu is up.
        /// </summary>
        void Update()
        {
            if (!IsOpen || elapsed == null) return;

            // Whole seconds are split into minutes and zero-padded seconds. For example, 125.7 s
            // floors to 125, which prints as "2:05".
            int total = Mathf.FloorToInt(Time.unscaledTime - openedAtUnscaled);
            elapsed.text = $"{total / 60}:{total % 60:00}";
        }

        void RefreshHeader()
        {
            // Without an active scene context, the header falls back to the raw scene name and a
            // fixed code.
            SceneUiContext context = SceneUiContext.Active;
            string scene = SceneManager.GetActiveScene().name;

            if (sceneName != null)
            {
                sceneName.text = (context != null ? context.DisplayName : scene).ToUpperInvariant();
            }

            if (sceneCode != null)
            {
                sceneCode.text = context != null ? context.SceneCode : "G-00";
            }

            RefreshTourRows();

            if (contextLabel != null)
            {
                // The fallback wording matches the destination chosen in ReturnToContextScene:
                // main menu from the lobby, lobby from anywhere else.
                contextLabel.text = context != null
                    ? context.ReturnLabel.ToUpperInvariant()
                    : scene == "LobbyScene" ? "RETURN TO MAIN MENU" : "RETURN TO LOBBY";
            }
        }

        /// <summary>
        /// The tour row shows only where the scene has a tour director. The
        /// step row only shows while the current step is busy.
        /// </summary>
        void RefreshTourRows()
        {
            TourDirector director = TourDirector.Instance;
            bool active = director != null && director.IsActive;

            if (tourLabel != null)
            {
                tourLabel.text = active ? "SKIP TOUR" : "REPLAY TOUR";
            }

            // The tour row is hidden when there is no director. The step row is hidden in that
            // case too, and also while the current step is not busy.
            tour?.EnableInClassList("cb-hidden", director == null);
            tourStep?.EnableInClassList("cb-hidden", director == null || !director.IsCurrentStepBusy);
        }

        void TourClicked()
        {
            TourDirector director = TourDirector.Instance;
            if (director == null) return;

            // Skipping keeps the menu open and refreshes the rows, so the label flips to REPLAY
            // TOUR. Replaying closes the menu first so time runs again before the tour starts.
            if (director.IsActive)
            {
                ModalController.Confirm(
                    "SKIP THE TOUR?",
                    "You can replay it any time from this menu.",
                    "SKIP",
                    "KEEP GOING",
                    () =>
                    {
                        director.SkipTour();
                        RefreshTourRows();
                    });
                return;
            }

            ModalController.Confirm(
                "REPLAY THE TOUR?",
                "The tour starts again from the controls.",
                "REPLAY",
                "CANCEL",
                () =>
                {
                    Close();
                    director.StartTour();
                });
        }

        void SkipTourStep()
        {
            // The director is read before Close; the call is null-safe if the scene has none.
            TourDirector director = TourDirector.Instance;
            Close();
            director?.SkipCurrentStep();
        }

        void ReturnToContextScene()
        {
            SceneUiContext context = SceneUiContext.Active;
            // Uses the context's return scene if there is one, otherwise the same lobby or main
            // menu rule as the header label.
            string to = context != null
                ? context.ReturnSceneName
                : SceneManager.GetActiveScene().name == "LobbyScene"
                    ? "MainMenuScene"
                    : "LobbyScene";

            // Close runs before travel so time scale and audio are restored when the scene
            // changes.
            Close();
            TransitionController.TravelTo(to);
        }

        void ConfirmQuit()
        {
            ModalController.Confirm(
                "QUIT TO DESKTOP?",
                "Your session will not be saved.",
                "QUIT",
                "CANCEL",
                () =>
                {
                    // Time is resumed before Quit, so the game is not left frozen in the Unity
                    // editor, where Application.Quit is ignored.
                    Time.timeScale = 1f;
                    Application.Quit();
                });
        }

        void DuckGameplayAudio(bool ducked)
        {
            UIStateService.Instance?.SetGameplayDuck("pause",
                ducked ? DuckedLinear : 1f);
        }

        // ------------------------------------------------------------------
        // Volume blend (runs on unscaled time, so it works at timeScale 0)
        // ------------------------------------------------------------------

        void StartBlend(float target)
        {
            if (volume == null) return;
            // Stopping the previous blend keeps two coroutines from writing the weight at once.
            if (blend != null) StopCoroutine(blend);
            blend = StartCoroutine(BlendTo(target));
        }

        IEnumerator BlendTo(float target)
        {
            // The fade starts from the current weight, so reversing mid-fade continues smoothly.
            // For example, closing at weight 0.6 fades from 0.6 to 0 over the full 0.15 s.
            float from = volume.weight;
            float t = 0f;

            while (t < BlendSeconds)
            {
                // unscaledDeltaTime still advances while timeScale is 0.
                t += Time.unscaledDeltaTime;
                volume.weight = Mathf.Lerp(from, target, Mathf.Clamp01(t / BlendSeconds));
                yield return null;
            }

            // Snaps to the exact target, since the last step may stop short of it.
            volume.weight = target;
            blend = null;
        }

        static void UiAudioOneShot(System.Action<UiAudio> play)
        {
            UiAudio audio = UIStateService.Instance?.Audio;
            if (audio != null) play(audio);
        }
    }
}
