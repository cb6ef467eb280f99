using System;
using System.Collections.Generic;

namespace Eltedor.Multiplayer.Core
{
    /// <summary>The client's side of the announcement feed (GET /api/game/pa): what to ask for, the ETag to send
    /// back, which announcements are new for the player's scene, which withdrawals are new, and how long to wait
    /// before asking again - the server's pace, doubled after each failure up to a minute.</summary>
    public sealed class PaFeed
    {
        /// <summary>The pace before the server has named one.</summary>
        public const float DefaultPollSeconds = 10f;
        public const float MinPollSeconds = 2f;
        /// <summary>The longest wait after failures (unless the server's own pace is longer).</summary>
        public const float MaxBackoffSeconds = 60f;

        readonly HashSet<int> accepted = new HashSet<int>();
        readonly HashSet<int> withdrawn = new HashSet<int>();
        float pollSeconds = DefaultPollSeconds;
        int failures;

        /// <summary>The tag of the last full answer, sent back as If-None-Match.</summary>
        public string ETag { get; set; }

        /// <summary>Seconds until the next poll.</summary>
        public float NextDelay => Math.Max(pollSeconds, Backoff.Doubled(pollSeconds, failures, MaxBackoffSeconds));

        /// <summary>The query string for the player's scene ("?scene=gym"), or "" with no scene.</summary>
        public string Query(string sceneKey) =>
            string.IsNullOrEmpty(sceneKey) ? "" : "?scene=" + Uri.EscapeDataString(sceneKey);

        /// <summary>A poll went wrong (or could not be made): the next waits longer.</summary>
        public void Failed() => failures++;

        /// <summary>The server had nothing new (304).</summary>
        public void NotModified() => failures = 0;

        /// <summary>A full answer: takes the server's pace and returns, in the server's order, the live
        /// announcements for everyone or for <paramref name="sceneKey"/> that this feed has not handed out yet.
        /// One meant for another scene stays unseen until the player is there.</summary>
        public List<PaItem> Accept(PaFeedResponse response, string sceneKey)
        {
            failures = 0;
            var fresh = new List<PaItem>();
            if (response == null) return fresh;
            if (response.pollSeconds > 0) pollSeconds = Math.Max(MinPollSeconds, response.pollSeconds);
            var cancelled = new HashSet<int>(response.cancelled ?? Array.Empty<int>());
            foreach (PaItem item in response.items ?? Array.Empty<PaItem>())
            {
                if (item == null || cancelled.Contains(item.id) || withdrawn.Contains(item.id)) continue;
                if (!ForAudience(item.audience, sceneKey)) continue;
                if (accepted.Add(item.id)) fresh.Add(item);
            }
            return fresh;
        }

        /// <summary>The withdrawn ids this feed has not reported before.</summary>
        public List<int> NewCancellations(PaFeedResponse response)
        {
            var fresh = new List<int>();
            foreach (int id in response?.cancelled ?? Array.Empty<int>())
                if (withdrawn.Add(id)) fresh.Add(id);
            return fresh;
        }

        static bool ForAudience(string audience, string sceneKey) =>
            string.IsNullOrEmpty(audience) || audience == "all" || (!string.IsNullOrEmpty(sceneKey) && audience == sceneKey);
    }
}
