using Eltedor.Characters;
using Eltedor.Navigation;
using Eltedor.Polling;
using Eltedor.Theater;
using Eltedor.Training.PunchMachine;
using Eltedor.UI;
using Eltedor.UI.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Eltedor.Tour
{
    /// <summary>
    /// The first-run tour, end to end: objectives in the tracker, the PA
    /// announcer naming what to do, wayfinding to each station, and control
    /// discovery tasks that tick as you move, look around, open the menu,
    /// interact.
    ///
    /// Progress lives on the local player's tutorial state (step + ticked
    /// controls). Each step completes where it is actually done: the punch
    /// pad, the store counter, a poll kiosk, a theater seat. The script says
    /// what to do; the doing is real.
    /// </summary>
    public sealed class TourDirector : MonoBehaviour
    {
        public static TourDirector Instance { get; private set; }

        const string LobbyScene = "LobbyScene";
        const float AutoStartDelay = 1.2f;
        const float CompleteCardSeconds = 6f;
        const float MoveSecondsToTick = 0.35f;
        const float LookPixelsToTick = 260f;

        TourScript script;
        ObjectiveTrackerHud tracker;
        TargetMarkerHud marker;
        PaAnnouncer pa;

        float autoStartAt = -1f;
        float moveHeld;
        float lookAccum;
        bool advancing;
        bool finishing;
        string busyAnnouncedFor;
        WayTarget shownDestination;

        public TutorialState State => PlayerCharacterService.Instance != null
            ? PlayerCharacterService.Instance.Tutorial
            : null;

        public bool IsActive => TourProgress.IsActive(State);
        public string CurrentStep => TourProgress.CurrentStepId(State);

        /// <summary>
        /// True while the tour is running and its current goal is busy (every
        /// station for the step is taken), unless that goal is a doorway or
        /// the target is a map destination.
        /// </summary>
        public bool IsCurrentStepBusy
        {
            get
            {
                var wayfinding = WayfindingService.Instance;
                return IsActive && wayfinding != null && wayfinding.HasGoal
                    && wayfinding.Goal.Busy && !wayfinding.Goal.IsDoorway
                    && (wayfinding.Target == null || !wayfinding.Target.IsMapDestination);
            }
        }

        public ObjectiveTrackerHud Tracker => tracker;
        public TargetMarkerHud Marker => marker;

        void Awake()
        {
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
        /// Hands the director its script, tracker, compass marker and announcer.
        /// </summary>
        internal void Bind(TourScript tourScript, ObjectiveTrackerHud trackerHud,
            TargetMarkerHud markerHud, PaAnnouncer announcer)
        {
            script = tourScript;
            tracker = trackerHud;
            marker = markerHud;
            pa = announcer;

            if (script == null)
                Debug.LogWarning("[Tour] Resources/Tour/TourScript missing; the tour has no words or voice.");
        }

        void OnEnable()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
            FistHitDetector.PunchLanded += OnPunchLanded;
            StoreOverlay.Opened += OnStoreOpened;
            PollingVoteStore.LocalVoteCast += OnVoteCast;
            TheaterSeating.Seated += OnSeated;
        }

        void OnDisable()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            FistHitDetector.PunchLanded -= OnPunchLanded;
            StoreOverlay.Opened -= OnStoreOpened;
            PollingVoteStore.LocalVoteCast -= OnVoteCast;
            TheaterSeating.Seated -= OnSeated;
        }

        void Start()
        {
            var active = SceneManager.GetActiveScene();
            if (active.isLoaded) OnSceneLoaded(active, LoadSceneMode.Single);
        }

        void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            TourTargets.ClearCache();
            busyAnnouncedFor = null;
            if (scene.name == LobbyScene && TourProgress.ShouldAutoStart(State))
                autoStartAt = Time.unscaledTime + AutoStartDelay;
            if (IsActive && !advancing) ShowCurrent();
        }

        void Announce(string step, bool chime)
        {
            var line = script != null ? script.Find(step) : null;
            if (line == null || pa == null) return;

            pa.Announce(line.caption, line.voice, chime ? script.chime : null, script.chimeLead);
        }

        /// <summary>Scene the step happens in → a label for the trail.</summary>
        public static string SceneLabel(string sceneName)
        {
            switch (sceneName)
            {
                case "SampleScene":    return "GYM";
                case "StorefrontScene": return "STORE";
                case "PollingScene":   return "VOTING & EVENTS";
                case "TheaterScene":   return "THEATER";
                case LobbyScene:       return "LOBBY";
                default:               return string.Empty;
            }
        }

        public void StartTour()
        {
            var profile = State;
            if (profile == null) return;
            autoStartAt = -1f;
            advancing = false;
            finishing = false;
            moveHeld = 0f;
            lookAccum = 0f;

            TourProgress.Start(profile);
            Persist();
            ShowCurrent();
            Announce("controls", chime: true);
        }

        public void SkipTour()
        {
            var profile = State;
            if (profile == null) return;
            autoStartAt = -1f;
            TourProgress.Skip(profile);
            Persist();
            advancing = false;
            finishing = false;
            pa?.Stop();
            WayfindingService.Instance?.Clear();
            tracker?.SetVisible(false);
        }

        public void SkipCurrentStep()
        {
            if (!IsActive || advancing) return;
            Advance(CurrentStep);
        }

        void Persist()
        {
            PlayerCharacterService.Instance?.SaveProfile();
        }

        // ----- Completion ----------------------------------------------

        void OnPunchLanded(Component target, Vector3 point, Vector3 velocity, float power)
        {
            if (target is PunchMachinePad) TryComplete("punch");
        }

        void OnStoreOpened()
        {
            if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == TourTargets.StorefrontScene)
                TryComplete("store");
        }

        void OnVoteCast(string pollId, int option)
        {
            TryComplete("vote");
        }

        void OnSeated(int seat)
        {
            TryComplete("seat");
        }

        void TryComplete(string step)
        {
            if (advancing || !IsActive || CurrentStep != step) return;
            Advance(step);
        }

        void Advance(string step)
        {
            var profile = State;
            if (!TourProgress.Complete(profile, step)) return;
            Persist();
            advancing = true;
            busyAnnouncedFor = null;
            bool done = CurrentStep == "done";
            finishing = done;

            tracker?.AdvanceAnimated(() =>
            {
                advancing = false;
                if (done)
                {
                    finishing = false;
                    tracker.SetVisible(false);
                    tracker.ShowCompleteCard(CompleteCardSeconds);
                    WayfindingService.Instance?.Clear();
                }
                else ShowCurrent();
                Announce(CurrentStep, chime: false);
            });
        }

        // ----- Driving ---------------------------------------------------

        void Update()
        {
            if (autoStartAt > 0f && Time.unscaledTime >= autoStartAt
                && !TransitionController.IsBusy)
            {
                if (SceneManager.GetActiveScene().name == LobbyScene
                    && TourProgress.ShouldAutoStart(State)
                    && FindAnyObjectByType<BoxerMovement>() != null)
                    StartTour();
                autoStartAt = -1f;
            }

            bool blocked = ScreenHeld();

            if (marker != null) marker.Suppressed = blocked;

            if (UpdateMapDestination(blocked)) return;

            if (!IsActive && !finishing)
            {
                tracker?.SetVisible(false);
                return;
            }
            tracker?.SetVisible(!blocked && !TransitionController.IsBusy);
            if (advancing) return;

            if (CurrentStep == "controls") PollControls(blocked);
            UpdateFooter();
        }

        /// <summary>
        /// A wayfinding target flagged <see cref="WayTarget.IsMapDestination"/>
        /// (a pick from the map) posts to the tracker directly - there is no
        /// tutorial step behind it to derive a task from. Returns false when
        /// there is no such target, so the regular step-driven path runs.
        /// </summary>
        bool UpdateMapDestination(bool blocked)
        {
            var service = WayfindingService.Instance;
            var target = service != null ? service.Target : null;

            if (target == null || !target.IsMapDestination)
            {
                if (shownDestination != null)
                {
                    shownDestination = null;
                    // Back on the trail: the destination card gives way to the
                    // current step's task.
                    if (IsActive && !advancing) ShowCurrent();
                }
                return false;
            }

            if (shownDestination != target && !advancing)
            {
                shownDestination = target;
                tracker?.ShowDestination(target.Label);
            }
            tracker?.SetVisible(!blocked && !TransitionController.IsBusy);
            tracker?.SetFooter(
                service.HasGoal ? TargetMarkerHud.FormatDistance(service.DistanceRemaining) : null,
                "M > MAP",
                false);

            // A map run started with controls still unticked must not leave
            // them unreachable: keep sampling them here.
            if (IsActive && !advancing && CurrentStep == "controls")
                PollControls(blocked);
            return true;
        }

        public static bool ScreenHeld()
        {
            if (PauseScreenController.Instance != null && PauseScreenController.Instance.IsOpen) return true;
            // Any UI claim above the plain HUD level holds the screen.
            var top = UIStateService.Instance != null
                ? UIStateService.Instance.Claims.Top : null;
            return top != null && (int)top.Priority > 10;
        }

        // ----- Control discovery ----------------------------------------

        void PollControls(bool blocked)
        {
            var profile = State;

            // Menu: any time the pause screen is open.
            if (PauseScreenController.Instance != null && PauseScreenController.Instance.IsOpen)
                Tick("menu");

            // Walking talents: not while a screen has the input.
            if (!blocked)
            {
                // Sprint is sampled alongside movement, not instead of it: a
                // player who walks and sprints at once ticks both.
                var player = FindPlayer();
                if ((player != null ? player.HorizontalVelocity.magnitude : 0f) > 0.5f)
                {
                    moveHeld += Time.unscaledDeltaTime;
                    if (moveHeld >= MoveSecondsToTick) Tick("move");
                    if (SprintHeld()) Tick("run");
                }
                lookAccum += LookDelta();
                if (lookAccum >= LookPixelsToTick) Tick("look");
                if (TrainingInput.InteractPressed()) Tick("interact");
            }

            if (TourProgress.AllControlsTicked(profile)) Advance("controls");
        }

        void Tick(string control)
        {
            if (TourProgress.TickControl(State, control))
            {
                tracker?.TickControl(control);
                Persist();
            }
        }

        BoxerMovement cachedPlayer;
        BoxerMovement FindPlayer()
        {
            // The cache saves a full scene scan every Update tick.
            if (cachedPlayer == null)
                cachedPlayer = FindAnyObjectByType<BoxerMovement>();
            return cachedPlayer;
        }

        /// <summary>Any held Sprint binding, so the control-discovery tick works
        /// on keyboard and gamepad alike - reads the "Player/Sprint" action,
        /// falling back to the Shift keys.</summary>
        static bool SprintHeld()
        {
            var sprint = InputSystem.actions != null
                ? InputSystem.actions.FindAction("Player/Sprint", throwIfNotFound: false)
                : null;
            if (sprint != null && sprint.enabled && sprint.IsPressed()) return true;

            var kb = Keyboard.current;
            return kb != null && (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed);
        }

        static float LookDelta()
        {
            float v = 0;
            // Mouse.current alone would silently never tick 'look' for a
            // gamepad-only player - sample whichever device moved.
            if (Mouse.current != null) v += Mouse.current.delta.ReadValue().magnitude;
            if (Gamepad.current != null) v += Gamepad.current.rightStick.ReadValue().magnitude * 600f
                                              * Time.unscaledDeltaTime;
            return v;
        }

        // ----- Footer (compass line + prompt) ----------------------------

        void UpdateFooter()
        {
            if (tracker == null) return;
            string step = CurrentStep;
            var line = script != null ? script.Find(step) : null;
            var wayfinding = WayfindingService.Instance;

            if (step == "controls")
            {
                tracker.SetFooter(null, "ESC > SKIP TOUR", false);
                return;
            }
            if (wayfinding == null || !wayfinding.HasGoal)
            {
                tracker.SetFooter(null, null, false);
                return;
            }
            var goal = wayfinding.Goal;

            string dist = TargetMarkerHud.FormatDistance(wayfinding.DistanceRemaining);
            if (goal.IsDoorway)
            {
                // The trail routes through other rooms - footer must say WHICH,
                // or "1.2m - E" reads as a dead end.
                string nextScene = SceneRouteGraph.NextScene(
                    SceneManager.GetActiveScene().name,
                    line != null ? line.sceneName : null);
                tracker.SetFooter(dist + " · " + SceneLabel(nextScene) + " DOOR",
                    wayfinding.Arrived ? "[" + TrainingInput.KeyLabel("Interact", "E") + "] ENTER" : null, false);
                return;
            }
            if (goal.Busy)
            {
                // Every candidate is held: the player waits or skips.
                tracker.SetFooter(dist, "ALL IN USE · WAIT OR ESC > SKIP STEP", true);
                if (busyAnnouncedFor != step && script != null)
                {
                    busyAnnouncedFor = step;
                    pa?.Announce(script.busyCaption, null, null, 1.15f);
                }
                return;
            }
            string hint = line != null ? line.keyHint?.Replace("[E]",
                "[" + TrainingInput.KeyLabel("Interact", "E") + "]") : null;
            tracker.SetFooter(dist, wayfinding.Arrived ? hint : null, false);
        }

        void ShowCurrent()
        {
            var profile = State;
            string step = CurrentStep;
            var line = script != null ? script.Find(step) : null;
            tracker?.ShowStep(step, TourProgress.TaskNumber(profile),
                line != null ? line.objective : step, profile);

            var target = TourTargets.For(step);
            if (target != null)
                WayfindingService.Instance?.SetDestination(target);
            else WayfindingService.Instance?.Clear();
        }
    }
}
