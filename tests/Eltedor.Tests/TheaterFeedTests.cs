using System;
using System.IO;
using System.Linq;
using System.Text;
using Eltedor.Server;
using Eltedor.Theater;
using UnityEngine;
using Xunit;

namespace Eltedor.Tests
{
    public class TheaterFeedTests
    {
        static string File(string url) => Path.GetFileName(new Uri(url).AbsolutePath);

        [Fact]
        public void TheFeedTakesTheServersProgrammeAsksAgainWithItsETagAndReportsWatching()
        {
            using var online = new OnlineGame();
            var game = online.Game;
            game.Online(() => TheaterProgrammeFeed.Timeline.HasProgramme, 15f, "the programme");

            // on air: the config's film its own clock puts on now, from the server's copy
            var timeline = TheaterProgrammeFeed.Timeline;
            var config = Resources.Load<TheaterConfig>(TheaterFilmCache.ResourcePath);
            var now = timeline.ServerNow(DateTime.UtcNow);
            var showing = timeline.Locate(now, out double want);
            var (index, offset) = config.Locate(now);
            Assert.Equal(Path.GetFileNameWithoutExtension(File(config.films[index].url)), showing.videoId);
            Assert.Equal(offset, want, 0.01);
            Assert.Equal(online.Server.BaseUrl + "/theater/films/" + File(config.films[index].url), showing.fallbackUrl);
            Assert.Equal(File(config.films[(index + 1) % config.films.Count].url),
                File(timeline.Next(showing.End.AddSeconds(-0.001)).fallbackUrl));

            // the next poll sends the ETag back and the unchanged programme costs a 304
            string etag = timeline.ETag;
            Assert.False(string.IsNullOrEmpty(etag));
            TheaterProgrammeFeed.PollNow();
            game.Online(() => online.Server.Requests.Count(r => r.Path == "/api/game/theater" && r.Status != 0) >= 2, 15f, "the second poll");
            var second = online.Server.Requests.Where(r => r.Path == "/api/game/theater").ElementAt(1);
            Assert.Equal(etag, second.Headers["If-None-Match"]);
            Assert.Equal(304, second.Status);
            Assert.Null(TheaterProgrammeFeed.LastError);

            TheaterProgrammeFeed.ReportWatch(showing.videoId, 300);
            game.Online(() => online.Server.SyraNo.Theater.Watches.Count == 1, 15f, "the watch report");
            var watch = online.Server.SyraNo.Theater.Watches[0];
            Assert.Equal((TheaterProgrammeFeed.ViewerId, showing.videoId, 120), (watch.Viewer, watch.VideoId, watch.Seconds));
            Assert.Equal(32, watch.Viewer.Length);
        }

        [Fact]
        public void EveryFilmIsDownloadedOnceInProgrammeOrderFromTheOneOnNow()
        {
            using var server = StandInServer.Start(0, TextWriter.Null);
            using var game = new TestGame(beforeBoot: () => PointFilmsAt(server));
            var config = Resources.Load<TheaterConfig>(TheaterFilmCache.ResourcePath);
            var urls = config.Urls();
            try
            {
                game.Online(() => urls.All(TheaterFilmCache.IsCached), 15f, "the films");

                var fetched = server.Requests.Where(r => r.Path.StartsWith("/theater/films/")).ToList();
                int first = config.Locate(fetched[0].At.UtcDateTime).index;
                var expected = Enumerable.Range(0, urls.Count).Select(i => new Uri(urls[(first + i) % urls.Count]).AbsolutePath);
                Assert.Equal(expected, fetched.Select(r => r.Path));
                foreach (var url in urls)
                    Assert.Contains(File(url), Encoding.ASCII.GetString(System.IO.File.ReadAllBytes(TheaterFilmCache.PathFor(url))));
                Assert.Empty(Directory.GetFiles(TheaterFilmCache.Folder, "*.part"));
            }
            finally
            {
                foreach (var url in urls) System.IO.File.Delete(TheaterFilmCache.PathFor(url));
            }
        }

        /// <summary>The films' URLs on the test's server, none of them cached yet.</summary>
        static void PointFilmsAt(StandInServer server)
        {
            var config = Resources.Load<TheaterConfig>(TheaterFilmCache.ResourcePath);
            for (int i = 0; i < config.films.Count; i++)
            {
                string url = server.BaseUrl + new Uri(config.films[i].url).AbsolutePath;
                config.films[i] = new TheaterConfig.Film { url = url, lengthSeconds = config.films[i].lengthSeconds };
                System.IO.File.Delete(TheaterFilmCache.PathFor(url));
            }
        }
    }
}
