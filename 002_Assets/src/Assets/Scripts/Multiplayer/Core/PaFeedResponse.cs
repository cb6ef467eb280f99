using System;

namespace Eltedor.Multiplayer.Core
{
    /// <summary>One admin announcement: its text, who it is for, and an id for its voice clip.</summary>
    [Serializable]
    public sealed class PaItem
    {
        public int id;
        public string text = "";
        /// <summary>"all", or the scene key the announcement is for.</summary>
        public string audience = "all";
    }

    /// <summary>The reply of GET /api/game/pa: the live announcements, the ids withdrawn,
    /// and how long the server would like the client to wait before asking again.</summary>
    [Serializable]
    public sealed class PaFeedResponse
    {
        public PaItem[] items = new PaItem[0];
        public int[] cancelled = new int[0];
        public int pollSeconds;
    }
}
