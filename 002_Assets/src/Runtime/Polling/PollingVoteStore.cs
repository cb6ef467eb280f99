using System;
using System.Collections.Generic;
using UnityEngine;

namespace Eltedor.Polling
{
    // Static vote store for placed polls; each poll id counts as its own question.
    //
    // A player only remembers their own vote locally. Tallies pushed by the host (SetLiveTally)
    // win for display; when none has arrived the tally is the configured vote bases
    // (Poll.seedVotes) plus the player's own marker.
    public static class PollingVoteStore
    {
        private const string KeyPrefix = "cb.poll.vote.";

        public static event Action<string> Changed;

        // Fires only for THIS player's own fresh vote (Cast).
        public static event Action<string, int> LocalVoteCast;

        // Host-pushed true tallies, by poll id. Cleared on startup.
        private static readonly Dictionary<string, int[]> liveTallies = new Dictionary<string, int[]>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            liveTallies.Clear();
            Changed = null;
            LocalVoteCast = null;
        }

        public static bool HasLiveTally(string pollId) => pollId != null && liveTallies.ContainsKey(pollId);

        // Host push. Returns true when the shown tally changed (Changed has then fired).
        public static bool SetLiveTally(string pollId, int[] counts)
        {
            if (string.IsNullOrEmpty(pollId) || counts == null) return false;
            if (liveTallies.TryGetValue(pollId, out var cur) && SameCounts(cur, counts)) return false;
            liveTallies[pollId] = (int[])counts.Clone();   // clone: the broadcast array may be shared
            Changed?.Invoke(pollId);
            return true;
        }

        public static void NotifyChanged(string pollId) => Changed?.Invoke(pollId);

        private static bool SameCounts(int[] a, int[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        // Index of THIS player's vote for the poll, or -1 if abstained / removed.
        public static int MyVote(Poll poll)
        {
            if (poll == null || string.IsNullOrEmpty(poll.id)) return -1;
            int v = PlayerPrefs.GetInt(KeyPrefix + poll.id, -1);
            return poll.options != null && v >= 0 && v < poll.options.Length ? v : -1;
        }

        // Adopt the vote the host reports for this player; a negative option clears it.
        public static bool SyncMyVote(Poll poll, int option)
        {
            if (poll == null || string.IsNullOrEmpty(poll.id) || MyVote(poll) == option) return false;
            if (option < 0) PlayerPrefs.DeleteKey(KeyPrefix + poll.id);
            else PlayerPrefs.SetInt(KeyPrefix + poll.id, option);
            PlayerPrefs.Save();
            return true;
        }

        public static void Cast(Poll poll, int option)
        {
            if (poll == null || poll.options == null || option < 0 || option >= poll.options.Length) return;
            int before = MyVote(poll);
            PlayerPrefs.SetInt(KeyPrefix + poll.id, option);
            PlayerPrefs.Save();
            // Optimistic: move this player's vote in the displayed live tally right away.
            if (poll.id != null && liveTallies.TryGetValue(poll.id, out var t))
                liveTallies[poll.id] = Move(t, before, option);
            LocalVoteCast?.Invoke(poll.id, option);
            Changed?.Invoke(poll.id);
        }

        // Per-player stance change on a poll with live voters: move one vote from → to.
        public static int[] Move(int[] tally, int from, int to)
        {
            var c = (int[])(tally ?? System.Array.Empty<int>()).Clone();
            if (from == to) return c;
            if (from >= 0 && from < c.Length && c[from] > 0) c[from]--;   // from==-1 (abstain): no removal
            if (to >= 0 && to < c.Length) c[to]++;
            return c;
        }

        // Full tally for the display. A host-pushed tally of matching length wins; otherwise counts
        // are configured vote bases (Poll.seedVotes) plus this player's own marker.
        public static int[] Tally(Poll poll)
        {
            int n = poll?.options?.Length ?? 0;
            if (poll != null && poll.id != null && liveTallies.TryGetValue(poll.id, out var live) && live.Length == n)
                return (int[])live.Clone();
            return Tally(poll?.seedVotes, n, MyVote(poll));
        }

        // Pure seed+own tally (no store state).
        public static int[] Tally(int[] seed, int optionCount, int myVote)
        {
            int n = Mathf.Max(0, optionCount);
            var counts = new int[n];
            for (int i = 0; i < n; i++) counts[i] = seed != null && i < seed.Length ? Mathf.Max(0, seed[i]) : 0;
            if (myVote >= 0 && myVote < n) counts[myVote]++;
            return counts;
        }

        public static float[] Shares(int[] tally)
        {
            var shares = new float[tally != null ? tally.Length : 0];
            int total = 0;
            foreach (var c in tally ?? System.Array.Empty<int>()) total += c;
            for (int i = 0; i < shares.Length && total > 0; i++) shares[i] = tally[i] / (float)total;
            return shares;
        }

        // Shares as whole percents that sum to 100 (largest-remainder rounding) — the bar readout.
        public static int[] Percentages(int[] tally)
        {
            var shares = Shares(tally);
            var pct = new int[shares.Length];
            if (shares.Length == 0) return pct;
            float sum = 0f;
            foreach (var s in shares) sum += s;
            if (sum <= 0f) return pct;
            int floorSum = 0;
            var remainder = new float[shares.Length];
            for (int i = 0; i < shares.Length; i++)
            {
                float raw = shares[i] * 100f;
                pct[i] = Mathf.FloorToInt(raw);
                remainder[i] = raw - pct[i];
                floorSum += pct[i];
            }
            while (floorSum < 100)
            {
                int best = 0;
                for (int i = 1; i < remainder.Length; i++) if (remainder[i] > remainder[best]) best = i;
                pct[best]++;
                remainder[best] = -1f;
                floorSum++;
            }
            return pct;
        }

        public static int Total(int[] tally)
        {
            int t = 0;
            foreach (var c in tally ?? System.Array.Empty<int>()) t += c;
            return t;
        }
    }
}
