using System;
using System.Globalization;

namespace Eltedor.Multiplayer.Core
{
    /// <summary>One showing on the theater channel: a video played from <c>at</c> seconds
    /// between <c>start</c> and <c>end</c> on the server's clock.</summary>
    [Serializable]
    public sealed class TheaterSegment
    {
        public string videoId = "";
        public string title = "";
        public bool live;
        public bool isShort;
        public long slotId;
        public string fallbackUrl = "";
        public double at;
        public string start = "";
        public string end = "";

        public DateTime Start => Parse(start);
        public DateTime End => Parse(end);

        static DateTime Parse(string iso)
            => DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var at)
                ? at : DateTime.MinValue;
    }

    /// <summary>The reply of GET /api/game/theater: the server's clock and the programme.</summary>
    [Serializable]
    public sealed class TheaterTimelineResponse
    {
        public string now = "";
        public TheaterSegment[] segments = new TheaterSegment[0];
        public int pollSeconds;
    }
}
