/*
 * Exercises the theater against a StandInServer in the same process. TheaterVisit points the game
 * API at that server and rewrites every configured film URL to its host, and it deletes cached
 * film copies before boot and on dispose. TheaterFeedTests check that the programme feed's
 * timeline agrees with the config's own clock. They also check that repeat polls send the ETag and
 * get 304, that watch reports reach the server, and that films are cached in programme order.
 * TheaterSceneTests check the screen, light spill, off-air streaming, seat lanes and travel from
 * the lobby.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Eltedor.Multiplayer;
using Eltedor.Multiplayer.Core;
using Eltedor.Server;
using Eltedor.Player;
using Eltedor.Theater;
using Eltedor.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using UnityEngine.Video;
using Object = UnityEngine.Object;
using Xunit;
using static Eltedor.Tests.TestGame;

namespace Eltedor.Tests
{
    public class TheaterFeedTests
    {
        /// <summary>
        /// Last path segment of a URL, e.g. ".../theater/films/a.mp4" gives "a.mp4".
        /// </summary>
        static string File(string url) => Path.GetFileName(new Uri(url).AbsolutePath);

        [Fact]
        public void TheFeedTakesTheServersProgrammeAsksAgainWithItsETagAndReportsWatching()
        {
            using var online = new TheaterVisit(Scenes.First);
            var game = online.Game;
            // Waits up to 15 seconds of online time for the first programme to arrive.
            game.Online(() => TheaterProgrammeFeed.Timeline.HasProgramme, 15f, "the programme");

            // on air: the config's film its own clock puts on now, from the server's copy
            var timeline = TheaterProgrammeFeed.Timeline;
            var config = Resources.Load<TheaterConfig>(TheaterFilmCache.ResourcePath);
            // The timeline maps the local time to the server's time. The config locates the film
            // and offset on its own, and both must agree to within 0.01 seconds.
            var now = timeline.ServerNow(DateTime.UtcNow);
            var showing = timeline.Locate(now, out double want);
            var (index, offset) = config.Locate(now);
            Assert.Equal(Path.GetFileNameWithoutExtension(File(config.films[index].url)), showing.videoId);
            Assert.Equal(offset, want, 0.01);
            // The fallback for the showing is the film of the same name served from this server's
            // /theater/films/.
            Assert.Equal(online.Server.BaseUrl + "/theater/films/" + File(config.films[index].url), showing.fallbackUrl);
            // One millisecond before the showing ends, Next is the following config film, wrapping
            // from the last film to the first.
            Assert.Equal(File(config.films[(index + 1) % config.films.Count].url),
                File(timeline.Next(showing.End.AddSeconds(-0.001)).fallbackUrl));

            // the next poll sends the ETag back and the unchanged programme costs a 304
            string etag = timeline.ETag;
            Assert.False(string.IsNullOrEmpty(etag));
            TheaterProgrammeFeed.PollNow();
            // Counts only requests that got an answer (status not 0), so the wait ends once the
            // second poll has completed.
            game.Online(() => online.Server.Requests.Count(r => r.Path == "/api/game/theater" && r.Status != 0) >= 2, 15f, "the second poll");
            var second = online.Server.Requests.Where(r => r.Path == "/api/game/theater").ElementAt(1);
            Assert.Equal(etag, second.Headers["If-None-Match"]);
            Assert.Equal(304, second.Status);
            Assert.Null(TheaterProgrammeFeed.LastError);

            // Reports 300 seconds watched, but the server records 120 for that viewer and video.
            TheaterProgrammeFeed.ReportWatch(showing.videoId, 300);
            game.Online(() => online.Server.SyraNo.Theater.Watches.Count == 1, 15f, "the watch report");
            var watch = online.Server.SyraNo.Theater.Watches[0];
            Assert.Equal((TheaterProgrammeFeed.ViewerId, showing.videoId, 120), (watch.Viewer, watch.VideoId, watch.Seconds));
            // The viewer id is 32 characters long.
            Assert.Equal(32, watch.Viewer.Length);
        }

        [Fact]
        public void EveryFilmIsDownloadedOnceInProgrammeOrderFromTheOneOnNow()
        {
            using var visit = new TheaterVisit(Scenes.First);
            var urls = TheaterVisit.Config.Urls();
            visit.Game.Online(() => urls.All(TheaterFilmCache.IsCached), 15f, "the films");

            var fetched = visit.Server.Requests.Where(r => r.Path.StartsWith("/theater/films/")).ToList();
            // The first download is the film on air at the time of that request. Every later one
            // follows in programme order and wraps, so each film is fetched exactly once.
            int first = TheaterVisit.Config.Locate(fetched[0].At.UtcDateTime).index;
            var expected = Enumerable.Range(0, urls.Count).Select(i => new Uri(urls[(first + i) % urls.Count]).AbsolutePath);
            Assert.Equal(expected, fetched.Select(r => r.Path));
            foreach (var url in urls)
                Assert.Contains(File(url), Encoding.ASCII.GetString(System.IO.File.ReadAllBytes(TheaterFilmCache.PathFor(url))));
            // No partial ".part" downloads remain once all films are cached.
            Assert.Empty(Directory.GetFiles(TheaterFilmCache.Folder, "*.part"));
        }
    }

    /// <summary>The game started in <c>scene</c> (the theater from the Player's table unless given), with the stand-in
    /// server in-process as the game API (at <c>apiPath</c> on it) and the host of the config's films (pointed at it,
    /// none cached yet); the films cached are deleted at the end.</summary>
    sealed class TheaterVisit : IDisposable
    {
        /// <summary>
        /// Each visit owns its own server, so request logs and watch records start empty.
        /// </summary>
        public readonly StandInServer Server = StandInServer.Start(0, TextWriter.Null);
        public readonly TestGame Game;
        /// <summary>
        /// Captured after boot so Dispose deletes exactly the cached paths of the URLs this visit
        /// used.
        /// </summary>
        readonly List<string> urls;

        public TheaterVisit(string scene = "TheaterScene", string apiPath = "", Action beforeBoot = null)
        {
            Game = new TestGame(scene, () =>
            {
                // Points the game API at this server, with apiPath appended so a test can aim at a
                // path with no programme.
                Resources.Load<MultiplayerConfig>(MultiplayerConfig.ResourcePath).apiBaseUrl = Server.BaseUrl + apiPath;
                var films = Config.films;
                for (int i = 0; i < films.Count; i++)
                    films[i] = new TheaterConfig.Film { url = Server.BaseUrl + new Uri(films[i].url).AbsolutePath, lengthSeconds = films[i].lengthSeconds };
                // Runs after the host rewrite, so a hook can rename the rewritten URLs.
                beforeBoot?.Invoke();
                // Deletes cached copies after any renaming, so the deleted paths are the ones the
                // game will look for.
                foreach (var url in Config.Urls()) File.Delete(TheaterFilmCache.PathFor(url));
            });
            urls = Config.Urls();
        }

        public static TheaterConfig Config => Resources.Load<TheaterConfig>(TheaterFilmCache.ResourcePath);

        public void Dispose()
        {
            Game.Dispose();
            Server.Dispose();
            foreach (var url in urls) File.Delete(TheaterFilmCache.PathFor(url));
        }
    }

    public class TheaterSceneTests
    {
        /// <summary>
        /// Looked up afresh on each use, since the screen belongs to the scene of the running game.
        /// </summary>
        static TheaterScreen Screen => Object.FindAnyObjectByType<TheaterScreen>();

        [Fact]
        public void TheFeedsShowingGoesToTheBrowserThenOurCachedCopyPlaysByTheClockLightsTheRoomAndIsReported()
        {
            using var visit = new TheaterVisit();
            var game = visit.Game;
            var youTube = Screen.GetComponent<TheaterYouTubeScreen>();
            var video = Screen.GetComponent<VideoPlayer>();
            var timeline = TheaterProgrammeFeed.Timeline;
            // Locates the segment on now by server time, with the offset into it that playback
            // should reach.
            TheaterSegment Showing(out double want) => timeline.Locate(timeline.ServerNow(DateTime.UtcNow), out want);
            // A showing first goes to the YouTube screen with the programme's video id.
            game.Online(() => youTube.State == TheaterYouTubeScreen.Mode.YouTube, 15f, "the programme");
            Assert.Equal(Showing(out _).videoId, youTube.VideoId);
            game.Online(() => TheaterVisit.Config.Urls().All(TheaterFilmCache.IsCached), 15f, "the films");

            // the player page never starts in the stand-in browser: the showing's copy plays from the cache, by the clock
            // (once the page's wait is out; a showing that ends on the wall clock meanwhile waits for the page again)
            game.Until(() => Screen.IsPlayingFallback, 80f, "the copy");
            // Captured now so the later watch report can be matched to the video that was showing.
            string id = youTube.VideoId;
            Assert.True(Screen.PlayingFromCache);
            Assert.Equal(TheaterFilmCache.PathFor(Showing(out _).fallbackUrl), video.url);
            // The cached copy must come within half a second of the programme position.
            game.Until(() => Showing(out double want) != null && Math.Abs(video.time - want) < 0.5, 60f, "the clock");
            // The screen's render target is its emission map, and each spill light is set to 0.08.
            Assert.Same(Screen.Target, Screen.GetComponent<MeshRenderer>().material.GetTexture("_EmissionMap"));
            Assert.All(Object.FindAnyObjectByType<TheaterScreenSpill>().GetComponentsInChildren<Light>(), light => Assert.Equal(0.08f, light.intensity, 3));

            // Thirty seconds of playback later, the report must name this viewer and video with
            // between 1 and 30 seconds.
            game.Seconds(30f);
            game.Online(() => visit.Server.SyraNo.Theater.Watches.Count > 0, 15f, "the watch report");
            var watch = visit.Server.SyraNo.Theater.Watches[0];
            Assert.Equal(TheaterProgrammeFeed.ViewerId, watch.Viewer);
            Assert.Equal(id, watch.VideoId);
            Assert.InRange(watch.Seconds, 1, 30);
        }

        [Fact]
        public void OffTheAirTheConfigProgrammePlaysByTheClockStreamingAFilmTheCacheCouldNotFetch()
        {
            // no programme from the game API; the films under names the server does not have
            using var visit = new TheaterVisit(apiPath: "/off-air", beforeBoot: () =>
            {
                // The "-lost" names exist nowhere on the server, so the cache cannot fetch any
                // film.
                var films = TheaterVisit.Config.films;
                for (int i = 0; i < films.Count; i++)
                    films[i] = new TheaterConfig.Film { url = films[i].url.Replace(".mp4", "-lost.mp4"), lengthSeconds = films[i].lengthSeconds };
            });
            var video = Screen.GetComponent<VideoPlayer>();
            var config = TheaterVisit.Config;
            // "is var" always matches and only binds the config's film index and offset. The
            // condition holds once the config programme plays that film within half a second of
            // the clock.
            visit.Game.Until(() => Screen.IsRunningConfigProgramme && video.isPlaying
                && config.Locate(DateTime.UtcNow) is var (index, offset) && Screen.FilmIndex == index && Math.Abs(video.time - offset) < 0.5, 80f, "the film on now");
            // Playback streams the configured URL directly, which the cache has marked as failed;
            // the off-air feed leaves an error.
            Assert.Equal(config.films[Screen.FilmIndex].url, video.url);
            Assert.True(TheaterFilmCache.HasFailed(video.url));
            Assert.NotNull(TheaterProgrammeFeed.LastError);
        }

        [Fact]
        public void WalkingIntoASeatsLaneEntersItAndEStandsUpButNotFromOutOfReach()
        {
            using var visit = new TheaterVisit();
            var game = visit.Game;
            var seating = Object.FindAnyObjectByType<TheaterSeating>();
            var player = Object.FindAnyObjectByType<BoxerMovement>().transform;
            // Pressing E away from any lane does not seat the player.
            game.Tap(Key.E);
            Assert.False(seating.IsSeated);

            // W is held only until the player reaches a seat lane, then released.
            InputFeed.Press(Key.W);
            game.Until(() => seating.NearestSeat(player.position) >= 0, 5f, "a seat's lane");
            InputFeed.Release(Key.W);
            int index = seating.NearestSeat(player.position);
            seating.TryGetSeat(index, out var seat);
            game.Tap(Key.E);
            Assert.Equal(index, seating.SeatIndex);
            // Seating snaps the player to the seat's sit point.
            Assert.Equal(seat.sitPoint, player.position);

            game.Tap(Key.E);
            Assert.False(seating.IsSeated);
            // Standing up puts the player on the stand point horizontally; height is not compared.
            Assert.Equal((seat.standPoint.x, seat.standPoint.z), (player.position.x, player.position.z));
            game.Hold(0.5f, Key.W);
            // After standing, walking moves the boxer more than 0.3 from the stand point.
            Assert.True(Vector3.Distance(seat.standPoint, player.position) > 0.3f, "the boxer walks on from the stand point");
        }

        [Fact]
        public void TheSeatTakenIsTheNearestFreeOneWhoseLaneIsWithinReachAtFloorHeight()
        {
            using var visit = new TheaterVisit();
            var seating = Object.FindAnyObjectByType<TheaterSeating>();
            seating.TryGetSeat(2, out var seat);
            // From seat 2's stand point, 0.3 sideways still picks seat 2 and 0.5 picks seat 3.
            // Raising the point by 0.7 leaves no seat within floor height, giving -1.
            Assert.Equal(2, seating.NearestSeat(seat.standPoint + new Vector3(0.3f, 0f, 0f)));
            Assert.Equal(3, seating.NearestSeat(seat.standPoint + new Vector3(0.5f, 0f, 0f)));
            Assert.Equal(-1, seating.NearestSeat(seat.standPoint + new Vector3(0f, 0.7f, 0f)));
            // SeatTakenByOther is static, so it is reset in finally to keep the taken seat from
            // leaking into other tests. While seat 3 counts as taken, the same point falls back to
            // seat 2.
            TheaterSeating.SeatTakenByOther = i => i == 3;
            try { Assert.Equal(2, seating.NearestSeat(seat.standPoint + new Vector3(0.5f, 0f, 0f))); }
            finally { TheaterSeating.SeatTakenByOther = null; }
        }

        [Fact]
        public void FromTheLobbyThePlayerArrivesAtTheDoorWalksOnAfterSittingAndThePauseMenuReturnsToTheLobby()
        {
            using var visit = new TheaterVisit(Scenes.First);
            var game = visit.Game;
            game.ToLobby();
            TransitionController.TravelTo("TheaterScene");   // as the lobby's doorway to the theater does
            game.InScene("TheaterScene");
            var player = Object.FindAnyObjectByType<BoxerMovement>();
            // Arriving from the lobby puts the player at the door, (0, 6.5) on x and z after
            // rounding to two places.
            Assert.Equal((0f, 6.5f), ((float)Math.Round(player.transform.position.x, 2), (float)Math.Round(player.transform.position.z, 2)));

            // sitting holds the boxer through the UI shell, standing up lets it walk on
            var seating = Object.FindAnyObjectByType<TheaterSeating>();
            Assert.True(seating.Sit(0));
            // Sitting turns movement off, and E to stand turns it back on.
            Assert.False(player.MovementEnabled);
            game.Tap(Key.E);
            Assert.True(player.MovementEnabled);

            game.Tap(Key.Escape);
            // The pause menu names the theater and offers a return to the lobby as its context
            // action.
            Assert.Equal("THEATER", Text("pause-scene-name"));
            Assert.Equal("RETURN TO LOBBY", Text("pause-context-label"));
            game.Click("pause-context");
            game.InScene("LobbyScene");
        }
    }
}
