using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using Eltedor.Player;
using Eltedor.Server;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UIElements;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Eltedor.Tests
{
    /// <summary>Starts the game as the Player does, in a fresh data folder (or the caller's
    /// <paramref name="dataPath"/>, which is left in place at the end): the engine reset, the Player's scene
    /// table registered, the game booted into <paramref name="scene"/>. <paramref name="beforeBoot"/> runs
    /// before the game starts, for what the player's machine provides (the servers' addresses).</summary>
    public sealed class TestGame : IDisposable
    {
        public readonly string DataPath;
        readonly bool ownsData;
        readonly string scene;
        readonly Action beforeBoot;

        public TestGame(string scene = Scenes.First, Action beforeBoot = null, string dataPath = null)
        {
            // Only a folder this game created is deleted at the end. A caller's folder is left for
            // a later session.
            ownsData = dataPath == null;
            DataPath = dataPath ?? Path.Combine(Path.GetTempPath(), "eltedor-tests", Guid.NewGuid().ToString("N"));
            this.scene = scene;
            this.beforeBoot = beforeBoot;
            Start();
        }

        void Start()
        {
            // Tests share the engine's static state, so it is reset before each boot and tests run
            // one at a time.
            Engine.Reset();
            Engine.Configure(persistentDataPath: DataPath);
            Scenes.Register();
            // Runs after the scene table is registered and before boot, so settings are in place
            // when the game starts. It runs again on every restart.
            beforeBoot?.Invoke();
            Engine.Boot(typeof(Training.TrainingStamina).Assembly, scene);
        }

        /// <summary>Quits and starts again on the same data folder, as a player relaunching the game.</summary>
        public void Restart()
        {
            // The data folder stays, so the relaunch sees what the first run saved.
            UnityEngine.Application.Quit();
            Start();
        }

        public void Frames(int count = 1)
        {
            for (int i = 0; i < count; i++) Engine.Step(1f / 60f);
        }

        /// <summary>
        /// Always at least one frame, e.g. 0.01 s gives 1 frame and 0.5 s gives 30.
        /// </summary>
        public void Seconds(float seconds) => Frames(Math.Max(1, (int)Math.Ceiling(seconds * 60f)));

        /// <summary>Runs frames until <paramref name="done"/>, failing after <paramref name="seconds"/> of game time.</summary>
        public void Until(Func<bool> done, float seconds = 10f, string what = "the condition")
            => Assert.True(Engine.RunUntil(done, (int)(seconds * 60)), "timed out waiting for " + what);

        /// <summary>Runs frames no faster than real time, waiting for the servers' answers as a player's frames
        /// would, until <paramref name="done"/>; fails after <paramref name="seconds"/>.</summary>
        public void Online(Func<bool> done, float seconds = 15f, string what = "the condition")
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out waiting for " + what);
                // Blocks up to 5 seconds while requests are out, else sleeps about one frame. The
                // time limit is checked only between waits.
                if (WebRequests.Pending > 0) WebRequests.WaitForResponses(TimeSpan.FromSeconds(5));
                else System.Threading.Thread.Sleep(16);
                Engine.Step(1f / 60f);
            }
        }

        /// <summary>Boot, then the main menu.</summary>
        public void ToMainMenu() => InScene("MainMenuScene");

        /// <summary>The main menu, then the way a new player goes in: ENTER GYM, CONFIRM, PLAY SOLO.</summary>
        public void ToLobby()
        {
            ToMainMenu();
            Click("btn-start");
            Click("btn-select-confirm");
            Click("PLAY SOLO");
            InScene("LobbyScene");
        }

        /// <summary>
        /// Also waits for the transition to end, so clicks do not land mid-change.
        /// </summary>
        public void InScene(string name) => Until(() => SceneManager.GetActiveScene().name == name && !Eltedor.UI.TransitionController.IsBusy, 10f, name);

        public void Click(string name)
        {
            Assert.True(Panels.Click(name), "no visible element " + name);
            // Two frames let the UI act on the click before the next check.
            Frames(2);
        }

        public void Type(string name, string text)
        {
            Assert.True(Panels.Type(name, text), "no visible field " + name);
            Frames(2);
        }

        public void Tap(Key key)
        {
            InputFeed.Tap(key);
            Frames(2);
        }

        /// <summary>Holds <paramref name="key"/> until <paramref name="there"/>, as a player walking somewhere.</summary>
        public void Walk(Key key, Func<bool> there)
        {
            InputFeed.Press(key);
            Until(there, 10f, "the walk");
            InputFeed.Release(key);
            Frames(2);
        }

        /// <summary>Holds <paramref name="keys"/> down together for <paramref name="seconds"/>, then lets the boxer stop.</summary>
        public void Hold(float seconds, params Key[] keys)
        {
            foreach (Key key in keys) InputFeed.Press(key);
            Seconds(seconds);
            foreach (Key key in keys) InputFeed.Release(key);
            Frames(10);
        }

        public static T Visible<T>(string name) where T : VisualElement => Panels.FindVisible<T>(name);

        /// <summary>
        /// Null when the element is not shown, which the tests use to check for absence.
        /// </summary>
        public static string Text(string name) => Visible<TextElement>(name)?.text;

        /// <summary>The person at the browser: opens the pairing page the game opened, finds
        /// <paramref name="code"/> on it and confirms it to <paramref name="pairUrl"/>.</summary>
        public static void ConfirmPairingInBrowser(StandInServer server, string pairUrl, string code)
        {
            using var browser = server.CreateBrowserClient();
            // The page the game opened must show the code before the code is confirmed.
            Assert.Contains(code, browser.GetStringAsync(Engine.LastOpenedUrl).GetAwaiter().GetResult());
            var confirm = new FormUrlEncodedContent(new Dictionary<string, string> { ["code"] = code });
            browser.PostAsync(pairUrl, confirm).GetAwaiter().GetResult().EnsureSuccessStatusCode();
        }

        public void Dispose()
        {
            Engine.Reset();
            // A folder that cannot be deleted is left, not failing the test.
            if (ownsData)
                try { Directory.Delete(DataPath, true); } catch (IOException) { }
        }
    }
}
