// Stand-in for the SyraNo game API's suggestion box: POST /api/game/feedback ({category, body, scene, build}, sent
// anonymously or with the player's bearer token) keeps the note and answers {ok, id}. A body shorter than 3 or
// longer than 1000 characters once trimmed is refused (400 invalid_body); a sixth note within a minute from the
// same token or the same address is refused (429 rate_limited). Notes are kept in memory; tests read them with
// Received.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Eltedor.Server.SyraNo
{
    /// <summary>A note the suggestion box took, as tests see it. Token is null for an anonymous note.</summary>
    public sealed record SyraNoFeedbackNote(string Id, string Category, string Body, string Scene, string Build,
        string Token, string Address, DateTimeOffset At);

    public sealed class SyraNoFeedback : IEndpointGroup
    {
        public const int MinLength = 3;
        public const int MaxLength = 1000;
        public const int NotesPerMinute = 5;

        readonly ServerClock clock;
        readonly List<SyraNoFeedbackNote> notes = new List<SyraNoFeedbackNote>();

        internal SyraNoFeedback(ServerClock clock) { this.clock = clock; }

        // ---- what only tests call ----

        /// <summary>Every note taken so far, oldest first.</summary>
        public IReadOnlyList<SyraNoFeedbackNote> Received
        {
            get { lock (notes) return notes.ToArray(); }
        }

        // ---- HTTP ----

        public void Map(IEndpointRouteBuilder routes)
        {
            routes.MapPost("/api/game/feedback", Submit);
        }

        async Task Submit(HttpContext ctx)
        {
            var body = await Http.ReadObject(ctx);
            string text = (Http.String(body, "body") ?? "").Trim();
            string token = Http.Bearer(ctx);
            string address = ctx.Connection.RemoteIpAddress?.ToString() ?? "";
            var now = clock.Now;
            SyraNoFeedbackNote note = null;
            string code;
            lock (notes)
            {
                var recent = notes.Where(n => now - n.At < TimeSpan.FromMinutes(1)).ToList();
                if (recent.Count(n => n.Address == address) >= NotesPerMinute
                    || (token != null && recent.Count(n => n.Token == token) >= NotesPerMinute)) code = "rate_limited";
                else if (text.Length < MinLength || text.Length > MaxLength) code = "invalid_body";
                else
                {
                    code = null;
                    note = new SyraNoFeedbackNote("fb_" + (notes.Count + 1), Http.String(body, "category") ?? "", text,
                        Http.String(body, "scene") ?? "", Http.String(body, "build") ?? "", token, address, now);
                    notes.Add(note);
                }
            }
            if (code == "rate_limited") await Http.Error(ctx, 429, code, "try again in a minute");
            else if (code != null) await Http.Error(ctx, 400, code, $"between {MinLength} and {MaxLength} characters");
            else await Http.Json(ctx, new { ok = true, id = note.Id });
        }
    }
}
