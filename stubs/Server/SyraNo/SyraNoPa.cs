// Stand-in for the SyraNo game API's public address, the admin announcements the game polls for:
// GET /api/game/pa?scene=KEY answers {items: [{id, text, audience}], cancelled: [id...], pollSeconds} - the live
// announcements for everyone ("all") and for that scene (only those for "all" without a scene), and every id
// withdrawn - with an ETag over that reply; a request whose If-None-Match carries it gets 304 and no body.
// GET /api/game/pa/{id}/audio answers a live announcement's voice: a 16 kHz mono 16-bit PCM WAV made here, a
// soft tone as long as the line takes to read; 404 for an unknown or withdrawn one. Both are unauthenticated.
// Announcements are posted and withdrawn by a test's own call (Post, Cancel) or by the admin from the command line:
// POST /admin/pa (form fields `text`, optional `audience`, default "all") answers {id}; DELETE /admin/pa/{id}
// withdraws it (404 if there is no such live one). Kept in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Eltedor.Server.SyraNo
{
    public sealed class SyraNoPa : IEndpointGroup
    {
        const int PollSeconds = 5;
        const int SampleRate = 16000;

        sealed class Announcement
        {
            public int Id;
            public string Text, Audience;
            public bool Withdrawn;
        }

        readonly List<Announcement> announcements = new List<Announcement>();

        // ---- what only tests call ----

        /// <summary>Puts an announcement on the air for everyone ("all") or for one scene key ("gym"); returns its id.</summary>
        public int Post(string text, string audience = "all")
        {
            lock (announcements)
            {
                var a = new Announcement { Id = announcements.Count + 1, Text = text ?? "", Audience = audience ?? "all" };
                announcements.Add(a);
                return a.Id;
            }
        }

        /// <summary>Withdraws an announcement; false if there is no such live one.</summary>
        public bool Cancel(int id)
        {
            lock (announcements)
            {
                var a = announcements.Find(x => x.Id == id && !x.Withdrawn);
                if (a == null) return false;
                a.Withdrawn = true;
                return true;
            }
        }

        // ---- HTTP ----

        public void Map(IEndpointRouteBuilder routes)
        {
            routes.MapGet("/api/game/pa", Feed);
            routes.MapGet("/api/game/pa/{id:int}/audio", Audio);
            routes.MapPost("/admin/pa", async ctx =>
            {
                var form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : null;
                string audience = form?["audience"].ToString() ?? "";
                await Http.Json(ctx, new { id = Post(form?["text"].ToString(), audience.Length > 0 ? audience : "all") });
            });
            routes.MapDelete("/admin/pa/{id:int}", (HttpContext ctx, int id) =>
                Cancel(id) ? Http.Json(ctx, new { id }) : Http.Error(ctx, 404, "not_found", "no live announcement " + id));
        }

        Task Feed(HttpContext ctx)
        {
            string scene = ctx.Request.Query["scene"].ToString();
            object reply;
            lock (announcements)
                reply = new
                {
                    items = announcements
                        .Where(a => !a.Withdrawn && (a.Audience == "all" || (scene.Length > 0 && a.Audience == scene)))
                        .Select(a => new { id = a.Id, text = a.Text, audience = a.Audience })
                        .ToArray(),
                    cancelled = announcements.Where(a => a.Withdrawn).Select(a => a.Id).ToArray(),
                    pollSeconds = PollSeconds,
                };
            byte[] body = JsonSerializer.SerializeToUtf8Bytes(reply);
            return Http.NotModified(ctx, body) ? Task.CompletedTask : Http.Bytes(ctx, "application/json; charset=utf-8", body);
        }

        Task Audio(HttpContext ctx, int id)
        {
            string text;
            lock (announcements) text = announcements.Find(a => a.Id == id && !a.Withdrawn)?.Text;
            if (text == null) return Http.Error(ctx, 404, "not_found", "no live announcement " + id);
            return Http.Bytes(ctx, "audio/wav", Voice(text));
        }

        /// <summary>A 220 Hz tone, faded in and out, lasting the line's reading time (150 words a minute, at least a
        /// second, at most twenty).</summary>
        static byte[] Voice(string text)
        {
            int words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
            double seconds = Math.Clamp(words / 2.5, 1.0, 20.0);
            var samples = new short[(int)(seconds * SampleRate)];
            for (int i = 0; i < samples.Length; i++)
            {
                double fade = Math.Min(1.0, Math.Min(i, samples.Length - i) / (0.05 * SampleRate));
                samples[i] = (short)(Math.Sin(2 * Math.PI * 220 * i / SampleRate) * fade * 6000);
            }
            return Http.Wav(SampleRate, samples);
        }
    }
}
