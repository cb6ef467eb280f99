/*
 * Downloads an audio clip from a URL in a coroutine started on the shared resource updater. It
 * attaches the clip to an AudioSource on a hidden, scene-persistent GameObject and reports
 * playback through callbacks. Load stores the handlers and flags and starts LoadRoutine. Play and
 * Pause called during a download only record an intent in pendingPlay or pendingPause, which
 * LoadRoutine applies once the clip is set. The updater calls Tick each LateUpdate, passing
 * changes in playing, finished, time or length to the playback-state handler, and Destroy sets a
 * flag that halts any running load and releases the audio objects.
 */
namespace GarveBex.Support {
    using UnityEngine;
    using UnityEngine.Networking; // UnityWebRequest and DownloadHandlerAudioClip
    using System;
    public class AudioPlayer : MediaResource {
        /// <summary>Player event delegate</summary>
        public delegate void SizeChangedHandler(int requestId, int width, int height);
        /// <summary>Player event delegate</summary>
        public delegate void PlaybackStateHandler(int requestId, bool playing, bool finished, double position, double duration);
        /// <summary>Player event delegate</summary>
        public delegate void MessageHandler(int requestId, string message);
        /// <summary>Player event delegate</summary>
        public delegate void ErrorHandler(int requestId, string error, int code);
        /// <summary>
        /// Slack in seconds for detecting the end: a stopped source whose time is within this much
        /// of the clip length counts as finished.
        /// </summary>
        private static float endTolerance = 0.05f;

        /// <summary>
        /// Set by Destroy; LoadRoutine checks it both before starting and after the download, so a
        /// request that completes after destruction touches nothing.
        /// </summary>
        private bool destroyed = false;

        public System.Func<UnityEngine.Camera> cameraProvider;
        private PlaybackStateHandler playbackStateHandler;
        private MessageHandler messageHandler;
        private ErrorHandler errorHandler;
        private string url;

        internal AudioType audioType;
        internal AudioClip audioClip;
        private AudioSource audioSource;
        private GameObject audioObject;
        /// <summary>
        /// True from Load until LoadRoutine either installs a clip or reports an error; while it is
        /// set, Play and Pause only record pending intents.
        /// </summary>
        private bool loading = false;
        private bool finished = false;
        private float maxLength = 0;
        private float maxTime = 0;
        private bool autoPlay = true;
        private bool pendingPlay = false;
        private bool pendingPause = false;
        /// <summary>
        /// Values last sent to the playback-state handler, compared in Tick so the handler runs
        /// only on a change; lastRequestId starts at -1 so it differs from any id Tick accepts on
        /// the first report.
        /// </summary>
        private bool lastPlaying = false;
        private bool lastFinished = false;
        private float lastTime = 0;
        private float lastLength = 0;
        private int lastRequestId = -1;
        /// <summary>
        /// Set by LoadRoutine when a clip is installed; Tick reports nothing while it is 0 or less.
        /// </summary>
        internal int currentRequestId = 0;
        internal bool loop;

        public AudioPlayer(int resourceId) : base(resourceId) {}

        /// <summary>
        /// Skipped entirely once finished is set, so after the end is reported no further updates
        /// arrive until LoadRoutine clears finished on the next successful load. Example: with a 10
        /// s clip and a stopped source at 9.96 s, 9.96 &gt;= 9.95, so finished becomes true and
        /// that final state is reported once.
        /// </summary>
        protected override void Tick(double deltaTime) {
            if (!finished && audioSource != null && audioClip != null && currentRequestId > 0 && playbackStateHandler != null) {
                float length = audioClip.length;
                float time = audioSource.time;
                bool playing = audioSource.isPlaying;
                if (length > maxLength)
                    maxLength = length;
                if (time > maxTime)
                    maxTime = time;
                if (!playing && time >= (length - endTolerance))
                    finished = true;
                // The source time advances every frame while playing, so during playback the
                // handler fires each frame and goes quiet once the state stops changing.
                if (lastRequestId != currentRequestId || lastPlaying != playing || lastFinished != finished || lastTime != time || lastLength != length) {
                    lastRequestId = currentRequestId;
                    lastPlaying = playing;
                    lastFinished = finished;
                    lastTime = time;
                    lastLength = length;
                    playbackStateHandler(currentRequestId, playing, finished, time, length);
                }
            }
        }

        internal int requestCounter = 0;

        /// <summary>
        /// Increments before returning, so the ids it hands out start at 1.
        /// </summary>
        internal int NextRequestId() {
            requestCounter = requestCounter + 1;
            return requestCounter;
        }

        /// <summary>
        /// Each call replaces the handlers, URL and autoPlay flag and starts a new coroutine on the
        /// shared updater; requestCounter is passed as it stands, and that value is the id later
        /// given to the handlers.
        /// </summary>
        public void Load(string url, bool autoPlay, PlaybackStateHandler playbackStateHandler = null, MessageHandler messageHandler = null, ErrorHandler errorHandler = null) {
            this.playbackStateHandler = playbackStateHandler;
            this.messageHandler = messageHandler;
            this.errorHandler = errorHandler;
            this.url = url;
            this.autoPlay = autoPlay;
            loading = true;
            Instances.StartCoroutine(LoadRoutine(requestCounter));
        }

        /// <summary>Plays the current audio.</summary>
        public void Play() {
            // During a download the request is stored and any pending pause dropped, so whichever
            // of Play or Pause comes last wins. Otherwise playback starts only when a clip is
            // attached and not already playing.
            if (loading) {
                pendingPause = false;
                pendingPlay = true;
            }
            else if (audioSource != null && audioClip != null && !audioSource.isPlaying) {
                pendingPause = false;
                pendingPlay = false;
                audioSource.Play();
            }
        }

        /// <summary>Pauses the current audio.</summary>
        public void Pause() {
            // Mirrors Play: during a download it replaces any pending play with a pending pause;
            // otherwise it pauses only a source that is playing.
            if (loading) {
                pendingPlay = false;
                pendingPause = true;
            }
            else if (audioSource != null && audioSource.isPlaying) {
                pendingPause = false;
                pendingPlay = false;
                audioSource.Pause();
            }
        }

        /// <summary>Set the audio player settings.</summary>
        /// <param name="volume">The volume.</param>
        /// <param name="panStereo">The pan stereo.</param>
        public void SetSettings(double volume, double panStereo) {
            // Has no effect before the first clip is installed, and each successful load resets
            // volume to 1 and pan to 0, so settings must be applied again after loading.
            if (audioSource != null) {
                audioSource.volume = (float)volume;
                audioSource.panStereo = (float)panStereo;
            }
        }

        /// <summary>
        /// Every failure path clears loading and reports through the error handler with the given
        /// id; the success path swaps in the new clip and then resolves any pending play or pause.
        /// </summary>
        private System.Collections.IEnumerator LoadRoutine(int requestId) {
            if (destroyed) {
                loading = false;
            }
            else {
                if (!String.IsNullOrEmpty(url)) {
                    if (url != null) {
                        using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(url, audioType)) {
                            yield return request.SendWebRequest();
                            // Destroy may have run while the request was in flight; leaving here
                            // skips all work on the released objects.
                            if (destroyed) {
                                yield break;
                            }
                            if (request.isHttpError || request.isNetworkError) {
                                loading = false;
                                errorHandler?.Invoke(requestId, "Failed to load audio: " + request.error, ErrorLoadFailed);
                            }
                            else {
                                // The previous clip is detached from the source before being
                                // destroyed, so the source never holds a destroyed clip.
                                if (audioClip != null) {
                                    if (audioSource != null) {
                                        if (audioSource.clip == audioClip) {
                                            audioSource.clip = null;
                                        }
                                    }
                                    UnityEngine.Object.Destroy(audioClip);
                                    audioClip = null;
                                }
                                audioClip = DownloadHandlerAudioClip.GetContent(request);
                                if (audioClip != null) {
                                    loading = false;
                                    finished = false;
                                    currentRequestId = requestId;
                                    // The GameObject and AudioSource are created once and reused
                                    // by later loads; the object is hidden from the hierarchy and
                                    // survives scene loads.
                                    if (audioObject == null) {
                                        audioObject = new GameObject("Beldenix Video Audio " + resourceId);
                                        audioObject.hideFlags = HideFlags.HideInHierarchy;
                                        UnityEngine.Object.DontDestroyOnLoad(audioObject);
                                    }
                                    if (audioSource == null) {
                                        audioSource = audioObject.AddComponent(typeof(AudioSource)) as AudioSource;
                                    }
                                    // Each load rewinds to the start, resets pitch, volume and
                                    // pan, and applies the current loop flag.
                                    audioSource.clip = audioClip;
                                    audioSource.time = 0;
                                    audioSource.panStereo = 0;
                                    audioSource.pitch = 1;
                                    audioSource.volume = 1;
                                    audioSource.loop = loop;
                                    // Example: with autoPlay true and Pause called during the
                                    // download, pendingPlay stays false and the clip is not
                                    // started; with autoPlay false and Play called during the
                                    // download, pendingPlay is already true and the clip starts.
                                    if (autoPlay && !pendingPause) {
                                        pendingPlay = true;
                                    }
                                    if (pendingPlay && audioSource != null && !audioSource.isPlaying) {
                                        pendingPlay = false;
                                        audioSource.Play();
                                    }
                                    else if (pendingPause && audioSource != null && audioSource.isPlaying) {
                                        pendingPause = false;
                                        audioSource.Pause();
                                    }
                                }
                                else {
                                    loading = false;
                                    errorHandler?.Invoke(requestId, "Failed to load audio: invalid data", ErrorInvalidData);
                                }
                            }
                        }
                    }
                    else {
                        loading = false;
                        errorHandler?.Invoke(requestId, "Failed to play audio: invalid url", ErrorLoadFailed);
                    }
                }
                else {
                    loading = false;
                    errorHandler?.Invoke(requestId, "Response has no url for the Audio Player", ErrorLoadFailed);
                }
            }
        }

        /// <summary>
        /// Repeated calls return at once. Unregistering drops the player from the updater's
        /// following passes, and clearing the handlers stops any further callbacks.
        /// </summary>
        public void Destroy() {
            if (destroyed)
                return;
            destroyed = true;
            Instances.Unregister(this);
            if (audioSource != null) {
                UnityEngine.Object.Destroy(audioSource);
                audioSource = null;
            }
            if (audioObject != null) {
                UnityEngine.Object.Destroy(audioObject);
                audioObject = null;
            }
            errorHandler = null;
            playbackStateHandler = null;
            messageHandler = null;
        }
    }
}
