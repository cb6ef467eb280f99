// Stand-in for the SyraNo game API's survey, the polling kiosks' live questions: GET /api/game/survey?viewer=ID
// lists the questions, each option with its votes, the question's total and the option key this viewer picked
// ("" if none); POST /api/game/survey/vote ({viewer, questionId, optionKey, scene, build}) records the viewer's
// vote, one per viewer per question (a new vote replaces the old), and answers {ok, question} with the fresh
// tallies. The questions are the game's own survey polls: the polls of Resources/Polling/PollingConfig.json
// (copied beside the server as PollingConfig.json) that carry a key for every option, read at start. Votes are
// kept in memory; tests read the tallies with Tallies.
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
    public sealed class SyraNoSurvey : IEndpointGroup
    {
        public const string FileName = "PollingConfig.json";

        sealed class Question
        {
            public string Id, Text;
            public string[] Keys, Labels;
            /// <summary>viewer → option key</summary>
            public readonly Dictionary<string, string> Votes = new Dictionary<string, string>(StringComparer.Ordinal);
        }

        readonly ServerClock clock;
        readonly object gate = new object();
        readonly List<Question> questions = new List<Question>();

        internal SyraNoSurvey(ServerClock clock)
        {
            this.clock = clock;
            string configPath = Path.Combine(AppContext.BaseDirectory, FileName);
            if (File.Exists(configPath)) Read(File.ReadAllText(configPath));
        }

        void Read(string json)
        {
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            if (!doc.RootElement.TryGetProperty("polls", out var polls) || polls.ValueKind != JsonValueKind.Array) return;
            foreach (var poll in polls.EnumerateArray())
            {
                var q = new Question { Id = Http.Text(poll, "id"), Text = Http.Text(poll, "question"), Labels = Texts(poll, "options"), Keys = Texts(poll, "optionKeys") };
                // a poll without a key per option is local to the game: the survey doesn't run it
                if (q.Id.Length == 0 || q.Labels.Length == 0 || q.Keys.Length != q.Labels.Length || questions.Any(o => o.Id == q.Id)) continue;
                questions.Add(q);
            }
        }

        // ---- what only tests call ----

        /// <summary>The question's votes by option key (every option, in the question's order), or null when the
        /// survey has no such question.</summary>
        public IReadOnlyDictionary<string, int> Tallies(string questionId)
        {
            lock (gate)
            {
                var q = Find(questionId);
                return q?.Keys.ToDictionary(k => k, k => q.Votes.Values.Count(v => v == k));
            }
        }

        // ---- HTTP ----

        public void Map(IEndpointRouteBuilder routes)
        {
            routes.MapGet("/api/game/survey", List);
            routes.MapPost("/api/game/survey/vote", Vote);
        }

        Task List(HttpContext ctx)
        {
            string viewer = ctx.Request.Query["viewer"].ToString();
            object[] list;
            lock (gate) list = questions.Select(q => Reply(q, viewer)).ToArray();
            return Http.Json(ctx, new { now = ServerClock.Iso(clock.Now), questions = list });
        }

        async Task Vote(HttpContext ctx)
        {
            var body = await Http.ReadObject(ctx);
            string viewer = Http.String(body, "viewer");
            string questionId = Http.String(body, "questionId");
            string optionKey = Http.String(body, "optionKey");
            if (string.IsNullOrWhiteSpace(viewer)) { await Http.Error(ctx, 400, "invalid_request", "viewer is required"); return; }
            int status = 200;
            string code = null, reason = null;
            object reply = null;
            lock (gate)
            {
                var q = Find(questionId);
                if (q == null) (status, code, reason) = (404, "unknown_question", questionId ?? "");
                else if (optionKey == null || Array.IndexOf(q.Keys, optionKey) < 0) (status, code, reason) = (400, "invalid_option", optionKey ?? "");
                else
                {
                    q.Votes[viewer] = optionKey;
                    reply = new { ok = true, question = Reply(q, viewer) };
                }
            }
            if (code != null) await Http.Error(ctx, status, code, reason);
            else await Http.Json(ctx, reply);
        }

        /// <summary>A question as the client's SurveyQuestion; call under the gate.</summary>
        static object Reply(Question q, string viewer)
        {
            var options = q.Keys.Select((key, i) => new { key, label = q.Labels[i], votes = q.Votes.Values.Count(v => v == key) }).ToArray();
            return new
            {
                id = q.Id,
                question = q.Text,
                options,
                total = options.Sum(o => o.votes),
                mine = !string.IsNullOrEmpty(viewer) && q.Votes.TryGetValue(viewer, out var mine) ? mine : "",
            };
        }

        Question Find(string id) => id == null ? null : questions.Find(q => q.Id == id);

        static string[] Texts(JsonElement e, string name) =>
            e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array
                ? v.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : "").ToArray()
                : Array.Empty<string>();
    }
}
