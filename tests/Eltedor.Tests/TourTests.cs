/*
 * Exercises four areas with xUnit tests: the public-address feed against a local online server,
 * the guided tour, scene routing with the map projection, and first-launch data migration. The
 * tour tests come in two kinds. Some drive a full TestGame with simulated keys, and the shared
 * helpers steer the boxer along the wayfinding route and through doorways. Others call
 * TourProgress directly on a bare TutorialState. Tests that change process-wide state, such as
 * TourTargets.ForceAllBusy or the XDG_CONFIG_HOME variable, restore it in a finally block so later
 * tests start clean.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Eltedor.Characters;
using Eltedor.Multiplayer;
using Eltedor.Multiplayer.Core;
using Eltedor.Tour;
using Eltedor.UI.Core;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using static Eltedor.Tests.TestGame;

namespace Eltedor.Tests
{
    public class PaFeedTests
    {
        [Fact]
        public void TheFeedHandsOutEachAnnouncementOnceForItsSceneAndEachWithdrawalOnce()
        {
            using var online = new OnlineGame();
            var server = online.Server.SyraNo.Pa;
            // One announcement is posted with no scene and two are tied to scenes. The lobby poll
            // should therefore return the unscoped one and the lobby one, but not the gym one.
            int all = server.Post("The gym closes in ten minutes.");
            int gym = server.Post("Sparring starts in the ring.", "gym");
            int lobby = server.Post("Welcome to the lobby.", "lobby");
            var api = new SyraNoApiClient(online.Server.BaseUrl);
            var feed = new PaFeed();
            (PaFeedResponse reply, string tag) Poll(string scene) =>
                online.Wait(api.GetPaAsync(feed.Query(scene), feed.ETag, CancellationToken.None));

            var (reply, tag) = Poll("lobby");
            feed.ETag = tag;
            Assert.Equal(new[] { all, lobby }, feed.Accept(reply, "lobby").Select(i => i.id));
            Assert.Null(Poll("lobby").reply);   // 304 for the same tag
            // Accepting the same reply again yields nothing, because the feed remembers which ids
            // it has already handed out.
            Assert.Empty(feed.Accept(reply, "lobby"));

            // Cancelling changes the server's data, so the next poll with the stored tag gets a
            // full reply instead of not-modified.
            server.Cancel(all);
            (reply, tag) = Poll("gym");
            Assert.NotNull(reply);
            // The unscoped announcement is also in this reply but was already handed out in the
            // lobby, so only the gym one is new.
            Assert.Equal(new[] { gym }, feed.Accept(reply, "gym").Select(i => i.id));
            Assert.Equal(new[] { all }, feed.NewCancellations(reply));
            // A withdrawal is reported once; the second call on the same reply finds nothing new.
            Assert.Empty(feed.NewCancellations(reply));

            Assert.True(online.Wait(api.GetPaAudioAsync(gym, CancellationToken.None)).length > 0f);
            // Audio stays fetchable for live announcements only; a cancelled id answers 404.
            var withdrawn = Assert.Throws<SyraNoApiException>(() => online.Wait(api.GetPaAudioAsync(all, CancellationToken.None)));
            Assert.Equal(404, withdrawn.Status);
        }

        [Fact]
        public void PollingKeepsTheServersPaceAndBacksOffAfterFailuresUpToAMinute()
        {
            var feed = new PaFeed();
            // The server's pollSeconds sets the base delay. Each failure doubles it: 5, 10, 20,
            // then 40, and would reach 80 but is held at 60. Any not-modified answer restores the
            // base.
            feed.Accept(new PaFeedResponse { pollSeconds = 5 }, "lobby");
            Assert.Equal(5f, feed.NextDelay);
            feed.Failed();
            Assert.Equal(10f, feed.NextDelay);
            feed.Failed();
            Assert.Equal(20f, feed.NextDelay);
            for (int i = 0; i < 5; i++) feed.Failed();
            Assert.Equal(60f, feed.NextDelay);
            feed.NotModified();
            Assert.Equal(5f, feed.NextDelay);
        }
    }

    public class TourTests
    {
        /// <summary>Walks the boxer with w, a, s and d towards the next corner of the route the marker shows, as a
        /// player follows it, until <paramref name="there"/>.</summary>
        static void FollowTheMarker(TestGame game, Func<bool> there)
        {
            // Order matters: indices 0 and 1 are forward and back (W, S), and 2 and 3 are left and
            // right (A, D).
            var keys = new[] { UnityEngine.InputSystem.Key.W, UnityEngine.InputSystem.Key.S, UnityEngine.InputSystem.Key.A, UnityEngine.InputSystem.Key.D };
            game.Until(() =>
            {
                // Keys are released every frame and pressed again only as needed, so the steering
                // always reflects the current position and camera.
                foreach (var key in keys) InputFeed.Release(key);
                var way = Navigation.WayfindingService.Instance;
                // With no player or fewer than two corners there is nothing to steer towards, so
                // the frame passes until the route is ready or the goal is met.
                if (there() || way.Player == null || way.Corners.Count < 2) return there();
                // Corner 1 is the next point after the player's own position. Flattening it onto
                // the ground ignores height differences on stairs and ramps.
                Vector3 to = Vector3.ProjectOnPlane(way.Corners[1] - way.Player.position, Vector3.up);
                Vector3 forward = Vector3.ProjectOnPlane(Camera.main.transform.forward, Vector3.up).normalized;
                // Splits the offset into camera-relative forward and right parts; Cross(up,
                // forward) points to the camera's right. For example, an offset of (2, 0, 0.1)
                // with the camera facing +z gives ahead 0.1 and right 2, so only D is pressed.
                float ahead = Vector3.Dot(to, forward), right = Vector3.Dot(to, Vector3.Cross(Vector3.up, forward));
                // The 0.15 dead zone stops the boxer from jittering back and forth once it is
                // nearly lined up on an axis.
                if (Mathf.Abs(ahead) > 0.15f) InputFeed.Press(ahead > 0f ? keys[0] : keys[1]);
                if (Mathf.Abs(right) > 0.15f) InputFeed.Press(right > 0f ? keys[3] : keys[2]);
                return false;
            }, 30f, "the marker's goal");
            foreach (var key in keys) InputFeed.Release(key);
            // A few frames after letting go allow the boxer to come to rest before the caller
            // checks its position.
            game.Frames(10);
        }

        /// <summary>Follows the marker through each doorway on the way, then to the step's target in its scene.</summary>
        static void GoToTheTarget(TestGame game)
        {
            var way = Navigation.WayfindingService.Instance;
            while (true)
            {
                game.Seconds(0.3f);   // the route is refreshed four times a second
                // Both the goal and the on-screen distance label must exist, so steering starts
                // only once the marker is really shown.
                game.Until(() => way.HasGoal && Visible<UnityEngine.UIElements.Label>("nav-marker-distance") != null, 3f, "the marker");
                FollowTheMarker(game, () => way.Arrived);
                // A doorway goal means the target lies in another scene. Pressing E goes through,
                // and the loop repeats in the new scene until a goal that is not a doorway is
                // reached.
                if (!way.Goal.IsDoorway) return;
                string from = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;

                game.Tap(UnityEngine.InputSystem.Key.E);
                // Waiting for the transition to finish, not just the scene name to change, keeps
                // the next loop from reading the wayfinding state mid-load.
                game.Until(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != from && !UI.TransitionController.IsBusy, 10f, "the next scene");
                game.Seconds(0.5f);
            }
        }

        static string Step => PlayerCharacterService.Instance.Tutorial.step;

        /// <summary>Into the lobby, where the tour starts, and through its controls step.</summary>
        static TestGame ToThePunchStep()
        {
            var game = new TestGame();
            game.ToLobby();
            game.Seconds(1.5f);
            // These inputs are meant to tick off every control the first step asks for; the wait
            // for the punch step fails the test if any is missed.
            game.Hold(0.5f, UnityEngine.InputSystem.Key.W, UnityEngine.InputSystem.Key.LeftShift);
            InputFeed.MoveMouse(300f, 0f);
            game.Tap(UnityEngine.InputSystem.Key.E);
            game.Tap(UnityEngine.InputSystem.Key.Escape);
            game.Tap(UnityEngine.InputSystem.Key.Escape);
            game.Until(() => Step == "punch", 3f, "the punch step");
            return game;
        }

        [Fact]
        public void WhenEveryStationOfTheStepIsTakenThePauseMenuSkipsThatStepAlone()
        {
            using var game = ToThePunchStep();
            // This static flag makes every station report busy, so it is cleared in finally;
            // otherwise it would leak into later tests.
            TourTargets.ForceAllBusy = true;
            try
            {
                GoToTheTarget(game);
                // The hint only offers the skip once the boxer has arrived at a station and every
                // station is taken.
                Assert.Equal("ALL IN USE · WAIT OR ESC > SKIP STEP", Text("tour-hint"));
                game.Tap(UnityEngine.InputSystem.Key.Escape);
                game.Click("pause-tour-step");
                // Skipping moves to the next step rather than ending the tour, unlike
                // TourProgress.Skip.
                game.Until(() => Step == "store", 3f, "the store step");
            }
            finally { TourTargets.ForceAllBusy = false; }
        }

        [Fact]
        public void TheTourLeadsFromTheLobbyThroughEveryStepInTheirScenesToItsEnd()
        {
            using var game = ToThePunchStep();
            GoToTheTarget(game);
            Assert.Equal("SampleScene", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            // Each stop follows the same pattern: reach the target, interact with E, do the step's
            // action, wait for the step to advance, then press Escape to close what opened.
            game.Tap(UnityEngine.InputSystem.Key.E);
            var machine = UnityEngine.Object.FindAnyObjectByType<Training.PunchMachine.PunchMachineStation>();
            game.Until(() => machine.Sweeping, 5f, "the machine's bar");
            game.Tap(UnityEngine.InputSystem.Key.Digit2);
            game.Until(() => Step == "store", 5f, "the store step");
            game.Tap(UnityEngine.InputSystem.Key.Escape);

            GoToTheTarget(game);
            Assert.Equal("StorefrontScene", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            game.Tap(UnityEngine.InputSystem.Key.E);
            game.Until(() => Step == "vote", 5f, "the vote step");
            game.Tap(UnityEngine.InputSystem.Key.Escape);

            GoToTheTarget(game);
            Assert.Equal("PollingScene", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            game.Tap(UnityEngine.InputSystem.Key.E);
            game.Click("option-1");
            game.Until(() => Step == "seat", 5f, "the seat step");
            game.Tap(UnityEngine.InputSystem.Key.Escape);

            GoToTheTarget(game);
            Assert.Equal("TheaterScene", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            game.Tap(UnityEngine.InputSystem.Key.E);
            game.Until(() => Step == "done", 5f, "the tour's end");
            game.Until(() => Visible<UnityEngine.UIElements.VisualElement>("tour-complete") != null, 3f, "the complete card");
            // Once the tour is done, no wayfinding goal is left behind.
            Assert.False(Navigation.WayfindingService.Instance.HasGoal);
        }

        [Fact]
        public void TheTourRunsItsScriptedStepsInOrderEachCompletingOnlyWhileCurrent()
        {
            var script = Resources.Load<TourScript>(TourScript.ResourcePath);
            var state = new TutorialState();
            // A fresh state auto-starts; once started it no longer does.
            Assert.True(TourProgress.ShouldAutoStart(state));
            TourProgress.Start(state);
            Assert.False(TourProgress.ShouldAutoStart(state));
            // Completion only counts for the current step, and right after starting that is
            // "controls", not "punch".
            Assert.False(TourProgress.Complete(state, "punch"));

            foreach (string control in TourProgress.Controls)
            {
                Assert.False(TourProgress.AllControlsTicked(state));
                Assert.True(TourProgress.TickControl(state, control));
            }
            // Ticking a control that is already ticked returns false.
            Assert.False(TourProgress.TickControl(state, "move"));
            Assert.True(TourProgress.AllControlsTicked(state));

            var steps = new List<string>();
            while (TourProgress.IsActive(state))
            {
                string step = TourProgress.CurrentStepId(state);
                steps.Add(step);
                // TaskNumber is 1-based and follows the step's position, so the first step reports
                // 1.
                Assert.Equal(steps.Count, TourProgress.TaskNumber(state));
                // Every step's scene must be reachable from the lobby, because the tour begins
                // there.
                Assert.NotNull(SceneRouteGraph.NextScene("LobbyScene", script.Find(step).sceneName));
                Assert.True(TourProgress.Complete(state, step));
            }
            Assert.Equal(new[] { "controls", "punch", "store", "vote", "seat" }, steps);
            Assert.Equal("done", TourProgress.CurrentStepId(state));
            Assert.NotNull(script.Find("done"));
            Assert.True(script.chime.length > 0f);
            // After the tour ends, controls can no longer be ticked.
            Assert.False(TourProgress.TickControl(state, "look"));
        }

        [Fact]
        public void SkippingEndsTheTourForGoodUntilItIsStartedAgainFromTheTop()
        {
            var state = new TutorialState();
            TourProgress.Start(state);
            TourProgress.TickControl(state, "move");
            TourProgress.Skip(state);
            Assert.False(TourProgress.IsActive(state));
            Assert.False(TourProgress.ShouldAutoStart(state));
            // A skipped tour accepts no completion and does not auto-start again.
            Assert.False(TourProgress.Complete(state, "controls"));

            TourProgress.Start(state);
            Assert.True(TourProgress.IsActive(state));
            Assert.Equal("controls", TourProgress.CurrentStepId(state));
            // Starting again goes back to the first step and clears the ticks made before the
            // skip.
            Assert.False(TourProgress.IsTicked(state, "move"));
        }

        [Fact]
        public void RoutesBetweenLocationsGoThroughTheLobby()
        {
            // Two locations other than the lobby connect only through it, so the next hop is the
            // lobby. A route from the lobby goes straight to the target, and a route within the
            // same scene returns that scene.
            Assert.Equal("LobbyScene", SceneRouteGraph.NextScene("SampleScene", "TheaterScene"));
            Assert.Equal("TheaterScene", SceneRouteGraph.NextScene("LobbyScene", "TheaterScene"));
            Assert.Equal("LobbyScene", SceneRouteGraph.NextScene("PollingScene", "LobbyScene"));
            Assert.Equal("StorefrontScene", SceneRouteGraph.NextScene("StorefrontScene", "StorefrontScene"));
            // The main menu has no route, and an empty target gives null.
            Assert.Null(SceneRouteGraph.NextScene("MainMenuScene", "PollingScene"));
            Assert.Null(SceneRouteGraph.NextScene("LobbyScene", ""));
        }

        [Fact]
        public void TheMapPutsThePlansCornersOnTheImagesCornersNorthUp()
        {
            // The plan's bounds run from (-20, -10) to (20, 30), a 40 by 40 area. The point (10,
            // 0) maps to u = (10 + 20) / 40 = 0.75 and v = (0 + 10) / 40 = 0.25.
            var map = new MapProjection(new Vector2(-20f, -10f), new Vector2(20f, 30f));
            Assert.Equal(new Vector2(0f, 0f), map.ToUv(new Vector2(-20f, -10f)));
            Assert.Equal(new Vector2(1f, 1f), map.ToUv(new Vector2(20f, 30f)));
            Assert.Equal(new Vector2(0.75f, 0.25f), map.ToUv(new Vector2(10f, 0f)));
        }
    }

    public class LegacyDataMigrationTests
    {
        /// <summary>
        /// This handle is the root under which the registry calls below create and open the test's
        /// keys.
        /// </summary>
        static readonly IntPtr CurrentUser = new IntPtr(unchecked((int)0x80000001));

        [DllImport("libc")] static extern int setenv(string name, string value, int overwrite);
        [DllImport("libc")] static extern int unsetenv(string name);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        static extern int RegCreateKeyEx(IntPtr key, string subKey, int reserved, string cls, int options, int access,
            IntPtr security, out IntPtr result, out int disposition);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        static extern int RegOpenKeyEx(IntPtr key, string subKey, int options, int access, out IntPtr result);
        [DllImport("advapi32.dll")] static extern int RegCloseKey(IntPtr key);

        [Fact]
        public void TheFirstLaunchCarriesTheOldFolderAndPrefsKeyOverOnceNeverOverwriting()
        {
            // A unique folder per run keeps runs from seeing each other's files and lets the test
            // delete everything at the end.
            string root = Path.Combine(Path.GetTempPath(), "eltedor-tests", Guid.NewGuid().ToString("N"));
            string oldDir = Path.Combine(root, "ElteDor", "Eltedor");
            string newDir = Path.Combine(root, Application.companyName, Application.productName);
            string oldKey = Path.Combine(root, "registry-standin", "HKEY_CURRENT_USER", "Software", "ElteDor", "Eltedor");
            // The previous value is kept so finally can restore it, or remove it if it was unset.
            string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            setenv("XDG_CONFIG_HOME", root, 1);   // the per-user registry stand-in keeps its keys under here
            try
            {
                Directory.CreateDirectory(Path.Combine(oldDir, "replays"));
                Directory.CreateDirectory(newDir);
                File.WriteAllText(Path.Combine(oldDir, "records.json"), "old records");
                File.WriteAllText(Path.Combine(oldDir, "replays", "r1.bin"), "replay");
                // Each file tests one migration rule. records.json should move, the replay
                // subfolder should be copied, Player.log should be left behind, and the existing
                // settings.json in the new folder should not be overwritten.
                File.WriteAllText(Path.Combine(oldDir, "Player.log"), "locked log");
                File.WriteAllText(Path.Combine(oldDir, "settings.json"), "old settings");
                File.WriteAllText(Path.Combine(newDir, "settings.json"), "new settings");
                // The old prefs key gets a Boxer subkey, and the value is written as a file under
                // the matching folder. This lets the test check that the new location receives
                // both the key tree and the exact value bytes.
                Assert.Equal(0, RegCreateKeyEx(CurrentUser, @"Software\ElteDor\Eltedor\Boxer", 0, null, 0, 0xF003F, IntPtr.Zero, out IntPtr key, out _));
                RegCloseKey(key);
                byte[] volume = { 4, 0, 0, 0, 7, 0, 0, 0 };   // REG_DWORD 7
                File.WriteAllBytes(Path.Combine(oldKey, "=volume_h3165455238"), volume);

                using var first = new TestGame(dataPath: newDir);
                Assert.Equal("old records", File.ReadAllText(Path.Combine(newDir, "records.json")));
                // The old copy is gone, which shows the file was moved, not copied.
                Assert.False(File.Exists(Path.Combine(oldDir, "records.json")));
                Assert.True(File.Exists(Path.Combine(newDir, "replays", "r1.bin")));
                Assert.False(File.Exists(Path.Combine(newDir, "Player.log")));
                Assert.Equal("new settings", File.ReadAllText(Path.Combine(newDir, "settings.json")));
                string newPrefs = @"Software\" + Application.companyName + @"\" + Application.productName;
                Assert.Equal(0, RegOpenKeyEx(CurrentUser, newPrefs + @"\Boxer", 0, 0x20019, out key));
                RegCloseKey(key);
                string newKey = Path.Combine(root, "registry-standin", "HKEY_CURRENT_USER", "Software", Application.companyName, Application.productName);
                Assert.Equal(volume, File.ReadAllBytes(Path.Combine(newKey, "=volume_h3165455238")));

                // A file that appears in the old folder after the first launch must not be carried
                // over, because the move happens only once.
                File.WriteAllText(Path.Combine(oldDir, "late.json"), "after the move");
                using var again = new TestGame(dataPath: newDir);
                Assert.False(File.Exists(Path.Combine(newDir, "late.json")));
            }
            finally
            {
                // Engine state is reset before the environment is restored, so the next test
                // starts from a fresh engine. A failed delete of the temporary folder is ignored
                // so it cannot hide the test's own result.
                Engine.Reset();
                if (config == null) unsetenv("XDG_CONFIG_HOME");
                else setenv("XDG_CONFIG_HOME", config, 1);
                try { Directory.Delete(root, true); } catch (IOException) { }
            }
        }
    }
}
