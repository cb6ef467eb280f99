using Eltedor.Multiplayer;
using Eltedor.Multiplayer.Core;
using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Eltedor.Theater
{
    // The live programme feed, polled from the game's API.
    // Hooked before the first scene loads, so the programme is already known when the Theater
    // scene starts; away from the Theater it polls at most every 30 seconds.
    public static class TheaterProgrammeFeed
    {
        const float AwayPollSeconds = 30f;
        const string ViewerPref = "theater.viewer";

        public static TheaterTimeline Timeline { get; private set; } = new TheaterTimeline();

        // Fires whenever a new programme answer is accepted.
        public static event Action Changed;

        // Counters for the profiling matrix: how long a rotation takes to propagate, and what
        // the feed costs when nothing happens.
        public static int Polls { get; private set; }
        public static float LastAnswerAt { get; private set; } = -1f;
        public static string LastError { get; private set; }

        // Points the feed at another API base URL instead of the configured one.
        public static string BaseUrlOverride;

        static CancellationTokenSource cts;
        static TaskCompletionSource<bool> wake;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            cts?.Cancel();
            cts = null;
            wake = null;
            Changed = null;
            BaseUrlOverride = null;
            overrideClient = null;
            fallbackClient = null;
            Timeline = new TheaterTimeline();
            Polls = 0;
            LastAnswerAt = -1f;
            LastError = null;
            SceneManager.sceneLoaded -= OnSceneLoaded;
            Application.quitting -= Stop;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Hook()
        {
            if (Application.isBatchMode) return;
            SceneManager.sceneLoaded += OnSceneLoaded;
            Application.quitting += Stop;
            OnSceneLoaded(SceneManager.GetActiveScene(), LoadSceneMode.Single);
        }

        // The main menu does not start the feed; the first other scene does.
        static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name == "MainMenuScene") return;
            if (cts == null)
            {
                cts = new CancellationTokenSource();
                // deliberately not awaited: the loop surfaces errors itself and ends at Stop
                _ = Loop(cts.Token);
                return;
            }
            // entering the Theater: refresh so its screens start already knowing what is playing
            if (InTheater) PollNow();
        }

        static void Stop()
        {
            cts?.Cancel();
            cts = null;
        }

        static bool InTheater =>
            SceneManager.GetActiveScene().name == "TheaterScene";

        // Ends the current wait so the next poll runs at once. No-op when no wait is in flight.
        public static void PollNow() => wake?.TrySetResult(true);

        // A random id, stable per install.
        public static string ViewerId
        {
            get
            {
                string id = PlayerPrefs.GetString(ViewerPref, "");
                if (string.IsNullOrEmpty(id))
                {
                    id = Guid.NewGuid().ToString("N");
                    PlayerPrefs.SetString(ViewerPref, id);
                    PlayerPrefs.Save();
                }
                return id;
            }
        }

        static SyraNoApiClient overrideClient;
        static string overrideUrl;
        static SyraNoApiClient fallbackClient;

        // The override URL first, then the signed-in account's client, otherwise one built from
        // the multiplayer config.
        public static SyraNoApiClient Client()
        {
            if (!string.IsNullOrEmpty(BaseUrlOverride))
            {
                if (overrideClient == null || overrideUrl != BaseUrlOverride)
                {
                    overrideUrl = BaseUrlOverride;
                    overrideClient = new SyraNoApiClient(BaseUrlOverride, null);
                }
                return overrideClient;
            }
            if (SyraNoAccount.Instance != null && SyraNoAccount.Instance.Api != null)
            {
                return SyraNoAccount.Instance.Api;
            }
            if (fallbackClient == null)
            {
                var config = MultiplayerConfig.Load();
                if (config != null && !string.IsNullOrWhiteSpace(config.apiBaseUrl))
                {
                    fallbackClient = new SyraNoApiClient(config.apiBaseUrl, null);
                }
            }
            return fallbackClient;
        }

        // Loop: ask, then wait out the delay (or wake early on PollNow).
        static async Task Loop(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                await PollOnce(ct);

                float delay = InTheater ? Timeline.NextDelay
                                        : Mathf.Max(AwayPollSeconds, Timeline.NextDelay);
                wake = new TaskCompletionSource<bool>();
                var timer = Task.Delay(TimeSpan.FromSeconds(delay), ct);
                try
                {
                    await Task.WhenAny(timer, wake.Task);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        // One question: a new answer, or unchanged if the ETag still matches. Never throws - a
        // failed poll just keeps the last answer on the air.
        static async Task PollOnce(CancellationToken ct)
        {
            var client = Client();
            if (client == null)
            {
                Timeline.Failed();
                return;
            }
            var timeline = Timeline;
            try
            {
                Polls++;
                var (response, responseEtag) = await client.GetTheaterAsync(timeline.ETag, ct);
                // the timeline was replaced while the request was out: drop the answer
                if (ct.IsCancellationRequested || timeline != Timeline) return;

                LastError = null;
                LastAnswerAt = Time.realtimeSinceStartup;
                if (response == null)
                {
                    timeline.NotModified();
                    return;
                }
                if (!timeline.Accept(response, DateTime.UtcNow)) return;

                timeline.ETag = responseEtag;
                Changed?.Invoke();
            }
            catch (OperationCanceledException) { }
            catch (SyraNoApiException error)
            {
                LastError = error.Code;
                timeline.Failed();
            }
            catch (Exception error)
            {
                LastError = error.GetType().Name;
                timeline.Failed();
                Debug.LogWarning($"[Theater] Programme poll failed: {error.Message}");
            }
        }

        // Reports seconds watched of a video, clamped to 1-120 per report.
        public static async void ReportWatch(string videoId, int seconds)
        {
            var client = Client();
            if (client == null || string.IsNullOrEmpty(videoId) || seconds <= 0 || cts == null) return;
            try
            {
                await client.PostTheaterWatchAsync(ViewerId, videoId, Mathf.Clamp(seconds, 1, 120), cts.Token);
            }
            catch (Exception)
            {
                // counting shows are best-effort by definition
            }
        }
    }
}
