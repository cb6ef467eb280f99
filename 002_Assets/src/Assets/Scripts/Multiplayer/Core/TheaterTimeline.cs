using System;
using System.Globalization;
using System.Linq;

namespace Eltedor.Multiplayer.Core
{
    /// <summary>
    /// The client's copy of the theater channel's live programme: the last accepted answer of
    /// GET /api/game/theater, the server clock's offset from this machine's, the ETag to ask with, and
    /// how long to wait before asking again (the server's poll interval, doubled after each failed poll).
    /// </summary>
    public sealed class TheaterTimeline
    {
        /// <summary>The poll interval when the server names none.</summary>
        const float DefaultPollSeconds = 15f;
        const float MinPollSeconds = 5f;
        const float MaxPollSeconds = 300f;
        /// <summary>The longest wait after failed polls.</summary>
        const float MaxBackoffSeconds = 120f;

        TheaterSegment[] segments = new TheaterSegment[0];
        DateTime answeredAt = DateTime.MinValue;
        float pollSeconds = DefaultPollSeconds;
        int failures;

        /// <summary>The ETag of the accepted answer, sent back as If-None-Match.</summary>
        public string ETag { get; set; }

        /// <summary>Seconds until the next poll.</summary>
        public float NextDelay { get; private set; } = DefaultPollSeconds;

        /// <summary>The server's clock minus this machine's, as of the last answer.</summary>
        public TimeSpan Skew { get; private set; }

        /// <summary>True while the accepted answer has any showing.</summary>
        public bool HasProgramme => segments.Length > 0;

        /// <summary>A local UTC instant on the server's clock.</summary>
        public DateTime ServerNow(DateTime utcNow) => utcNow + Skew;

        /// <summary>A poll got no answer (or no client to ask with): back off.</summary>
        public void Failed()
        {
            failures++;
            NextDelay = Backoff.Doubled(pollSeconds, failures, MaxBackoffSeconds);
        }

        /// <summary>The server answered 304: the programme held is still the programme.</summary>
        public void NotModified() => Answered();

        /// <summary>
        /// Takes an answer received at <paramref name="utcNow"/>. An answer older than the one held (its server
        /// time is earlier) is dropped whole; any other sets the clock skew and the poll interval. Either way the
        /// server answered, so the back-off ends. Returns true when the programme changed, false for a stale
        /// answer or one with the same programme.
        /// </summary>
        public bool Accept(TheaterTimelineResponse response, DateTime utcNow)
        {
            if (response == null) return false;
            bool dated = DateTime.TryParse(response.now, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var serverNow);
            if (dated && serverNow < answeredAt)
            {
                Answered();
                return false;
            }

            if (response.pollSeconds > 0)
                pollSeconds = Math.Max(MinPollSeconds, Math.Min(MaxPollSeconds, response.pollSeconds));
            Answered();
            if (dated)
            {
                answeredAt = serverNow;
                Skew = serverNow - utcNow;
            }

            // by start; OrderBy is stable, so overlapping showings keep the server's order
            var sorted = (response.segments ?? new TheaterSegment[0]).Where(s => s != null).OrderBy(s => s.Start).ToArray();

            if (SameProgramme(sorted, segments)) return false;
            segments = sorted;
            return true;
        }

        /// <summary>The showing on air at <paramref name="serverNow"/> (the latest to start, where showings
        /// overlap) and the video position it wants then; null and 0 between showings.</summary>
        public TheaterSegment Locate(DateTime serverNow, out double want)
        {
            for (int i = segments.Length - 1; i >= 0; i--)
            {
                var segment = segments[i];
                if (segment.Start <= serverNow && serverNow < segment.End)
                {
                    want = segment.at + (serverNow - segment.Start).TotalSeconds;
                    return segment;
                }
            }
            want = 0d;
            return null;
        }

        /// <summary>The first showing to start after <paramref name="serverTime"/>, or null.</summary>
        public TheaterSegment Next(DateTime serverTime)
        {
            foreach (var segment in segments)
                if (segment.Start > serverTime) return segment;
            return null;
        }

        /// <summary>True when both are the same showing: the same video in the same slot, started at the same
        /// time from the same offset (its end may have moved).</summary>
        public static bool SameShowing(TheaterSegment a, TheaterSegment b)
        {
            if (a == null || b == null) return a == b;
            return a.videoId == b.videoId && a.slotId == b.slotId && a.Start == b.Start && a.at == b.at;
        }

        void Answered()
        {
            failures = 0;
            NextDelay = pollSeconds;
        }

        static bool SameProgramme(TheaterSegment[] a, TheaterSegment[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
            {
                var x = a[i];
                var y = b[i];
                if (!SameShowing(x, y) || x.End != y.End || x.title != y.title || x.live != y.live
                    || x.isShort != y.isShort || x.fallbackUrl != y.fallbackUrl)
                    return false;
            }
            return true;
        }
    }
}
