/*
 * Exercises the game's shell through the running game: boot, main menu, travel between scenes,
 * pause, toasts, the cancel claim stack, settings with key rebinding, and boxer selection. Most
 * tests reach the main menu first, then tap keys, click UI elements by name and read label texts
 * back. game.Restart checks what survives through PlayerPrefs or files on disk. The claim-stack
 * test pushes its own claimants into UIStateService to see which one Escape reaches and when
 * gameplay counts as locked.
 */
using System.Collections.Generic;
using System.IO;
using Eltedor.Characters;
using Eltedor.Multiplayer;
using Eltedor.UI;
using Eltedor.UI.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UIElements;
using Xunit;
using static Eltedor.Tests.TestGame;

namespace Eltedor.Tests
{
    public class BootAndMenuTests
    {
        [Fact]
        public void TheServicesComeUpOnceAndOutliveTravelThenTheMenuShows()
        {
            using var game = new TestGame();
            game.ToMainMenu();

            // The shared UI root exists once the menu is up, and no transition overlay is showing.
            Assert.NotNull(GameObject.Find("__EltedorUI"));
            Assert.NotNull(Visible<Button>("btn-start"));
            Assert.Equal("REV 1.0.0", Text("footer-build"));
            Assert.Null(Visible<VisualElement>("transition-root"));

            var travelled = new List<string>();
            TransitionController.TravelStarting += travelled.Add;
            // Clicking the storefront button starts a travel at once: the controller is busy, the
            // overlay shows and TravelStarting names the target scene.
            Assert.True(Panels.Click("btn-storefront"));
            Assert.True(TransitionController.IsBusy);
            Assert.NotNull(Visible<VisualElement>("transition-root"));
            game.InScene("StorefrontScene");

            Assert.Equal(new[] { "StorefrontScene" }, travelled);
            Assert.Null(Visible<VisualElement>("transition-root"));
            // On arrival exactly one UI state service and one account object exist, counting
            // inactive ones, so travel did not bring up second copies.
            Assert.Single(Object.FindObjectsByType<UIStateService>(FindObjectsInactive.Include));
            Assert.Single(Object.FindObjectsByType<SyraNoAccount>(FindObjectsInactive.Include));
            Assert.NotNull(PlayerCharacterService.Instance);
        }

        [Fact]
        public void ThePromoCarouselTurnsItsSlidesOnRealTime()
        {
            using var game = new TestGame();
            game.ToMainMenu();
            Assert.Equal("SEASON ONE", Text("promo-headline"));
            Assert.False(Visible<Button>("promo-cta") != null);

            game.Seconds(6.2f);
            Assert.Equal("BEAT THE MACHINE", Text("promo-headline"));
            game.Seconds(6.1f);
            Assert.Equal("TRAIN TOGETHER", Text("promo-headline"));
            Assert.NotNull(Visible<Button>("promo-cta"));

            game.Click("promo-cta");
            game.InScene("LobbyScene");
        }

        [Fact]
        public void ExitAsksFirstEscapeStaysAndConfirmingQuits()
        {
            using var game = new TestGame();
            game.ToMainMenu();

            // Exit opens a confirm modal that blocks gameplay. Escape dismisses it without
            // quitting, and only the confirm button requests a quit, with exit code 0.
            game.Click("btn-exit");
            Assert.Equal("EXIT GAME?", Text("modal-title"));
            Assert.True(UIStateService.Instance.Claims.BlocksGameplay);
            game.Tap(Key.Escape);
            Assert.Null(Visible<VisualElement>("modal-root"));
            Assert.False(Engine.QuitRequested);

            game.Click("btn-exit");
            game.Click("modal-confirm");
            Assert.True(Engine.QuitRequested);
            Assert.Equal(0, Engine.ExitCode);
        }

        [Fact]
        public void AToastShowsItsTextAndHidesAfterItsTime()
        {
            using var game = new TestGame();
            game.ToMainMenu();
            // A toast lasting one second and carrying a style class must be gone 1.4 s later.
            ToastController.Post("Binding saved.", 1f, "cb-toast--ok");
            game.Frames(1);
            Assert.Equal("Binding saved.", Text("toast-message"));
            Assert.True(Visible<VisualElement>("toast").ClassListContains("cb-toast--ok"));
            game.Seconds(1.4f);
            Assert.Null(Visible<VisualElement>("toast"));
        }
    }

    public class PauseMenuTests
    {
        [Fact]
        public void EscapeInALevelPausesResumesAndTheMenuReturnsToTheLobbyThenTheMainMenu()
        {
            using var game = new TestGame();
            game.ToMainMenu();
            // In the main menu Escape opens no pause menu; in a level it pauses by setting the
            // time scale to 0 and locking gameplay, and resume undoes both.
            game.Tap(Key.Escape);
            Assert.Null(Visible<VisualElement>("pause-root"));

            game.Click("btn-storefront");
            game.InScene("StorefrontScene");
            game.Tap(Key.Escape);
            Assert.Equal("STOREFRONT", Text("pause-scene-name"));
            Assert.Equal(0f, Time.timeScale);
            Assert.True(UIStateService.Instance.GameplayLocked);
            game.Click("pause-resume");
            Assert.Null(Visible<VisualElement>("pause-root"));
            Assert.Equal(1f, Time.timeScale);
            Assert.False(UIStateService.Instance.GameplayLocked);

            game.Tap(Key.Escape);
            // On the pause menu's controls page, Escape closes settings back to the pause menu,
            // which stays paused, rather than resuming.
            game.Click("pause-controls");
            game.Tap(Key.Escape);
            Assert.Null(Visible<VisualElement>("settings-root"));
            Assert.NotNull(Visible<VisualElement>("pause-root"));
            Assert.Equal(0f, Time.timeScale);
            // The pause menu's context button depends on the scene: from the storefront it leads
            // to the lobby, from the lobby to the main menu, and leaving restores the time scale.
            Assert.Equal("RETURN TO LOBBY", Text("pause-context-label"));
            game.Click("pause-context");
            game.InScene("LobbyScene");
            game.Tap(Key.Escape);
            Assert.Equal("RETURN TO MAIN MENU", Text("pause-context-label"));
            game.Click("pause-context");
            game.InScene("MainMenuScene");
            Assert.Equal(1f, Time.timeScale);
        }
    }

    public class ClaimStackTests
    {
        /// <summary>
        /// A claimant that logs every cancel it is offered and accepts the cancel while Taking is
        /// set; the constructor's open flag becomes BlocksGameplay.
        /// </summary>
        sealed class Claim : IUiClaimant
        {
            readonly List<string> log;
            readonly string name;
            public Claim(string name, UiClaimPriority priority, bool open, List<string> log) { this.name = name; Priority = priority; BlocksGameplay = open; this.log = log; }
            public UiClaimPriority Priority { get; }
            public bool BlocksGameplay { get; set; }
            public bool Taking = true;
            public bool HandleCancel() { log.Add(name); return Taking; }
        }

        [Fact]
        public void CancelGoesToTheTopOpenClaimBeforeAnyWaitingOne()
        {
            using var game = new TestGame();
            game.ToMainMenu();
            var ui = UIStateService.Instance;
            var log = new List<string>();
            var idlePause = new Claim("pause", UiClaimPriority.Modal, false, log);
            var station = new Claim("station", UiClaimPriority.TrainingMode, false, log);
            var results = new Claim("results", UiClaimPriority.RoundModal, true, log);
            var menu = new Claim("menu", UiClaimPriority.Menu, true, log);
            ui.PushClaim(idlePause);
            ui.PushClaim(station);
            ui.PushClaim(results);
            ui.PushClaim(menu);

            // Among the open claims, results at RoundModal sits above menu, and the pause claim is
            // not on top even with its Modal priority.
            Assert.Same(results, ui.Claims.Top);
            game.Tap(Key.Escape);
            Assert.Equal(new[] { "results" }, log);

            results.Taking = false;
            menu.Taking = false;
            // With both open claims refusing, Escape falls through results and menu to the waiting
            // claims, and station takes it, so pause is never asked.
            game.Tap(Key.Escape);
            Assert.Equal(new[] { "results", "results", "menu", "station" }, log);

            // With no open claim left, Top is null and nothing blocks gameplay; a claimant can
            // still lock gameplay by suppressing movement until it lifts that.
            ui.RemoveClaim(results);
            ui.RemoveClaim(menu);
            Assert.Null(ui.Claims.Top);
            Assert.False(ui.Claims.BlocksGameplay);
            ui.SetMovementSuppressed(station, true);
            Assert.True(ui.GameplayLocked);
            ui.SetMovementSuppressed(station, false);
            Assert.False(ui.GameplayLocked);
        }
    }

    public class SettingsTests
    {
        /// <summary>
        /// Settings open on the video page, so the controls tab has to be selected.
        /// </summary>
        static void OpenControls(TestGame game)
        {
            game.ToMainMenu();
            game.Click("btn-settings");
            Assert.NotNull(Visible<VisualElement>("settings-page-video"));
            game.Click("settings-tab-controls");
        }

        [Fact]
        public void ARebindIsSavedAndTheNewKeyWorksAfterARestart()
        {
            using var game = new TestGame();
            OpenControls(game);
            Assert.Equal("E", Text("rebind-Interact-kb"));

            // Escape while waiting for a key cancels the rebind, keeps E and leaves settings open.
            game.Click("rebind-Interact-kb");
            game.Tap(Key.Escape);
            Assert.Equal("E", Text("rebind-Interact-kb"));
            Assert.NotNull(Visible<VisualElement>("settings-root"));

            game.Click("rebind-Interact-kb");
            Assert.Equal("PRESS ANY KEY", Text("rebind-Interact-kb"));
            game.Tap(Key.F);
            Assert.Equal("F", Text("rebind-Interact-kb"));
            Assert.Equal("Binding saved.", Text("toast-message"));
            // The override is written to a file as an input path and loaded again after a restart,
            // so the label reads F and pressing F counts as interact.
            Assert.Contains("<Keyboard>/f", File.ReadAllText(RebindingController.OverridesPath));

            game.Restart();
            game.ToMainMenu();
            Assert.Equal("F", TrainingInput.KeyLabel("Interact", "?"));
            InputFeed.Tap(Key.F);
            game.Frames(1);
            Assert.True(TrainingInput.InteractPressed());
        }

        [Fact]
        public void AReservedKeyIsRefusedAConflictOffersASwapAndResetRestoresTheDefaults()
        {
            using var game = new TestGame();
            OpenControls(game);

            // The digit 1 is reserved: the rebind is refused and the old binding stays.
            game.Click("rebind-PunchLead-kb");
            game.Tap(Key.Digit1);
            Assert.Equal("LEFT BUTTON", Text("rebind-PunchLead-kb"));
            Assert.Equal("1 is reserved and can't be rebound.", Text("toast-message"));

            // R already belongs to StartRound, so a modal asks first; confirming swaps the two
            // keys.
            game.Click("rebind-Interact-kb");
            game.Tap(Key.R);
            Assert.Equal("BINDING ALREADY IN USE", Text("modal-title"));
            Assert.Equal("E", Text("rebind-Interact-kb"));
            game.Click("modal-confirm");
            Assert.Equal("R", Text("rebind-Interact-kb"));
            Assert.Equal("E", Text("rebind-StartRound-kb"));

            // A key that raises no conflict applies without a modal.
            game.Click("rebind-Sprint-kb");
            game.Tap(Key.LeftShift);
            Assert.Equal("LEFT SHIFT", Text("rebind-Sprint-kb"));
            Assert.Null(Visible<VisualElement>("modal-root"));

            // Reset restores the defaults, E for Interact and R for StartRound, and posts a toast.
            game.Click("btn-reset-bindings");
            Assert.Equal("E", Text("rebind-Interact-kb"));
            Assert.Equal("R", Text("rebind-StartRound-kb"));
            Assert.Equal("All bindings reset.", Text("toast-message"));
        }

        [Fact]
        public void ASettingIsSavedAndKeptAcrossARestart()
        {
            using var game = new TestGame();
            game.ToMainMenu();
            game.Click("btn-settings");
            // One music-down step shows 70%; after a restart the saved values read back as reduce
            // motion on and 0.7.
            Assert.Equal("REDUCE MOTION · OFF", Text("btn-setting-reduce-motion"));
            game.Click("btn-setting-reduce-motion");
            Assert.Equal("REDUCE MOTION · ON", Text("btn-setting-reduce-motion"));
            game.Click("settings-tab-audio");
            game.Click("btn-music-down");
            Assert.Equal("70%", Text("music-volume"));
            game.Tap(Key.Escape);
            Assert.Null(Visible<VisualElement>("settings-root"));

            game.Restart();
            game.ToMainMenu();
            Assert.True(UIStateService.Instance.Settings.reduceMotion);
            Assert.Equal(0.7f, UIStateService.Instance.Settings.musicVolume, 3);
        }
    }

    public class BoxerSelectTests
    {
        [Fact]
        public void AFreeBoxerIsChosenAndRememberedAndConfirmingTravelsThroughTheOnlineGate()
        {
            using var game = new TestGame();
            game.ToMainMenu();
            game.Click("btn-start");
            // Adam is preselected, and Syra's row shows its $1 price.
            Assert.Equal("ADAM", Text("select-name"));
            Assert.Equal("$1", Visible<Button>("select-row-Syra").Q<Label>(null, "cb-row__end").text);

            game.Click("select-row-Rosa");
            Assert.Equal("SOUTHPAW / LIGHTWEIGHT", Text("select-subtitle"));
            // Confirming a free boxer selects it and opens the online gate. Choosing solo travels
            // to the lobby, and the choice is still there after a restart.
            game.Click("btn-select-confirm");
            Assert.Equal("Rosa", PlayerCharacterService.Instance.SelectedId);
            Assert.Equal("PLAY ONLINE", Visible<VisualElement>("online-gate-root").Q<Label>(null, "cb-modal__title").text);

            game.Click("PLAY SOLO");
            game.InScene("LobbyScene");
            Assert.True(SyraNoAccount.Instance.PlaySolo);

            game.Restart();
            game.ToMainMenu();
            Assert.Equal("Rosa", PlayerCharacterService.Instance.SelectedId);
        }

        [Fact]
        public void APaidBoxerStaysLockedUntilOwnedAndConfirmingItOpensItsStorePage()
        {
            using var game = new TestGame();
            game.ToMainMenu();
            game.Click("btn-start");
            game.Click("select-row-Syra");
            Assert.Equal("BUY · $1", Text("btn-select-confirm"));

            // Confirming a locked paid boxer opens its store page and changes the button text, but
            // leaves the selection on Adam.
            game.Click("btn-select-confirm");
            Assert.Equal("https://localhost:5443/belvozo/assets/syrano-boxer-sample", Engine.LastOpenedUrl);
            Assert.Equal("CHECK YOUR BROWSER", Text("btn-select-confirm"));
            Assert.Equal("Adam", PlayerCharacterService.Instance.SelectedId);

            var characters = PlayerCharacterService.Instance;
            // Roster lookups and owned ids ignore case, so syra and SYRA both match Syra. Owning
            // it unlocks it and allows selecting it, and clearing ownership sends the selection
            // back to Adam.
            var syra = characters.Roster.Find("syra");
            Assert.False(characters.IsUnlocked(syra));
            Assert.True(characters.IsUnlocked(characters.Roster.Find("Adam")));
            characters.SetOwnedBoxers(new[] { "SYRA" });
            Assert.True(characters.IsUnlocked(syra));
            characters.Select("Syra");
            Assert.Equal("Syra", characters.SelectedId);
            characters.SetOwnedBoxers(new string[0]);
            Assert.Equal("Adam", characters.SelectedId);
        }
    }
}
