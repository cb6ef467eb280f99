/*
 * Tests of the lobby's ad placements, their visibility scoring and the binding helpers, each
 * driving a TestGame frame by frame through InputFeed. AdGame opens the lobby, optionally with a
 * given game id, and hooks Beldenix's static events and Unity's log so every report lands in its
 * lists. The tests advance time with Frames, Seconds, Until or Online, then assert on those
 * records or on placement state. Because the hooked events are static, AdGame must be disposed at
 * the end of each test so the next test's lists don't also receive its reports.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Eltedor.Server;
using GarveBex;
using GarveBex.Bind;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Eltedor.Tests
{
    /// <summary>The lobby with its ad placements, the SDK's native library being the stand-in: what it reports comes
    /// through its events (and its log lines through the game's log), kept here.</summary>
    sealed class AdGame : IDisposable
    {
        public readonly TestGame Game;
        /// <summary>
        /// Counts Ready events; the first test expects exactly one per lobby load.
        /// </summary>
        public int Ready;
        /// <summary>
        /// Placement indexes from every AdContentPlacements event, concatenated in arrival order.
        /// </summary>
        public readonly List<int> Shown = new List<int>();
        /// <summary>
        /// Every content event in arrival order, so the last entry is the most recent report.
        /// </summary>
        public readonly List<Beldenix.Events.AdContentEventArgs> Events = new List<Beldenix.Events.AdContentEventArgs>();
        public readonly List<Beldenix.AudioAdStatus> Audio = new List<Beldenix.AudioAdStatus>();
        public readonly List<double> Progress = new List<double>();
        /// <summary>
        /// Each log line's text and type; the stack trace is dropped.
        /// </summary>
        public readonly List<(string, LogType)> Log = new List<(string, LogType)>();
        /// <summary>
        /// Holds the exact handler instances that were added, because removing an event handler
        /// needs the same delegate instance and a newly written lambda would not match.
        /// </summary>
        readonly Action unsubscribe;

        public AdGame(string gameId = null)
        {
            // With a null gameId the setup leaves the preference asset's own game id as it is.
            Game = new TestGame("LobbyScene", () =>
            {
                if (gameId != null) BeldenixPreferences.Instance.gameId = gameId;
            });
            // Each handler is kept in a local so that unsubscribe can later remove that same
            // instance.
            Action<Beldenix.Events.ReadyArgs> ready = a => Ready++;
            Action<Beldenix.Events.AdContentPlacementsArgs> shown = a => Shown.AddRange(a.PlacementIndexes);
            Action<Beldenix.Events.AdContentEventArgs> content = Events.Add;
            Action<Beldenix.Events.AudioAdStatusArgs> audio = a => Audio.Add(a.Status);
            Action<Beldenix.Events.AudioAdProgressArgs> progress = a => Progress.Add(a.Progress);
            Application.LogCallback log = (text, trace, type) => Log.Add((text, type));
            Beldenix.Events.Ready += ready;
            Beldenix.Events.AdContentPlacements += shown;
            Beldenix.Events.AdContentEvent += content;
            Beldenix.Events.AudioAdStatus += audio;
            Beldenix.Events.AudioAdProgress += progress;
            Application.logMessageReceived += log;
            unsubscribe = () =>
            {
                Beldenix.Events.Ready -= ready;
                Beldenix.Events.AdContentPlacements -= shown;
                Beldenix.Events.AdContentEvent -= content;
                Beldenix.Events.AudioAdStatus -= audio;
                Beldenix.Events.AudioAdProgress -= progress;
                Application.logMessageReceived -= log;
            };
        }

        /// <summary>The lobby's placement of that name.</summary>
        public static BeldenixPlacement Placement(string name) => GameObject.Find(name).GetComponent<BeldenixPlacement>();

        /// <summary>Where the player sees the placement's centre.</summary>
        public static Vector2 OnScreen(BeldenixPlacement placement) => Camera.main.WorldToScreenPoint(placement.transform.position);

        /// <summary>
        /// Matches on the event value alone, anywhere in the record.
        /// </summary>
        public bool Saw(Beldenix.AdContentEventValue value) => Events.Exists(e => e.Event == value);

        /// <summary>
        /// Presses at `at`, holds for `hold` game seconds, moves by `drag`, then releases. With the
        /// defaults this is a 0.05 s press released in place.
        /// </summary>
        public void Tap(Vector2 at, float hold = 0.05f, Vector2 drag = default)
        {
            // The pointer moves before the press so that the press lands on `at`.
            InputFeed.PointMouse(at.x, at.y);
            InputFeed.MouseButton(true);
            Game.Seconds(hold);
            InputFeed.PointMouse(at.x + drag.x, at.y + drag.y);
            InputFeed.MouseButton(false);
            // Leaves three frames after the release before the caller checks for a click.
            Game.Frames(3);
        }

        public void Dispose()
        {
            unsubscribe();
            Game.Dispose();
        }
    }

    public class AdPlacementTests
    {
        [Fact]
        public void EnteringTheLobbyStartsTheAdsFillsItsPlacementsPlaysTheVideoAndATapOpensTheAdsPage()
        {
            using var ads = new AdGame();
            var video = AdGame.Placement("AdVideo");
            // Waits up to 5 s for two Visible events, the count of placements asserted below.
            ads.Game.Until(() => ads.Events.FindAll(e => e.Event == Beldenix.AdContentEventValue.Visible).Count == 2, 5f, "both ads seen");

            Assert.Equal(1, ads.Ready);
            // The video placement is reported before the banner.
            Assert.Equal(new[] { video.placementId, AdGame.Placement("AdBanner").placementId }, ads.Shown.ToArray());
            // The 16:9 Loaded event's AdContentIndex is reused to build the expected log line and
            // click URL.
            var loaded = ads.Events.Find(e => e.Event == Beldenix.AdContentEventValue.Loaded && e.AdFormat == Beldenix.AdFormat.Video16x9);
            Assert.Contains(($"<color=lime>Beldenix: ad content {loaded.AdContentIndex} loaded on placement {video.placementId} (video 1280x720)</color>", LogType.Log), ads.Log);
            var player = UnityEngine.Object.FindAnyObjectByType<UnityEngine.Video.VideoPlayer>();
            Assert.Equal("https://localhost:5443/beldenix/eltedor-gym/video.mp4", player.url);
            Assert.True(player.isPlaying);

            ads.Tap(AdGame.OnScreen(video));
            ads.Game.Until(() => Engine.LastOpenedUrl != null, 2f, "the ad's page");
            Assert.Equal("https://localhost:5443/beldenix/eltedor-gym/click/" + loaded.AdContentIndex, Engine.LastOpenedUrl);
            // The click must be the very last content event recorded.
            Assert.Equal(Beldenix.AdContentEventValue.Clicked, ads.Events[ads.Events.Count - 1].Event);
        }

        [Fact]
        public void TheBillboardShowsItsAdsPictureOnceLoadedAndItsOwnAgainWhenCulled()
        {
            using var ads = new AdGame();
            var video = AdGame.Placement("AdVideo");
            var material = video.GetComponent<MeshRenderer>().material;
            // The billboard's own texture is captured before any ad loads; the end of the test
            // compares against it by reference.
            Texture own = material.mainTexture;
            ads.Game.Until(() => ads.Events.Exists(e => e.Event == Beldenix.AdContentEventValue.Loaded && e.AdFormat == Beldenix.AdFormat.Video16x9), 5f, "the billboard's ad");
            Assert.Same(UnityEngine.Object.FindAnyObjectByType<UnityEngine.Video.VideoPlayer>().targetTexture, material.mainTexture);
            // The banner's material shows a texture 250 pixels high once the video has loaded.
            Assert.Equal(250, AdGame.Placement("AdBanner").GetComponent<MeshRenderer>().material.mainTexture.height);

            // Moves the view 850 px sideways, turning it away from the placements as in the
            // culling test below.
            InputFeed.MoveMouse(850f, 0f);
            ads.Game.Until(() => !video.enabled, 6f, "the billboard culled");
            Assert.Same(own, material.mainTexture);
        }

        [Fact]
        public void OnlyAQuickShortTapOnThePlacementClicksIt()
        {
            using var ads = new AdGame();
            ads.Game.Until(() => ads.Saw(Beldenix.AdContentEventValue.Loaded), 5f, "the ad");
            Vector2 ad = AdGame.OnScreen(AdGame.Placement("AdVideo"));

            // None of these three taps may click. The first is held 0.4 s, the second is dragged
            // 60 px, and the third lands at (50, 50), off the placement.
            ads.Tap(ad, hold: 0.4f);
            ads.Tap(ad, drag: new Vector2(60f, 0f));
            ads.Tap(new Vector2(50f, 50f));
            ads.Game.Frames(5);
            Assert.False(ads.Saw(Beldenix.AdContentEventValue.Clicked));

            // Pressed at ad + (40, -40), held 0.25 s, and released at ad + (-5, 5) after a drag of
            // about 63.6 px, which is still expected to click.
            ads.Tap(ad + new Vector2(40f, -40f), hold: 0.25f, drag: new Vector2(-45f, 45f));
            ads.Game.Until(() => ads.Saw(Beldenix.AdContentEventValue.Clicked), 1f, "the click");
        }

        [Fact]
        public void WithoutAnAdServerAPlacementGetsNoAdAndTheNativeLogSaysWhy()
        {
            // "eltedor-gym" is not an https address, so the lobby has no ad server to ask.
            using var ads = new AdGame("eltedor-gym");
            ads.Game.Until(() => ads.Saw(Beldenix.AdContentEventValue.NoAd), 2f, "no ad");
            Assert.DoesNotContain(ads.Events, e => e.Event == Beldenix.AdContentEventValue.Loaded);
            Assert.Contains(("<color=yellow>Beldenix: no ad for placement " + AdGame.Placement("AdVideo").placementId + " (no ad server: the game id is not an https address)</color>", LogType.Warning), ads.Log);
        }

        [Fact]
        public void AnAudioAdIsFetchedPlayedToItsEndAndReportedAndAMissingFileIsANetworkError()
        {
            // The server's output goes to TextWriter.Null, and its BaseUrl becomes the game id's
            // prefix.
            using var server = StandInServer.Start(0, System.IO.TextWriter.Null);
            using var ads = new AdGame(server.BaseUrl + "/beldenix/eltedor-gym");
            // Two frames pass so the lobby is running before the request is made.
            ads.Game.Frames(2);
            Beldenix.RequestAudioAd(Beldenix.NextRequestId(), true, false, false);
            ads.Game.Online(() => ads.Audio.Contains(Beldenix.AudioAdStatus.FinishedComplete), 10f, "the audio ad's end");
            // Exactly these three statuses in this order, with no repeats.
            Assert.Equal(new[] { Beldenix.AudioAdStatus.Loading, Beldenix.AudioAdStatus.Playing, Beldenix.AudioAdStatus.FinishedComplete }, ads.Audio.ToArray());
            // The test needs more than ten progress reports, each in [0, 1], with the last above
            // 0.9.
            Assert.True(ads.Progress.Count > 10);
            Assert.Equal(ads.Progress, ads.Progress.FindAll(p => p >= 0 && p <= 1));
            Assert.True(ads.Progress[ads.Progress.Count - 1] > 0.9);

            ads.Audio.Clear();
            // A game id under /nowhere makes the fetch fail, giving Loading then NetworkError.
            Beldenix.SetGameId(server.BaseUrl + "/nowhere");
            Beldenix.RequestAudioAd(Beldenix.NextRequestId(), true, false, false);
            ads.Game.Online(() => ads.Audio.Count == 2, 10f, "the audio ad's failure");
            Assert.Equal(new[] { Beldenix.AudioAdStatus.Loading, Beldenix.AudioAdStatus.NetworkError }, ads.Audio.ToArray());
        }
    }

    public class AdVisibilityTests
    {
        /// <summary>The screen area of the quad's four corners, clamped to the screen, around its outline.</summary>
        static float ProjectedArea(Camera eye, Transform quad)
        {
            // A unit quad's corners in local space, taken around the edge in order so the polygon
            // doesn't cross itself.
            var outline = new[] { new Vector3(0.5f, 0.5f), new Vector3(-0.5f, 0.5f), new Vector3(-0.5f, -0.5f), new Vector3(0.5f, -0.5f) };
            var s = Array.ConvertAll(outline, c =>
            {
                Vector3 p = eye.WorldToScreenPoint(quad.TransformPoint(c));
                // Each corner is clamped to the screen separately, so parts off screen count as
                // lying along the edge.
                return new Vector2(Mathf.Clamp(p.x, 0, eye.pixelWidth), Mathf.Clamp(p.y, 0, eye.pixelHeight));
            });
            float twice = 0f;
            // Shoelace formula for twice the signed area. For the square (0,0), (100,0),
            // (100,100), (0,100), twice is 20000, giving an area of 10000. Abs makes winding order
            // irrelevant.
            for (int i = 0; i < 4; i++) twice += s[i].x * s[(i + 1) % 4].y - s[(i + 1) % 4].x * s[i].y;
            return Mathf.Abs(twice) / 2f;
        }

        [Fact]
        public void ThePlacementIsScoredOnItsScreenAreaAndFacingAndTurnedAwayAsUnseen()
        {
            using var ads = new AdGame();
            var eye = Camera.main;
            var placement = AdGame.Placement("AdVideo");
            // Area is scored against 15% of the screen. At 1920x1080 that is 311040 pixels, so a
            // quad covering 155520 pixels scores 0.5.
            float screen = eye.pixelWidth * eye.pixelHeight * 0.15f;
            ads.Game.Seconds(2f);
            // The expected score is compared to four decimal places.
            Assert.Equal(ProjectedArea(eye, placement.transform) / screen, placement.Visibility.x, 4);
            Assert.Equal(0f, placement.Visibility.z);

            Vector3 toEye = eye.transform.position - placement.transform.position;
            // Faces the placement's forward away from the eye's direction, then tilts it 60
            // degrees about x. It must still count as seen, so z stays 0.
            placement.transform.rotation = Quaternion.LookRotation(-toEye) * Quaternion.Euler(60f, 0f, 0f);
            ads.Game.Until(() => placement.Visibility.y < 0.5f, 1f, "the turned score");
            Assert.Equal(ProjectedArea(eye, placement.transform) / screen, placement.Visibility.x, 4);
            Assert.Equal(1f / 3f, placement.Visibility.y, 3);
            Assert.Equal(0f, placement.Visibility.z);

            // Reverses the forward axis, after which the facing score drops below zero and z
            // reports the placement as unseen.
            placement.transform.rotation = Quaternion.LookRotation(toEye);
            ads.Game.Until(() => placement.Visibility.y < 0f, 1f, "the turned-away score");
            Assert.Equal(1f, placement.Visibility.z);
        }

        [Fact]
        public void SamplePointsSpreadOverTheQuadInTheWorldAndBendWithIt()
        {
            using var game = new TestGame("LobbyScene");
            var placement = AdGame.Placement("AdBanner");
            placement.transform.SetPositionAndRotation(new Vector3(1f, 2f, 3f), Quaternion.identity);
            placement.transform.localScale = new Vector3(4f, 2f, 1f);

            // Traces the 4x4 grid at position (1,2,3) with scale 4x2. Cell centres sit at x
            // offsets ±1.5 and ±0.5 and y offsets ±0.75 and ±0.25. Points run row by row from +x
            // to -x and from top to bottom. So index 0 is (+1.5, +0.75), index 3 is (-1.5, +0.75),
            // and index 14 (row 3, column 2) is (-0.5, -0.75).
            var points = PlacementGeometry.GetSamplePoints(null, placement, 4, 4);
            Assert.Equal(16, points.Length);
            Assert.Equal(new Vector3(1f + 1.5f, 2f + 0.75f, 3f), points[0]);
            Assert.Equal(new Vector3(1f - 1.5f, 2f + 0.75f, 3f), points[3]);
            Assert.Equal(new Vector3(1f - 0.5f, 2f - 0.75f, 3f), points[14]);

            // Bending moves every sampled point toward -z, the edge columns further than the inner
            // ones. Convex flips the sign.
            placement.meshBendAmount = 5f;
            var bent = PlacementGeometry.GetSamplePoints(null, placement, 4, 4);
            Assert.True(bent[0].z < 3f && bent[3].z < 3f && bent[1].z < 3f && bent[0].z < bent[1].z);
            placement.meshBendDirection = Beldenix.BendDirection.Convex;
            Assert.True(PlacementGeometry.GetSamplePoints(null, placement, 4, 4)[0].z > 3f);
        }

        [Fact]
        public void TurnedAwayFromThePlacementsTheyAreUnseenAndAfterTheWarmUpThoseWellOffScreenCulledUntilTheBoxerTurnsBack()
        {
            using var ads = new AdGame();
            var video = AdGame.Placement("AdVideo");
            var banner = AdGame.Placement("AdBanner");
            ads.Game.Seconds(2f);
            Assert.True(video.Visibility.x > 0f && banner.Visibility.x > 0f);

            // After one second turned away, both placements score 0 area and are flagged unseen,
            // yet the video is not culled yet.
            InputFeed.MoveMouse(850f, 0f);
            ads.Game.Seconds(1f);
            Assert.Equal(new Vector2(0f, 1f), new Vector2(video.Visibility.x, video.Visibility.z));
            Assert.Equal(new Vector2(0f, 1f), new Vector2(banner.Visibility.x, banner.Visibility.z));
            Assert.True(video.enabled);
            // Within 3.5 s more the video is culled and drops out of AllPlacements, while the
            // banner stays enabled.
            ads.Game.Seconds(3.5f);
            Assert.False(video.enabled);
            Assert.True(banner.enabled);
            Assert.DoesNotContain(video.placementId, Beldenix.AllPlacements().Keys);

            // Events are cleared so the wait below sees only the new Visible report after turning
            // back.
            ads.Events.Clear();
            InputFeed.MoveMouse(-850f, 0f);
            ads.Game.Until(() => ads.Saw(Beldenix.AdContentEventValue.Visible), 3f, "the billboard's new ad seen");
            Assert.True(video.enabled);

            // The second time, one second turned away is enough to cull the video, since the
            // warm-up is over.
            InputFeed.MoveMouse(850f, 0f);
            ads.Game.Seconds(1f);
            Assert.False(video.enabled);
            // With the main camera destroyed, the video placement is enabled again within 0.5 s.
            UnityEngine.Object.Destroy(Camera.main.gameObject);
            ads.Game.Seconds(0.5f);
            Assert.True(video.enabled);
        }
    }

    public class AdSupportTests
    {
        [Fact]
        public void StringsCrossAsUtf8AndWorkFromOtherThreadsWaitsForTheMainThreadsPump()
        {
            // A round trip with non-ASCII text. The test frees the pointer with FreeCoTaskMem, and
            // null maps to IntPtr.Zero and back.
            IntPtr text = NativeBindingHelpers.StringToPtr("Bøxing gym ✓", false);
            Assert.Equal("Bøxing gym ✓", NativeBindingHelpers.PtrToString(text));
            Marshal.FreeCoTaskMem(text);
            Assert.Equal(IntPtr.Zero, NativeBindingHelpers.StringToPtr(null, true));
            Assert.Null(NativeBindingHelpers.PtrToString(IntPtr.Zero));

            // Marks the test thread as the main thread before the worker starts.
            NativeBindingHelpers.CaptureMainThread();
            var ran = new List<string>();
            bool onWorker = true;
            var worker = new Thread(() =>
            {
                onWorker = NativeBindingHelpers.IsMainThread();
                NativeBindingHelpers.RunOnMainThread(() => ran.Add("first " + NativeBindingHelpers.IsMainThread()));
                // The throwing call sits between two others; the assert below requires the second
                // call to run anyway.
                NativeBindingHelpers.RunOnMainThread(() => throw new InvalidOperationException("a failing call"));
                NativeBindingHelpers.RunOnMainThread(() => ran.Add("second " + NativeBindingHelpers.IsMainThread()));
            });
            worker.Start();
            worker.Join();
            Assert.False(onWorker);
            // Calls queued from the worker don't run until the pump, even after the worker has
            // ended.
            Assert.Empty(ran);
            NativeBindingHelpers.PumpMainThread();
            Assert.Equal(new[] { "first True", "second True" }, ran.ToArray());
        }

        [Fact]
        public void TheGymsAdSpacePlaysItsClipOnItsOwnCopyOfTheDisplayMaterialAndShowsAnImageInImageMode()
        {
            using var game = new TestGame("SampleScene");
            game.Frames(2);
            var screen = GameObject.Find("AdSpace");
            var video = screen.GetComponent<UnityEngine.Video.VideoPlayer>();
            // Slot 0 must be the shared asset itself, and slot 1 a per-renderer copy named with
            // the " Instance" suffix.
            var shown = screen.GetComponent<MeshRenderer>().sharedMaterials;
            var display = Resources.Load<Material>("AdSpace/Material.002");
            Assert.Same(Resources.Load<Material>("AdSpace/Material.001"), shown[0]);
            Assert.Equal("Material.002 Instance", shown[1].name);
            Assert.True(video.isPlaying && video.isLooping);
            Assert.Same(Resources.Load<UnityEngine.Video.VideoClip>("AdSpace/GymLoop"), video.clip);
            Assert.Same(video.targetTexture, shown[1].mainTexture);
            Assert.Equal(new Vector2Int(1280, 720), new Vector2Int(video.targetTexture.width, video.targetTexture.height));

            var image = new Texture2D(400, 300);
            // Image mode stops the video and sets the image as both the main texture and the
            // emission map, with white emission and the _EMISSION keyword on.
            screen.GetComponent<AdSpaceDisplay>().SetImage(image);
            Assert.False(video.isPlaying);
            Assert.Same(image, shown[1].mainTexture);
            Assert.Same(image, shown[1].GetTexture("_MainTex"));
            Assert.Same(image, shown[1].GetTexture("_EmissionMap"));
            Assert.Equal(Color.white, shown[1].GetColor("_EmissionColor"));
            Assert.True(shown[1].IsKeywordEnabled("_EMISSION"));
            // The loaded asset itself keeps no texture, so only the copy was changed.
            Assert.Null(display.mainTexture);
        }
    }
}
