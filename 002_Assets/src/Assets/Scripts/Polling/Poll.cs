using System;

namespace Eltedor.Polling
{
    // One question on the kiosks: its answers, the back-end's key for each answer, and the vote
    // bases shown before any live tally arrives. Authored in PollingConfig, or built from the
    // survey feed while the PollingScene is loaded.
    [Serializable]
    public sealed class Poll
    {
        public string id;
        public PollCategory category;
        public string question;
        public string sponsor = "";
        public string reward = "";
        public string[] options = Array.Empty<string>();

        // The survey back-end's key per option, same order as options. Empty for a local-only poll.
        public string[] optionKeys = Array.Empty<string>();

        // Votes counted before this player's own (one per option).
        public int[] seedVotes = Array.Empty<int>();

        // Known to the survey back-end: every option has its key, so a vote can be sent.
        public bool IsLive => options != null && options.Length > 0
                              && optionKeys != null && optionKeys.Length == options.Length;
    }
}
