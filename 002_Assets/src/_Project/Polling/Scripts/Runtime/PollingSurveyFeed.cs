/*
 * Mirrors the survey back-end into the kiosk's PollingConfig while PollingScene is the
 * single-loaded scene, and sends local votes back. Hook subscribes before the first scene loads,
 * and OnSceneLoaded starts a cancellable Loop. Each pass of the loop polls, then waits 5 seconds
 * after a success or 15 after a failure, unless PollNow completes the wake task first. Each poll
 * rebuilds the live poll list only when ids, texts or options differ, then copies vote counts and
 * the viewer's own choice into PollingVoteStore. Poll ids with a vote in flight sit in sending, so
 * polls leave their optimistic tallies alone until the request ends.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Eltedor.Multiplayer;
using Eltedor.Theater;
using Eltedor.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Eltedor.Polling
{
    /// <summary>
    /// Feeds the voting &amp; events kiosk from the survey back-end: the question list comes from
    /// the survey feed and votes are sent through the API client.
    ///
    /// <para>Live polls replace whatever <see cref="PollingConfig"/> currently lists, but only
    /// while the PollingScene is loaded.</para>
    /// </summary>
    public static class PollingSurveyFeed
    {
        public const string SceneName = "PollingScene";

        public const float PollSeconds = 5f;
        private const float ErrorPollSeconds = 15f;

        private static CancellationTokenSource cts;
        private static TaskCompletionSource<bool> wake;
        private static PollingConfig config;

        /// <summary>Switch for running without the back-end.</summary>
        private static bool Offline => false;

        public static int    Polls     { get; private set; }
        public static string LastError { get; private set; }
        public static int    VotesSent { get; private set; }

        /// <summary>
        /// Runs before Hook at each play start, so a loop, live list or counters left over from the
        /// previous run are dropped first. Removing the sceneLoaded and quitting handlers here
        /// keeps Hook from adding them twice.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            cts?.Cancel();
            cts = null;
            wake = null;
            config?.SetLive(null);
            config = null;
            sending.Clear();
            Polls = VotesSent = 0;
            LastError = null;
            SceneManager.sceneLoaded -= OnSceneLoaded;
            Application.quitting -= Stop;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Hook()
        {
            if (Application.isBatchMode) return; // dedicated server; no UI

            SceneManager.sceneLoaded += OnSceneLoaded;
            Application.quitting += Stop;
            PollingVoteStore.LocalVoteCast += OnLocalVote;
            // The active scene is handled as a single load. OnSceneLoaded calls Stop before
            // starting a loop, so if sceneLoaded also fires for this scene, the second loop
            // replaces the first instead of running beside it.
            OnSceneLoaded(SceneManager.GetActiveScene(), LoadSceneMode.Single);
        }

        /// <summary>Force an immediate poll (e.g. when the kiosk opens).</summary>
        public static void PollNow() => wake?.TrySetResult(true);

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Additive loads are ignored, so scenes layered on top of PollingScene neither stop
            // nor restart polling.
            if (mode != LoadSceneMode.Single) return;

            if (scene.name != SceneName || Offline)
            {
                Stop();
                return;
            }

            var kiosk = UnityEngine.Object.FindAnyObjectByType<PollingKioskScreen>(FindObjectsInactive.Include);
            // Include also finds a kiosk that is inactive. If no kiosk is found, the config from
            // an earlier load is kept; with neither, no loop starts.
            config = kiosk != null ? kiosk.Config : config;
            if (config == null) return;

            Stop();
            cts = new CancellationTokenSource();
            _ = Loop(cts.Token);
        }

        private static void Stop()
        {
            cts?.Cancel();
            cts = null;
        }

        private static async Task Loop(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                bool ok = await PollOnce(ct);

                // Each wait gets a fresh completion source, because a source that is already
                // completed would end every later wait at once.
                wake = new TaskCompletionSource<bool>();
                try
                {
                    // WhenAny returns as soon as the delay ends, the token cancels it, or PollNow
                    // fires; after a cancel, the while check ends the loop.
                    await Task.WhenAny(Task.Delay(TimeSpan.FromSeconds(ok ? PollSeconds : ErrorPollSeconds), ct), wake.Task);
                }
                catch (OperationCanceledException) { break; }
            }
        }

        private static async Task<bool> PollOnce(CancellationToken ct)
        {
            // Having no client counts as a failure, so the next try waits 15 seconds.
            var client = Eltedor.Theater.TheaterProgrammeFeed.Client();
            if (client == null) return false;

            try
            {
                Polls++;
                var feed = await client.GetSurveyAsync(Eltedor.Theater.TheaterProgrammeFeed.ViewerId, ct);
                // A result that arrives after Stop, or after config has been cleared, is thrown
                // away instead of applied.
                if (ct.IsCancellationRequested || config == null) return false;

                LastError = null;
                // A null question list counts as empty. Against a non-empty live list, that
                // rebuilds it to nothing.
                Apply(feed.questions ?? Array.Empty<SyraNoApiClient.SurveyQuestion>());
                return true;
            }
            catch (OperationCanceledException) { return false; }
            catch (SyraNoApiException e) { LastError = e.Code; }
            catch (Exception e)
            {
                LastError = e.GetType().Name;
                Debug.LogWarning("[Polling] Survey poll failed: " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Replaces the live list only when the QUESTIONS change - vote counts follow on every poll.
        /// </summary>
        private static void Apply(SyraNoApiClient.SurveyQuestion[] questions)
        {
            // With no live list yet, live is null and the list is always rebuilt.
            var live = config.HasLive ? config.Polls : null;
            if (live == null || !Same(live, questions))
            {
                var polls = new List<Poll>(questions.Length);
                foreach (var q in questions) polls.Add(ToPoll(q));
                config.SetLive(polls);
                // Either Same matched or the list was just rebuilt from questions, so live and
                // questions have the same length and order for the index loop below.
                live = polls;
            }

            // A vote still in flight is not overwritten - the next poll sees the confirmed tally.
            for (int i = 0; i < questions.Length; i++)
                if (!sending.Contains(live[i].id)) ApplyTally(live[i], questions[i]);
        }

        private static void ApplyTally(Poll poll, SyraNoApiClient.SurveyQuestion q)
        {
            // IndexOf gives -1 when mine is null or matches no option key; the ?? "" keeps a null
            // key from reaching IndexOf.
            bool mineChanged = PollingVoteStore.SyncMyVote(poll, Array.IndexOf(poll.optionKeys, q.mine ?? ""));

            var counts = new int[q.options.Length];
            for (int k = 0; k < counts.Length; k++) counts[k] = q.options[k].votes;

            bool tallyChanged = PollingVoteStore.SetLiveTally(poll.id, counts);
            // NotifyChanged is called only when the viewer's own vote changed but the tally did
            // not; a changed tally is left to SetLiveTally's own handling.
            if (!tallyChanged && mineChanged) PollingVoteStore.NotifyChanged(poll.id);
        }

        private static bool Same(List<Poll> polls, SyraNoApiClient.SurveyQuestion[] questions)
        {
            // The check is order-sensitive: the same questions in a different order fail it and
            // cause a full rebuild.
            if (polls.Count != questions.Length) return false;
            for (int i = 0; i < polls.Count; i++)
            {
                var p = polls[i];
                var q = questions[i];
                if (p.id != q.id || p.question != q.question || q.options == null
                    || p.options.Length != q.options.Length) return false;
                for (int k = 0; k < p.options.Length; k++)
                    if (p.options[k] != q.options[k].label || p.optionKeys[k] != q.options[k].key) return false;
            }
            return true;
        }

        private static Poll ToPoll(SyraNoApiClient.SurveyQuestion q)
        {
            int n = q.options?.Length ?? 0;
            // Back-end polls get the Community category, empty sponsor and reward, and zeroed seed
            // votes, so shown counts come only from live tallies.
            var poll = new Poll { id = q.id, category = PollCategory.Community, question = q.question,
                sponsor = "", reward = "", options = new string[n], optionKeys = new string[n], seedVotes = new int[n] };
            for (int i = 0; i < n; i++) { poll.options[i] = q.options[i].label; poll.optionKeys[i] = q.options[i].key; }
            return poll;
        }

        /// <summary>Poll ids with a request already in flight.</summary>
        private static readonly HashSet<string> sending = new();

        /// <summary>
        /// Exceptions in this async void handler are caught inside it. It only acts when the poll
        /// is in the current list and live, the option index is in range, a client exists and a
        /// loop is running.
        /// </summary>
        private static async void OnLocalVote(string pollId, int option)
        {
            var poll = config?.Polls.Find(p => p != null && p.id == pollId);
            var client = Eltedor.Theater.TheaterProgrammeFeed.Client();
            if (Offline || poll == null || !poll.IsLive || option < 0 || option >= poll.optionKeys.Length
                || client == null || cts == null) return; // local-only poll, or no live back-end

            // Uses the running loop's token, so leaving PollingScene cancels a vote that is still
            // in flight.
            var ct = cts.Token;
            sending.Add(pollId);
            try
            {
                var res = await client.VoteSurveyAsync(Eltedor.Theater.TheaterProgrammeFeed.ViewerId, pollId,
                    poll.optionKeys[option], "polling", Application.version, ct);
                // The id is removed before the confirmed tally is applied, so the next poll may
                // update this poll again.
                sending.Remove(pollId);
                VotesSent++;

                // Confirmed tally replaces the optimistic +1.
                if (res?.question?.options != null && res.question.options.Length == poll.options.Length)
                    ApplyTally(poll, res.question);
            }
            catch (OperationCanceledException) { sending.Remove(pollId); }
            catch (Exception e)
            {
                sending.Remove(pollId);
                LastError = e is SyraNoApiException pe ? pe.Code : e.GetType().Name;
                Debug.LogWarning($"[Polling] Vote not sent: {e.Message}");
                ToastController.Post("Couldn't send your vote. Try again in a moment.", 3f);
                // After a failure, an immediate poll replaces the local optimistic count with the
                // server's tally.
                PollNow(); // reconcile against the server immediately
            }
        }
    }
}
