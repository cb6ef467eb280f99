/*
 * Runs the gate between a mode tile and online play, and lets the settings overlay reopen the same
 * flow. Bind builds a hidden UI Toolkit modal once, then a small step machine (Intro, Code,
 * Handle, Working) redraws it through Show. TravelWhenReady either travels straight away or opens
 * the gate with a remembered destination; opening from settings has no destination. Refresh,
 * pairing and handle submission share one CancellationTokenSource through NewToken, so starting
 * another operation or closing cancels the previous one. Each of those checks for cancellation
 * after awaiting, before it touches the UI. Finish closes the modal and travels only when a
 * destination was remembered.
 */
using System;
using System.Threading;
using Eltedor.Multiplayer.Core;
using Eltedor.UI;
using Eltedor.UI.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace Eltedor.Multiplayer
{
    /// <summary>
    /// The Play-Online gate: which SyraNo account you play online as, and a way onto
    /// solo. A modal against the UI stack, so Escape steps back rather than doing nothing.
    /// </summary>
    public sealed class OnlineGateScreen : MonoBehaviour, IUiClaimant
    {
        /// <summary>
        /// Chosen by the settings row; ChangeHandle only reaches the Handle step when the account
        /// is already signed in, otherwise the Intro step is shown.
        /// </summary>
        public enum SettingsAction
        {
            SignIn,
            ChangeHandle
        }

        /// <summary>
        /// Code shows the pairing code and the back button, Handle shows the name field, and
        /// Working disables the primary button while a request runs.
        /// </summary>
        enum Step { Intro, Code, Handle, Working }

        /// <summary>
        /// Set in Awake; a second copy of the component destroys itself, so callers always reach
        /// the first one.
        /// </summary>
        public static OnlineGateScreen Instance { get; private set; }

        VisualElement root;
        Label title, body, code, status;
        TextField handleField;
        Button primary, secondary, solo;
        UiAudio audio;

        string destination;       // scene to travel to once ready; null = settings-opened
        /// <summary>
        /// Hides the solo button, raises Priority to Modal and picks error texts without the
        /// play-solo hint; Close resets it to false.
        /// </summary>
        bool fromSettings;
        Step step;
        /// <summary>
        /// The last BeginPairingAsync result, read by the Code step for the user code and by "open
        /// browser again" for the URL.
        /// </summary>
        SyraNoApiClient.DeviceStart pairing;
        /// <summary>
        /// Shared by all async work; NewToken replaces it, and Close, OnSecondary and OnDestroy
        /// cancel it.
        /// </summary>
        CancellationTokenSource cts;
        /// <summary>
        /// The pending debounced availability check, paused whenever the field changes again.
        /// </summary>
        IVisualElementScheduledItem availabilityCheck;

        /// <summary>
        /// Settings opens use Modal priority, mode-tile opens use Online priority.
        /// </summary>
        public UiClaimPriority Priority => fromSettings ? UiClaimPriority.Modal : UiClaimPriority.Online;
        public bool BlocksGameplay => IsOpen;
        public bool IsOpen { get; private set; }

        /// <summary>What a mode tile calls before travelling: the gate if the account
        /// isn't ready to play online yet, the destination scene otherwise.</summary>
        public static void TravelWhenReady(string destinationScene)
        {
            // The gate opens only if it has been bound, account support is configured and enabled,
            // the player hasn't chosen solo, dev direct connect is off and the account isn't ready
            // yet; every other case, including no account instance, travels directly.
            var account = SyraNoAccount.Instance;
            if (Instance != null && Instance.root != null && account != null
                && account.Config != null && account.Config.enabled && !account.PlaySolo
                && !account.Config.DevDirectConnectActive && !account.IsReadyForOnline)
            {
                Instance.Open(destinationScene);
                return;
            }
            TransitionController.TravelTo(destinationScene);
        }

        void Awake()
        {
            // Destroys only this component, not its GameObject.
            if (Instance != null && Instance != this) { Destroy(this); return; }
            Instance = this;
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            // Pending tasks see the cancelled token and return without touching the UI.
            cts?.Cancel();
        }

        /// <summary>
        /// Must run before any open, since the open paths use root and the labels; the tree starts
        /// hidden through the cb-hidden class.
        /// </summary>
        internal void Bind(VisualElement overlayRoot)
        {
            audio = GetComponent<UiAudio>();
            root = new VisualElement { name = "online-gate-root" };
            root.AddToClassList("cb-root");
            root.AddToClassList("modal-root");
            root.AddToClassList("cb-hidden");

            // The scrim ignores picking, so pointer events pass through it rather than landing on
            // it.
            var scrim = new VisualElement { pickingMode = PickingMode.Ignore };
            scrim.AddToClassList("cb-scrim");
            root.Add(scrim);

            var modal = new VisualElement();
            modal.AddToClassList("cb-modal");
            root.Add(modal);

            title = new Label("PLAY ONLINE");
            title.AddToClassList("cb-modal__title");
            modal.Add(title);

            body = new Label();
            body.AddToClassList("cb-modal__body");
            body.style.whiteSpace = WhiteSpace.Normal;
            modal.Add(body);

            code = new Label();
            code.AddToClassList("cb-code");
            code.style.fontSize = 44f;
            code.style.letterSpacing = 8f;
            code.style.unityTextAlign = TextAnchor.MiddleCenter;
            code.style.marginTop = 12f;
            code.style.marginBottom = 12f;
            modal.Add(code);

            // The length cap comes from HandleRules; every edit schedules a debounced availability
            // check.
            handleField = new TextField { maxLength = HandleRules.MaxLength, name = "online-gate-handle" };
            handleField.style.fontSize = 26f;
            handleField.style.marginTop = 12f;
            handleField.RegisterValueChangedCallback(_ => ScheduleAvailabilityCheck());
            modal.Add(handleField);

            status = new Label();
            status.AddToClassList("cb-code");
            status.style.whiteSpace = WhiteSpace.Normal;
            status.style.marginTop = 8f;
            modal.Add(status);

            var actions = new VisualElement();
            actions.AddToClassList("cb-modal__actions");
            modal.Add(actions);

            solo = new Button(PlaySolo) { text = "PLAY SOLO" };
            solo.AddToClassList("cb-btn");
            solo.AddToClassList("cb-btn--ghost");
            actions.Add(solo);

            secondary = new Button(OnSecondary) { text = "BACK" };
            secondary.AddToClassList("cb-btn");
            secondary.AddToClassList("cb-btn--secondary");
            actions.Add(secondary);

            primary = new Button(OnPrimary) { text = "SIGN IN" };
            primary.AddToClassList("cb-btn");
            primary.AddToClassList("cb-btn--primary");
            actions.Add(primary);

            overlayRoot.Add(root);
        }

        // -- Opening ------------------------------------------------------------------

        /// <summary>"Change SyraNo profile" from the settings overlay. Does nothing when
        /// account support is off or the overlay is already up, so the row can call it
        /// unconditionally.</summary>
        public void OpenFromSettings(SettingsAction action)
        {
            var account = SyraNoAccount.Instance;
            // Returns silently when already open, not yet bound, or when there is no account or
            // API client.
            if (IsOpen || root == null || account == null || account.Api == null) return;

            // A null destination makes Finish close the gate without travelling.
            destination = null;
            fromSettings = true;
            OpenRoot();
            Show(action == SettingsAction.ChangeHandle && account.IsSignedIn ? Step.Handle : Step.Intro);
        }

        void OpenRoot()
        {
            IsOpen = true;
            root.RemoveFromClassList("cb-hidden");
            // Solo play is only offered on the way into a mode, never from settings.
            solo.style.display = fromSettings ? DisplayStyle.None : DisplayStyle.Flex;
            // Registers the gate with the UI state service, which also routes Escape here; Close
            // removes the claim.
            UIStateService.Instance?.PushClaim(this);
            audio?.Open();
        }

        void Open(string destinationScene)
        {
            // TravelWhenReady has already checked root, so this path does not check it again.
            if (IsOpen) return;
            destination = destinationScene;
            fromSettings = false;
            OpenRoot();

            var account = SyraNoAccount.Instance;
            // A signed-in player sees the name step at once while the refresh runs; if the refresh
            // shows the account is ready, it finishes and travels.
            Show(account.IsSignedIn ? Step.Handle : Step.Intro);
            if (account.IsSignedIn) _ = RefreshThenContinue();
        }

        void Close()
        {
            if (!IsOpen) return;
            // Cancels before hiding, so an in-flight task stops instead of redrawing a closed
            // modal.
            cts?.Cancel();
            IsOpen = false;
            root.AddToClassList("cb-hidden");
            UIStateService.Instance?.RemoveClaim(this);
            // A later open from a mode tile is never a settings open.
            fromSettings = false;
        }

        /// <summary>Escape. The gate is a modal, so it must take Escape — otherwise it
        /// sits on the stack swallowing input with nothing on screen saying so.</summary>
        public bool HandleCancel()
        {
            if (!IsOpen) return false;
            // On the code step Escape goes back to the intro and keeps the gate open; on every
            // other step it closes.
            if (step == Step.Code) { Show(Step.Intro); return true; }
            audio?.Back();
            Close();
            return true;
        }

        /// <summary>
        /// Every call resets visibility, status text and the primary button, so callers that want a
        /// message or a disabled button set it after calling Show.
        /// </summary>
        void Show(Step next)
        {
            step = next;
            string handle = SyraNoAccount.Instance?.Handle;

            code.style.display = next == Step.Code ? DisplayStyle.Flex : DisplayStyle.None;
            handleField.style.display = next == Step.Handle ? DisplayStyle.Flex : DisplayStyle.None;
            status.text = string.Empty;
            primary.SetEnabled(next != Step.Working);
            secondary.style.display = next == Step.Code ? DisplayStyle.Flex : DisplayStyle.None;

            switch (next)
            {
                case Step.Intro:
                    title.text = "PLAY ONLINE";
                    body.text = "Train alongside other boxers. Sign in with your SyraNo " +
                                "account — the game opens ringpass.example in your browser to " +
                                "confirm it.";
                    primary.text = "SIGN IN";
                    primary.Focus();
                    break;

                case Step.Code:
                    title.text = "CONFIRM IN YOUR BROWSER";
                    body.text = "We opened ringpass.example/pair. Log in there and enter this " +
                                "code. The game carries on by itself once it's confirmed.";
                    // Empty when there is no pairing yet.
                    code.text = pairing?.userCode ?? string.Empty;
                    primary.text = "OPEN BROWSER AGAIN";
                    secondary.text = "BACK";
                    break;

                case Step.Handle:
                    title.text = fromSettings && !string.IsNullOrEmpty(handle)
                        ? "CHANGE YOUR NAME"
                        : "PICK YOUR NAME";
                    body.text = "This is the name other boxers see above your head and in " +
                                "chat. 3–16 letters, numbers or _. You can change it once " +
                                "a month.";
                    primary.text = "CONFIRM";
                    // Prefills without notifying, so showing the step does not start an
                    // availability check.
                    handleField.SetValueWithoutNotify(handle ?? string.Empty);
                    handleField.Focus();
                    break;

                case Step.Working:
                    body.text = "One moment…";
                    break;
            }
        }

        // -- Intro / code -------------------------------------------------------------

        void OnPrimary()
        {
            // The Working step has no case, so a click does nothing there; its button is disabled
            // anyway.
            switch (step)
            {
                case Step.Intro: _ = StartPairing(); break;
                case Step.Code:
                    // Reopening a browser is free; only starting a new pairing is not.
                    if (pairing != null) Application.OpenURL(pairing.verificationUriComplete);
                    break;
                case Step.Handle: _ = SubmitHandle(); break;
            }
        }

        void OnSecondary()
        {
            // Cancels the pending pairing or approval wait before going back to the intro.
            cts?.Cancel();
            Show(Step.Intro);
        }

        void PlaySolo()
        {
            var account = SyraNoAccount.Instance;
            // With PlaySolo set, later TravelWhenReady calls skip the gate entirely.
            if (account != null) account.PlaySolo = true;
            Finish();
        }

        void Finish()
        {
            // A settings open has no destination, so this only closes the gate.
            string destinationScene = destination;
            Close();
            if (!string.IsNullOrEmpty(destinationScene)) TransitionController.TravelTo(destinationScene);
        }

        CancellationToken NewToken()
        {
            // Only the newest operation keeps a live token; an earlier one is cancelled here.
            cts?.Cancel();
            cts = new CancellationTokenSource();
            return cts.Token;
        }

        async System.Threading.Tasks.Task RefreshThenContinue()
        {
            var ct = NewToken();
            var account = SyraNoAccount.Instance;

            status.text = "Checking your account…";
            await account.RefreshAsync(ct);
            // A close or a newer operation during the refresh ends this flow here.
            if (ct.IsCancellationRequested) return;

            if (!account.IsSignedIn) { Show(Step.Intro); return; }
            // A banned account falls back to the intro with its message and a disabled sign-in
            // button, set after Show because Show re-enables the button.
            if (account.IsBanned)
            {
                Show(Step.Intro);
                body.text = "This account can't play online. You can still train solo.";
                primary.SetEnabled(false);
                return;
            }
            if (account.IsReadyForOnline) { Finish(); return; }
            // Signed in but not ready means the player still needs a name, so the Handle step
            // stays up with the status cleared.
            status.text = string.Empty;
        }

        async System.Threading.Tasks.Task StartPairing()
        {
            var ct = NewToken();
            var account = SyraNoAccount.Instance;
            Show(Step.Working);

            try
            {
                // Working disables the primary button during the request; an API error returns to
                // the intro with a message.
                pairing = await account.BeginPairingAsync(ct);
            }
            catch (SyraNoApiException ex)
            {
                Show(Step.Intro);
                // For example, a "network" code from a mode tile also suggests solo, while any
                // other code is shown in brackets.
                status.text = ex.Code == "network"
                    ? fromSettings
                        ? "Couldn't reach ringpass.example. Check your connection."
                        : "Couldn't reach ringpass.example. Check your connection, or play solo."
                    : $"Sign-in isn't available right now ({ex.Code}).";
                audio?.Error();
                return;
            }
            catch (OperationCanceledException) { return; }

            Show(Step.Code);
            // The code is on screen before the browser opens, so the player can copy it across.
            Application.OpenURL(pairing.verificationUriComplete);

            bool approved;
            try { approved = await account.WaitForApprovalAsync(pairing, ct); }
            catch (OperationCanceledException) { return; }

            // False means the wait ended without approval, which is reported as an expired code.
            if (!approved)
            {
                Show(Step.Intro);
                status.text = "That code expired. Sign in again to get a new one.";
                return;
            }
            audio?.Confirm();

            // An account that already has a usable name goes straight on; otherwise the player
            // picks a name.
            if (account.IsReadyForOnline) Finish();
            else Show(Step.Handle);
        }

        // -- Handle -------------------------------------------------------------------

        void ScheduleAvailabilityCheck()
        {
            // Debounce: typing "abc" and then "abcd" within 400 ms pauses the first check, so only
            // "abcd" is sent.
            availabilityCheck?.Pause();
            string handle = handleField.value;

            if (!HandleRules.IsWellFormed(handle))
            {
                // An empty field shows no error; any other malformed value shows the format rule.
                status.text = handle.Length == 0 ? string.Empty : "3–16 letters, numbers or _";
                return;
            }

            status.text = "Checking…";
            // Runs on the root's scheduler after 400 ms unless another edit pauses it first.
            availabilityCheck = root.schedule.Execute(() => _ = CheckAvailability(handle));
            availabilityCheck.StartingIn(400);
        }

        async System.Threading.Tasks.Task CheckAvailability(string handle)
        {
            try
            {
                // Uses no cancellation token, so Close does not stop it; the comparison below
                // drops stale replies.
                var availability = await SyraNoAccount.Instance.Api.CheckHandleAsync(handle, CancellationToken.None);
                // The field may have moved on while this was in flight.
                if (handleField.value != handle) return;
                status.text = availability.available ? "Available" : Describe(availability.reason);
            }
            catch (SyraNoApiException) { status.text = string.Empty; }
        }

        async System.Threading.Tasks.Task SubmitHandle()
        {
            // Trimmed before validating and comparing, unlike the live availability check, which
            // uses the raw field value.
            string handle = handleField.value.Trim();
            if (!HandleRules.IsWellFormed(handle))
            {
                status.text = "3–16 letters, numbers or _";
                audio?.Error();
                return;
            }
            // Ordinal comparison: a name that differs only in letter case still counts as a change
            // and is sent.
            if (string.Equals(handle, SyraNoAccount.Instance.Handle, StringComparison.Ordinal))
            {
                Finish();       // unchanged: nothing to send
                return;
            }

            var ct = NewToken();
            // Blocks a second submit while the request runs; an API error turns the button back
            // on.
            primary.SetEnabled(false);

            try
            {
                await SyraNoAccount.Instance.SetHandleAsync(handle, ct);
                audio?.Confirm();
                Finish();
            }
            catch (SyraNoApiException ex)
            {
                primary.SetEnabled(true);
                // Maps server error codes to texts; taken and invalid names reuse Describe, so an
                // invalid reason such as "reserved" shows its own text.
                status.text = ex.Code switch
                {
                    "handle_taken" => Describe("taken"),
                    "invalid_handle" => Describe(ex.Reason),
                    "handle_cooldown" => "You changed your name recently; try again later.",
                    "network" => fromSettings
                        ? "Couldn't reach ringpass.example. Try again."
                        : "Couldn't reach ringpass.example. Try again, or play solo.",
                    _ => $"That didn't work ({ex.Code}).",
                };
                audio?.Error();
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// Turns a reason code into a player-facing text; unknown or null reasons fall through to
        /// the generic refusal.
        /// </summary>
        static string Describe(string reason) => reason switch
        {
            "taken" => "Someone already has that name.",
            "reserved" => "That name is reserved.",
            "blocked" => "Pick a different name.",
            "format" => "3–16 letters, numbers or _",
            _ => "That name can't be used.",
        };
    }
}
