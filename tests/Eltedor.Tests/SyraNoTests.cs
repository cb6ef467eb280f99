using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Eltedor.Characters;
using Eltedor.Multiplayer;
using Eltedor.Multiplayer.Core;
using Eltedor.Server;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UIElements;
using Xunit;
using static Eltedor.Tests.TestGame;

namespace Eltedor.Tests
{
    /// <summary>The game on this machine, pointed at a stand-in server of its own.</summary>
    sealed class OnlineGame : IDisposable
    {
        public readonly StandInServer Server;
        public readonly TestGame Game;

        /// <summary><paramref name="dataPath"/>: the data folder of an earlier session, else a fresh one.</summary>
        public OnlineGame(string dataPath = null)
        {
            // The config's API address is set in the before-boot hook, so the game's requests go
            // to this server from startup.
            Server = StandInServer.Start(0, TextWriter.Null);
            Game = new TestGame(beforeBoot: () =>
                Resources.Load<MultiplayerConfig>(MultiplayerConfig.ResourcePath).apiBaseUrl = Server.BaseUrl, dataPath: dataPath);
        }

        public static SyraNoAccount Account => SyraNoAccount.Instance;

        /// <summary>Awaits a task of the game's as its frames go by.</summary>
        public T Wait<T>(Task<T> task)
        {
            // Frames keep running while the task is pending, for up to 15 s; GetResult then
            // returns the task's value or rethrows its failure.
            Game.Online(() => task.IsCompleted, 15f, "the server");
            return task.GetAwaiter().GetResult();
        }

        /// <summary>Signs in as the gate does, with the person at the browser confirming the code.</summary>
        public string SignIn(string handle = null)
        {
            // The server approves the pairing code directly, in place of a person at the browser,
            // and returns the device's token for tests that act on the account.
            var start = Wait(Account.BeginPairingAsync(CancellationToken.None));
            string token = Server.SyraNo.ApproveDevice(start.userCode);
            Assert.True(Wait(Account.WaitForApprovalAsync(start, CancellationToken.None)));
            if (handle != null) Wait(Account.SetHandleAsync(handle, CancellationToken.None));
            return token;
        }

        public void Dispose()
        {
            Game.Dispose();
            Server.Dispose();
        }
    }

    public class SyraNoSignInTests
    {
        /// <summary>
        /// Index 0 is the pairing code label and index 1 the handle check message, as the tests use
        /// them.
        /// </summary>
        static Label Gate(int index) => Visible<VisualElement>("online-gate-root").Query<Label>(null, "cb-code").ToList()[index];

        [Fact]
        public void SigningInByDeviceCodeThenPickingANameTravelsOnAndTheSessionIsKept()
        {
            using var online = new OnlineGame();
            var game = online.Game;
            game.ToMainMenu();
            game.Click("btn-start");
            game.Click("btn-select-confirm");
            game.Click("SIGN IN");
            // Start, confirm and SIGN IN reach the gate, which opens the pair page in the browser
            // with the code it shows.
            game.Online(() => Engine.LastOpenedUrl != null, 10f, "the browser");

            string code = Gate(0).text;
            Assert.Equal(online.Server.BaseUrl + "/pair?code=" + code, Engine.LastOpenedUrl);
            ConfirmPairingInBrowser(online.Server, online.Server.BaseUrl + "/pair", code);
            game.Online(() => Visible<TextField>("online-gate-handle") != null, 15f, "the approval");

            // "admin" passes the form check but the server reports it reserved; "x!" fails the
            // local form check at once, with no wait.
            game.Type("online-gate-handle", "admin");
            game.Online(() => Gate(1).text == "That name is reserved.", 5f, "the check");
            game.Type("online-gate-handle", "x!");
            Assert.Equal("3–16 letters, numbers or _", Gate(1).text);
            game.Type("online-gate-handle", "Kai_99");
            game.Online(() => Gate(1).text == "Available", 5f, "the check");
            game.Click("CONFIRM");
            // Confirming a free handle travels to the lobby, with the account ready for online and
            // the handle stored on the server.
            game.Online(() => SceneManager.GetActiveScene().name == "LobbyScene", 10f, "the lobby");
            Assert.True(OnlineGame.Account.IsReadyForOnline);
            Assert.Equal("Kai_99", online.Server.SyraNo.Players[0].Handle);

            // After a restart, the saved session brings the handle back.
            game.Restart();
            game.Online(() => OnlineGame.Account.Handle == "Kai_99", 10f, "the saved session");
        }

        [Fact]
        public void TheAccountPageSignsInChangesTheNameOnceAMonthAndSignsOut()
        {
            using var online = new OnlineGame();
            var game = online.Game;
            game.ToMainMenu();
            game.Click("btn-settings");
            game.Click("settings-tab-account");
            Assert.Equal("Not signed in.", Text("account-status"));

            game.Click("btn-account-sign-in");
            game.Click("SIGN IN");
            game.Online(() => Gate(0).text.Length > 0, 10f, "the code");
            // Here the server approves the code without going through the browser page.
            online.Server.SyraNo.ApproveDevice(Gate(0).text);
            game.Online(() => Visible<TextField>("online-gate-handle") != null, 15f, "the approval");
            game.Type("online-gate-handle", "Mara");
            game.Online(() => Gate(1).text == "Available", 5f, "the check");
            game.Click("CONFIRM");
            game.Online(() => Text("account-status") == "Signed in as Mara", 10f, "the account page");
            // Just after naming, the note gives the date of the next allowed change and the name
            // button is hidden.
            Assert.StartsWith("You can change your name again on ", Text("account-note"));
            Assert.Null(Visible<Button>("btn-account-handle"));

            // After 31 days on the server clock, reopening the tab shows the name button again.
            online.Server.AdvanceClock(TimeSpan.FromDays(31));
            game.Click("settings-tab-account");
            game.Online(() => Visible<Button>("btn-account-handle") != null, 10f, "the name change to open");
            Assert.Equal("Your name shows above your head to other boxers.", Text("account-note"));
            game.Click("btn-account-handle");
            game.Type("online-gate-handle", "Mara_2");
            game.Online(() => Gate(1).text == "Available", 5f, "the check");
            game.Click("CONFIRM");
            game.Online(() => Text("account-status") == "Signed in as Mara_2", 10f, "the new name");

            // Signing out blanks the saved token under its preference key.
            game.Click("btn-account-sign-out");
            game.Online(() => Text("account-status") == "Not signed in.", 10f, "the sign-out");
            Assert.False(OnlineGame.Account.IsSignedIn);
            Assert.Equal("", PlayerPrefs.GetString("syrano.v1.token.localhost", ""));
        }

        [Fact]
        public void ASavedSessionTheServerNoLongerKnowsIsForgottenAtTheNextStart()
        {
            using var first = new OnlineGame();
            first.Game.ToMainMenu();
            first.SignIn("Rin");
            Assert.NotEqual("", PlayerPrefs.GetString("syrano.v1.token.localhost", ""));
            // The second game starts from the first one's data folder but talks to a new server
            // that never issued the saved token.
            UnityEngine.Application.Quit();

            using var fresh = new OnlineGame(first.Game.DataPath);
            // The session counts as signed in straight from saved data until the server's 401
            // makes the game forget it and blank the stored token.
            Assert.True(OnlineGame.Account.IsSignedIn);
            fresh.Game.Online(() => !OnlineGame.Account.IsSignedIn, 10f, "the 401");
            Assert.Equal("", PlayerPrefs.GetString("syrano.v1.token.localhost", ""));
        }

        [Fact]
        public void PlayingSoloSkipsTheGateForTheSession()
        {
            using var online = new OnlineGame();
            var game = online.Game;
            // Going to the lobby solo leaves the account signed out, and later starts skip the
            // gate for the rest of the session.
            game.ToLobby();
            Assert.False(OnlineGame.Account.IsSignedIn);

            Eltedor.UI.TransitionController.TravelTo("MainMenuScene");
            game.ToMainMenu();
            game.Click("btn-start");
            game.Click("btn-select-confirm");
            game.InScene("LobbyScene");
        }
    }

    public class SyraNoRulesTests
    {
        /// <summary>
        /// Task.Exception wraps the failure, so its inner exception is the API error the test
        /// checks.
        /// </summary>
        static SyraNoApiException Failure<T>(OnlineGame online, Task<T> task)
        {
            online.Game.Online(() => task.IsCompleted, 15f, "the server");
            return Assert.IsType<SyraNoApiException>(task.Exception?.InnerException);
        }

        [Fact]
        public void HandlesAreCheckedForFormLocallyAndForUseOnTheServer()
        {
            // Handles take 3 to 16 plain letters, digits or underscores; a space, a letter with a
            // diacritic, 2 or 17 characters, and null all fail.
            Assert.True(HandleRules.IsWellFormed("Kai_99"));
            Assert.True(HandleRules.IsWellFormed("abc"));
            Assert.True(HandleRules.IsWellFormed("abcdefghijklmnop"));
            Assert.False(HandleRules.IsWellFormed("ab"));
            Assert.False(HandleRules.IsWellFormed("abcdefghijklmnopq"));
            Assert.False(HandleRules.IsWellFormed("kai 99"));
            Assert.False(HandleRules.IsWellFormed("kaï"));
            Assert.False(HandleRules.IsWellFormed(null));

            using var online = new OnlineGame();
            online.Game.ToMainMenu();
            online.Server.SyraNo.CreatePlayer("Taken");
            online.SignIn("Kai");
            var api = OnlineGame.Account.Api;
            // "taken" clashes with "Taken" regardless of case, while the player's own handle
            // counts as available.
            Assert.Equal("taken", online.Wait(api.CheckHandleAsync("taken", CancellationToken.None)).reason);
            Assert.True(online.Wait(api.CheckHandleAsync("Kai", CancellationToken.None)).available);

            // Right after naming, a rename is refused for cooldown (429) before the handle's use
            // is checked. After 31 days the same name fails as taken, and a free one is set.
            var taken = Failure(online, OnlineGame.Account.SetHandleAsync("TAKEN", CancellationToken.None));
            Assert.Equal(429, taken.Status);
            Assert.Equal("handle_cooldown", taken.Code);
            online.Server.AdvanceClock(TimeSpan.FromDays(31));
            Assert.Equal("handle_taken", Failure(online, OnlineGame.Account.SetHandleAsync("TAKEN", CancellationToken.None)).Code);
            Assert.Equal("Kai2", online.Wait(OnlineGame.Account.SetHandleAsync("Kai2", CancellationToken.None)).handle);
        }

        [Fact]
        public void TheClientMapsRefusalsAndOutagesToErrorCodes()
        {
            // An http address is refused when the client is built.
            Assert.Throws<InvalidOperationException>(() => new SyraNoApiClient("http://localhost:5443"));

            using var online = new OnlineGame();
            online.Game.ToMainMenu();
            // An unknown token comes back as 401 unauthorized and isn't transient. Once the server
            // is disposed, a call fails with status 0 and code network, and is transient.
            var api = new SyraNoApiClient(online.Server.BaseUrl, "not-a-token");
            var unauthorized = Failure(online, api.GetMeAsync(CancellationToken.None));
            Assert.Equal((401L, "unauthorized"), (unauthorized.Status, unauthorized.Code));
            Assert.False(unauthorized.IsTransient);

            int port = online.Server.Port;
            online.Server.Dispose();
            var down = Failure(online, new SyraNoApiClient("https://localhost:" + port).StartPairingAsync(CancellationToken.None));
            Assert.Equal((0L, "network"), (down.Status, down.Code));
            Assert.True(down.IsTransient);
        }

        [Fact]
        public void APaidBoxerUnlocksOnlyWhileTheServerSaysItIsOwned()
        {
            using var online = new OnlineGame();
            online.Game.ToMainMenu();
            var characters = PlayerCharacterService.Instance;
            var syra = characters.Roster.Find("Syra");
            string token = online.SignIn("Ada");
            // Signed in with the owned set loaded, Syra stays locked until the server grants it
            // and a forced refresh runs; signing out locks it again.
            online.Game.Online(() => BoxerOwnership.Instance.Status == BoxerOwnership.State.Ready, 10f, "the owned set");
            Assert.False(characters.IsUnlocked(syra));

            online.Server.SyraNo.GrantBoxer(token, "Syra");
            var refresh = BoxerOwnership.Instance.RefreshAsync(true);
            online.Game.Online(() => refresh.IsCompleted, 10f, "the refresh");
            Assert.True(characters.IsUnlocked(syra));

            online.Wait(SignOut());
            Assert.False(characters.IsUnlocked(syra));
        }

        /// <summary>
        /// Wraps SignOutAsync in a Task&lt;bool&gt; so that Wait&lt;T&gt; can await it.
        /// </summary>
        static async Task<bool> SignOut()
        {
            await OnlineGame.Account.SignOutAsync();
            return true;
        }
    }
}
