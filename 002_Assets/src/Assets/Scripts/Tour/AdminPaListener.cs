/*
 * Runs a polling loop on a coroutine that waits frame by frame for each async poll, then sleeps
 * for whatever delay the current PaFeed reports. Each poll chooses an API client, either the test
 * override or the signed-in account's, and asks for the active scene's feed with the stored ETag.
 * It applies retractions before playing new items through the bound announcer. Bind must supply
 * the announcer before polling can succeed; until then every poll records a failure. Downloaded
 * voice clips go into a bounded queue so old ones can be destroyed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Eltedor.Multiplayer;
using Eltedor.Multiplayer.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Eltedor.Tour
{
    /// <summary>
    /// Polls the server for admin announcements and plays them through
    /// the tour's announcer, with its chime, so they share its sequencing.
    /// </summary>
    public sealed class AdminPaListener : MonoBehaviour
    {
        /// <summary>
        /// Set by EditMode tests to point the client at a local fixture
        /// server. Production reads the signed-in account.
        /// </summary>
        public static string BaseUrlOverride;

        /// <summary>
        /// Cap on retained voice clips: when a seventh clip is enqueued the count reaches 7, which
        /// is over 6, so the oldest is dequeued and destroyed unless the announcer still lists it
        /// as its last voice.
        /// </summary>
        private const int KeptClips = 6;

        /// <summary>The active listener.</summary>
        public static AdminPaListener Instance { get; private set; }

        /// <summary>Starts the feed over and restarts polling.</summary>
        public void ResetFeed()
        {
            // A poll already in flight captured the previous feed and keeps updating that object,
            // not this new one.
            Feed = new PaFeed();
            if (loop != null)
            {
                // Stopping the old coroutine keeps two loops from polling side by side.
                StopCoroutine(loop);
            }
            loop = StartCoroutine(Loop());
        }

        private PaAnnouncer pa;
        private AudioClip chime;
        private float chimeLead = 1.15f;
        private readonly Queue<AudioClip> clips = new();

        private SyraNoApiClient overrideClient;
        private string overrideUrl;

        private Coroutine loop;
        private readonly CancellationTokenSource cts = new();

        public PaFeed Feed { get; private set; } = new();

        /// <summary>Number of polls made.</summary>
        public int Polls { get; private set; }

        public int Received { get; private set; }

        public string LastError { get; private set; }

        private void Awake()
        {
            // A duplicate removes only this component, not its GameObject.
            if (Instance != null && Instance != this)
            {
                Destroy(this);
                return;
            }
            Instance = this;
        }

        /// <summary>
        /// Without a script the chime stays null and the lead keeps its 1.15 second default.
        /// </summary>
        internal void Bind(PaAnnouncer announcer, TourScript script)
        {
            pa = announcer;
            if (script != null)
            {
                chime = script.chime;
                chimeLead = script.chimeLead;
            }
        }

        private void Start() => loop = StartCoroutine(Loop());

        private void OnDestroy()
        {
            // Cancelling ends pending awaits with OperationCanceledException, which PollOnce
            // catches.
            cts.Cancel();
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private IEnumerator Loop()
        {
            while (true)
            {
                Task poll = PollOnce(cts.Token);
                // A coroutine cannot await a Task, so it checks once per frame. PollOnce catches
                // its own exceptions.
                while (!poll.IsCompleted)
                {
                    yield return null;
                }
                // Realtime waiting keeps polling going while Time.timeScale is zero.
                yield return new WaitForSecondsRealtime(Feed.NextDelay);
            }
        }

        private SyraNoApiClient Client()
        {
            if (!string.IsNullOrEmpty(BaseUrlOverride))
            {
                // The override client is rebuilt only when the override URL changes between polls.
                if (overrideClient == null || overrideUrl != BaseUrlOverride)
                {
                    overrideUrl = BaseUrlOverride;
                    overrideClient = new SyraNoApiClient(BaseUrlOverride, null);
                }
                return overrideClient;
            }
            // With no account this returns null, and the poll is recorded as failed.
            return SyraNoAccount.Instance != null ? SyraNoAccount.Instance.Api : null;
        }

        private async Task PollOnce(CancellationToken ct)
        {
            SyraNoApiClient api = Client();
            if (api == null || pa == null)
            {
                Feed.Failed();
                return;
            }
            // Local copy so a ResetFeed during the awaits does not mix two feeds' state.
            PaFeed feed = Feed;

            string scene = SceneKeys.ForUnityScene(SceneManager.GetActiveScene().name);
            try
            {
                // Counts only polls that reach the request; early returns above are not counted.
                Polls++;
                (PaFeedResponse response, string tag) = await api.GetPaAsync(feed.Query(scene), feed.ETag, ct);
                LastError = null;
                // A null response means the server reported no change for the sent ETag.
                if (response == null)
                {
                    feed.NotModified();
                    return;
                }
                feed.ETag = tag;
                List<PaItem> fresh = feed.Accept(response, scene);

                // Cancellations before the new bell: retracting a stale
                // request must not cost the genuine one its sequencing.
                foreach (int retracted in feed.NewCancellations(response))
                {
                    pa.CancelAdmin(retracted);
                }

                foreach (PaItem item in fresh)
                {
                    AudioClip voice = null;
                    try
                    {
                        // Only successful downloads are kept. A 404 skips the item entirely with
                        // no caption and no Received count, while any other API error still
                        // announces the text with a null voice.
                        voice = await api.GetPaAudioAsync(item.id, ct);
                        Keep(voice);
                    }
                    catch (SyraNoApiException error) when (error.Status == 404)
                    {
                        continue;
                    }
                    catch (SyraNoApiException error)
                    {
                        UnityEngine.Debug.LogWarning($"[PA] clip {item.id} failed ({error.Code}); caption only.");
                    }
                    Received++;
                    UnityEngine.Debug.Log($"[PA] admin announcement {item.id} ({item.audience}): {item.text}");
                    pa.AnnounceAdmin(item.id, item.text, voice, chime, chimeLead);
                    voice = null; // Keep() holds the reference now.
                }
            }
            catch (OperationCanceledException)
            {
                // Loop stopped.
            }
            catch (SyraNoApiException error)
            {
                // ETag stays unchanged, so the next poll repeats the same conditional request.
                LastError = error.Code;
                feed.Failed();
            }
            catch (Exception error)
            {
                LastError = error.GetType().Name;
                feed.Failed();
                UnityEngine.Debug.LogException(error);
            }
        }

        /// <summary>
        /// Bounds the clips the console holds after they have spoken;
        /// announcements are unbounded over a tournament's life.
        /// </summary>
        private void Keep(AudioClip clip)
        {
            clips.Enqueue(clip);
            while (clips.Count > KeptClips)
            {
                AudioClip old = clips.Dequeue();
                // The clip the announcer last voiced is left alone and only leaves the queue.
                if (old != null && old != pa.LastVoice)
                {
                    Destroy(old);
                }
            }
        }
    }
}
