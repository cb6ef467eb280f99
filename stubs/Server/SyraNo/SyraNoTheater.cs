// Stand-in for the SyraNo game API's theater channel and for the film host beside it (Cloudflare R2 in the game's
// comments). The channel's programme is the films the game's own theater config names (Resources/Theater/
// TheaterConfig.json, copied beside the server as TheaterConfig.json), looped back to back from its syncEpochUtc
// as the game's config programme is: GET /api/game/theater answers the showing on now and the next ones on the
// server's clock, each a film by its file name with our copy as fallbackUrl, with an ETag that changes only with
// the programme (If-None-Match on it gets 304). POST /api/game/theater/watch {viewer, videoId, seconds 1..120}
// records seconds watched; only tests read them (Watches). GET /theater/films/NAME serves each configured film
// as a few placeholder bytes of video/mp4 (an MP4 `ftyp` box and a `free` box naming the film; nothing
// playable), with range requests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Eltedor.Server.SyraNo
{
    /// <summary>A watch report as the server received it.</summary>
    public sealed record TheaterWatch(string Viewer, string VideoId, int Seconds, DateTimeOffset At);

    public sealed class SyraNoTheater : IEndpointGroup
    {
        public const string ConfigFileName = "TheaterConfig.json";
        public const string FilmsPath = "/theater/films/";
        /// <summary>Showings in each answer: the one on now and the ones after it.</summary>
        public const int Showings = 6;
        public const int PollSeconds = 15;

        sealed class Film
        {
            public string File;
            public double Length;
        }

        readonly ServerClock clock;
        readonly List<Film> films = new List<Film>();
        readonly DateTimeOffset epoch = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        readonly List<TheaterWatch> watches = new List<TheaterWatch>();

        internal SyraNoTheater(ServerClock clock)
        {
            this.clock = clock;
            string configPath = Path.Combine(AppContext.BaseDirectory, ConfigFileName);
            if (!File.Exists(configPath)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(configPath));
            var root = doc.RootElement;
            if (root.TryGetProperty("syncEpochUtc", out var at) && at.ValueKind == JsonValueKind.String
                && DateTimeOffset.TryParse(at.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed))
                epoch = parsed;
            if (!root.TryGetProperty("films", out var list) || list.ValueKind != JsonValueKind.Array) return;
            foreach (var film in list.EnumerateArray())
            {
                string url = film.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String ? u.GetString() : "";
                double length = film.TryGetProperty("lengthSeconds", out var l) && l.ValueKind == JsonValueKind.Number ? l.GetDouble() : 0;
                if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || length <= 0) continue;
                films.Add(new Film { File = Path.GetFileName(uri.AbsolutePath), Length = length });
            }
        }

        // ---- what only tests call ----

        /// <summary>The watch reports received, oldest first.</summary>
        public IReadOnlyList<TheaterWatch> Watches
        {
            get { lock (watches) return watches.ToArray(); }
        }

        // ---- HTTP ----

        public void Map(IEndpointRouteBuilder routes)
        {
            routes.MapGet("/api/game/theater", Programme);
            routes.MapPost("/api/game/theater/watch", Watch);
            routes.MapGet(FilmsPath + "{file}", FilmFile);
        }

        Task Programme(HttpContext ctx)
        {
            var now = clock.Now;
            string origin = Http.Origin(ctx);
            var segments = Schedule(now).Select(s => new
            {
                videoId = Path.GetFileNameWithoutExtension(s.film.File),
                title = Path.GetFileNameWithoutExtension(s.film.File),
                live = false,
                isShort = false,
                slotId = s.slot,
                fallbackUrl = origin + FilmsPath + s.film.File,
                at = 0.0,
                start = Iso(s.start),
                end = Iso(s.start.AddSeconds(s.film.Length)),
            }).ToArray();

            if (Http.NotModified(ctx, JsonSerializer.SerializeToUtf8Bytes(segments))) return Task.CompletedTask;
            return Http.Json(ctx, new { now = Iso(now), segments, pollSeconds = PollSeconds });
        }

        /// <summary>The showing on at <paramref name="now"/> and the ones after it, looping the films from the epoch.</summary>
        IEnumerable<(Film film, long slot, DateTimeOffset start)> Schedule(DateTimeOffset now)
        {
            double total = films.Sum(f => f.Length);
            if (total <= 0) yield break;
            long loop = (long)Math.Floor((now - epoch).TotalSeconds / total);
            var start = epoch.AddSeconds(loop * total);
            int index = 0;
            while (start.AddSeconds(films[index].Length) <= now)
            {
                start = start.AddSeconds(films[index].Length);
                if (++index == films.Count) { index = 0; loop++; }
            }
            for (int n = 0; n < Showings; n++)
            {
                yield return (films[index], loop * films.Count + index + 1, start);
                start = start.AddSeconds(films[index].Length);
                if (++index == films.Count) { index = 0; loop++; }
            }
        }

        async Task Watch(HttpContext ctx)
        {
            var body = await Http.ReadObject(ctx);
            string viewer = Http.String(body, "viewer");
            string videoId = Http.String(body, "videoId");
            int seconds = Http.Int(body, "seconds");
            if (string.IsNullOrEmpty(viewer) || string.IsNullOrEmpty(videoId) || seconds < 1 || seconds > 120)
            {
                await Http.Error(ctx, 400, "invalid_request", "viewer, videoId and seconds (1-120) are required");
                return;
            }
            lock (watches) watches.Add(new TheaterWatch(viewer, videoId, seconds, clock.Now));
            await Http.Json(ctx, new { ok = true });
        }

        Task FilmFile(HttpContext ctx)
        {
            string file = (string)ctx.Request.RouteValues["file"];
            if (!films.Any(f => f.File == file)) return Http.Error(ctx, 404, "not_found", FilmsPath + file);
            // the film's name in the free box, so each film's bytes differ
            return Results.File(BelvoZo.BelvoZoMedia.Mp4(file), "video/mp4", enableRangeProcessing: true).ExecuteAsync(ctx);
        }

        static string Iso(DateTimeOffset at) =>
            at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);
    }
}
