using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Video;

namespace Eltedor.Theater
{
    /// Drives the cinema's screen: an always-on video player playing a shared programme.
    /// Every client computes the same (film, position) from the clock and the timetable, so a
    /// player who joins halfway in sees the same frame everyone else does. An empty timetable
    /// means no programme rather than a black screen.
    [RequireComponent(typeof(VideoPlayer))]
    public sealed class TheaterScreen : MonoBehaviour
    {
        [SerializeField] private TheaterConfig config;
        [SerializeField] private Renderer screenRenderer;
        [SerializeField] private AudioSource audioSource;
        [SerializeField] private Vector2Int resolution = new Vector2Int(1920, 1080);

        [Tooltip(
            "Brightness of the picture. Above 1 feeds bloom; the post volume's threshold decides how much of the frame glows.")]
        [SerializeField]
        private float pictureIntensity = 1f;

        [SerializeField, ColorUsage(false, true)]
        private Color idleColour = new Color(0.035f, 0.035f, 0.038f);

        [Tooltip(
            "Stream the current film from its URL if its download hasn't finished after this long. Last resort: Media Foundation refused to stream the R2 files on the dev machine (\"Unexpected error code (10)\") while the download played fine.")]
        [SerializeField]
        private float streamFallbackSeconds = 45f;

        private static readonly int EmissionMapId = Shader.PropertyToID("_EmissionMap");
        private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
        private static bool diagnosticsLogged;

        private VideoPlayer player;
        private RenderTexture target;
        private Material material;
        private bool showingVideo;
        private float retryAt = -1f;
        private float nextDriftCheck;
        private float streamFallbackAt = -1f;
        private float nextScheduleCheck;

        private readonly List<string> urls = new List<string>();
        private int playingIndex = -1;
        private bool legacySingleFilm;
        private bool externalControl;
        private bool showingExternal;

        // A YouTube result queued by a vote outranks the timetable and plays from its origin time.
        private bool fallbackMode;
        private DateTime fallbackOriginUtc;
        private double fallbackLength;
        private string playingSource;
        private double playingLength;

        [System.Runtime.InteropServices.DllImport("kernel32", CharSet = System.Runtime.InteropServices.CharSet.Unicode,
            SetLastError = true)]
        private static extern IntPtr LoadLibrary(string fileName);

        /// The picture itself, so lights and spill can track it. Null while the screen is idle.
        public RenderTexture Picture => showingVideo || showingExternal ? target : null;

        public bool IsShowingVideo => showingVideo;
        public bool IsPlayingFallback => fallbackMode && showingVideo;
        public bool IsRunningConfigProgramme => !fallbackMode && urls.Count > 0;

        /// The live picture, allocating it if the screen isn't enabled yet.
        public RenderTexture Target
        {
            get { EnsureTarget(); return target; }
        }

        /// Index into the programme's films of the one on screen; -1 while idle.
        public int FilmIndex => playingIndex;

        /// True while the picture comes from the on-device cache rather than streamed.
        public bool PlayingFromCache => playingSource != null
                                        && !playingSource.StartsWith("http", StringComparison.OrdinalIgnoreCase);

        private void Awake() => player = GetComponent<VideoPlayer>();

        private void OnEnable()
        {
            if (screenRenderer != null) material = screenRenderer.material;
            ShowIdle();

            if (Application.isBatchMode) return;
            LogDiagnostics();
            TheaterFilmCache.Finished += OnFilmCached;

            var eventScreen = GetComponent<TheaterYouTubeScreen>();
            externalControl = eventScreen != null && eventScreen.enabled;
            if (!externalControl) StartProgramme();
        }

        private void OnDisable()
        {
            if (player != null)
            {
                player.prepareCompleted -= OnPrepared;
                player.started -= OnStarted;
                player.errorReceived -= OnError;
                player.loopPointReached -= OnFilmEnded;
                player.Stop();
            }

            TheaterFilmCache.Finished -= OnFilmCached;
            showingVideo = false;
            showingExternal = false;
            fallbackMode = false;
            urls.Clear();
            playingIndex = -1;
            playingSource = null;

            if (target != null)
            {
                target.Release();
                Destroy(target);
                target = null;
            }
        }

        private void OnDestroy()
        {
            if (material != null) Destroy(material);
        }

        /// Hands the picture to <see cref="TheaterYouTubeScreen"/> — true swaps the film out for the
        /// event image, false swaps back to idle.
        public void ShowExternal(bool on)
        {
            if (on)
            {
                if (urls.Count > 0) StopVideo();
                EnsureTarget();
                showingExternal = true;
                if (material != null)
                {
                    material.SetTexture(EmissionMapId, target);
                    material.SetColor(EmissionColorId, Color.white * pictureIntensity);
                }
            }
            else if (showingExternal)
            {
                showingExternal = false;
                ShowIdle();
            }
        }

        /// Plays a YouTube result off its URL. A repeat call with the same URL and origin (the
        /// normal once-a-second sync) is ignored; a new origin restarts, so a re-vote lands cleanly.
        public void PlayFallback(string url, DateTime originUtc, double lengthSeconds)
        {
            if (Application.isBatchMode || string.IsNullOrEmpty(url)) return;
            showingExternal = false;

            bool sameResult = fallbackMode && urls.Count == 1 && urls[0] == url
                              && Math.Abs((fallbackOriginUtc - originUtc).TotalSeconds) < 0.5;
            fallbackMode = true;
            fallbackOriginUtc = originUtc;
            fallbackLength = lengthSeconds;
            if (sameResult) return;

            if (player != null) player.Stop();
            retryAt = -1f;
            legacySingleFilm = false;
            urls.Clear();
            urls.Add(url);
            playingIndex = -1;
            playingSource = null;

            EnsureTarget();
            ConfigurePlayer();
            TheaterFilmCache.Prefetch(urls);
            PlayCurrent();
        }

        /// Stops playback and returns the picture to idle — the end of the broadcast, or
        /// somebody else's YouTube video taking priority.
        public void StopVideo()
        {
            if (player != null) player.Stop();
            fallbackMode = false;
            urls.Clear();
            playingIndex = -1;
            playingSource = null;
            retryAt = -1f;
            streamFallbackAt = -1f;

            if (showingVideo) ShowIdle();
        }

        /// Hands the screen back to the config programme — the end of a vote.
        public void RunConfigProgramme()
        {
            if (Application.isBatchMode || IsRunningConfigProgramme) return;
            showingExternal = false;
            StartProgramme();
        }

        private void EnsureTarget()
        {
            if (target == null)
            {
                target = new RenderTexture(resolution.x, resolution.y, 0, RenderTextureFormat.ARGB32,
                    RenderTextureReadWrite.sRGB)
                {
                    name = "TheaterScreen",
                    useMipMap = true,
                    autoGenerateMips = true
                };
                target.anisoLevel = 4;
                target.Create();
            }
        }

        private void StartProgramme()
        {
            retryAt = -1f;
            fallbackMode = false;
            urls.Clear();
            if (config != null) urls.AddRange(config.Urls());
            legacySingleFilm = urls.Count > 0 && !config.HasPlaylist;

            if (urls.Count == 0)
            {
                Debug.LogWarning("[Theater] No films configured; the screen stays idle.");
                return;
            }

            EnsureTarget();
            ConfigurePlayer();
            TheaterFilmCache.Prefetch(config);
            PlayCurrent();
        }

        private void ConfigurePlayer()
        {
            // Feed the render texture directly: far fewer framebuffer copies than a camera blit,
            // and the output format is ours to choose.
            player.playOnAwake = false;
            player.source = VideoSource.Url;
            player.renderMode = VideoRenderMode.RenderTexture;
            player.targetTexture = target;
            player.isLooping = legacySingleFilm;
            player.skipOnDrop = true;
            player.waitForFirstFrame = true;
            player.aspectRatio = VideoAspectRatio.FitInside;

            if (audioSource != null)
            {
                player.audioOutputMode = VideoAudioOutputMode.AudioSource;
                player.controlledAudioTrackCount = 1;
                player.EnableAudioTrack(0, true);
                player.SetTargetAudioSource(0, audioSource);
                audioSource.volume = config.volume;
            }
            else
            {
                player.audioOutputMode = VideoAudioOutputMode.None;
            }

            player.prepareCompleted -= OnPrepared;
            player.prepareCompleted += OnPrepared;
            player.started -= OnStarted;
            player.started += OnStarted;
            player.errorReceived -= OnError;
            player.errorReceived += OnError;
            player.loopPointReached -= OnFilmEnded;
            player.loopPointReached += OnFilmEnded;
        }

        /// Film under the clock and how far into it we are.
        private (int index, double time) CurrentSlot()
        {
            if (fallbackMode)
                return (0, (DateTime.UtcNow - fallbackOriginUtc).TotalSeconds);
            if (legacySingleFilm)
                return (0, playingLength > 0 ? config.SyncedTime(playingLength, DateTime.UtcNow) : 0);
            return config.Locate(DateTime.UtcNow);
        }

        private void PlayCurrent()
        {
            int index = CurrentSlot().index;
            if (index < 0 || index >= urls.Count) return;
            string url = urls[index];

            // Every client tunes to the same film; a finished download plays from disk, otherwise
            // the film streams once the download has failed or taken too long.
            string cached = TheaterFilmCache.PathFor(url);
            string source;
            if (File.Exists(cached))
            {
                source = cached;
                streamFallbackAt = -1f;
            }
            else if (TheaterFilmCache.HasFailed(url)
                     || (streamFallbackAt >= 0 && Time.unscaledTime >= streamFallbackAt))
            {
                source = url;
                streamFallbackAt = -1f;
            }
            else
            {
                if (streamFallbackAt < 0) streamFallbackAt = Time.unscaledTime + streamFallbackSeconds;
                // Wait for the download before falling back to streaming.
                return;
            }

            if (index == playingIndex && source == playingSource) return; // already prepared or playing

            playingIndex = index;
            playingSource = source;
            playingLength = fallbackMode ? fallbackLength
                : legacySingleFilm ? playingLength : config.films[index].lengthSeconds;
            player.Stop();
            player.url = source;
            player.Prepare();
            Debug.Log("[Theater] Loading "
                      + (fallbackMode ? "fallback copy" : $"film {index + 1}/{urls.Count}")
                      + " from " + (PlayingFromCache ? "cache" : "stream") + ": " + source);
        }

        private void OnPrepared(VideoPlayer source)
        {
            if (source.length > 0 && (legacySingleFilm || playingLength <= 0))
                playingLength = source.length;

            var (index, position) = CurrentSlot();
            if (!legacySingleFilm && index != playingIndex)
            {
                // The programme moved past this film while it prepared — start the right one.
                PlayCurrent();
                return;
            }

            if (position > 0.25 && position < source.length - 0.25)
                source.time = position;
            source.Play();
            nextDriftCheck = Time.unscaledTime + 5f;
        }

        private void OnStarted(VideoPlayer source)
        {
            showingVideo = true;
            if (material != null)
            {
                material.SetTexture(EmissionMapId, target);
                material.SetColor(EmissionColorId, Color.white * pictureIntensity);
            }

            Debug.Log($"[Theater] Playing film {playingIndex + 1}/{urls.Count} ({playingLength:F0} s) at {source.time:F1} s "
                      + "from " + (PlayingFromCache ? "cache" : "stream") + ".");
        }

        private void OnFilmEnded(VideoPlayer source)
        {
            if (legacySingleFilm || fallbackMode) return; // a single film loops; a fallback plays once
            if (urls.Count == 1) playingIndex = -1;
            PlayCurrent();
        }

        private void OnError(VideoPlayer source, string message)
        {
            Debug.LogWarning("[Theater] Video failed (" + playingSource + "): " + message
                             + ". " + $"Retrying in {config.retrySeconds:F0} s.");
            ShowIdle();
            source.Stop();
            // A cached file that fails will keep failing; don't come back to it.
            if (PlayingFromCache && playingIndex >= 0 && playingIndex < urls.Count)
                TheaterFilmCache.Discard(urls[playingIndex]);
            playingIndex = -1;
            playingSource = null;
            retryAt = Time.unscaledTime + Mathf.Max(5f, config.retrySeconds);
        }

        /// A film in the programme just finished downloading: switch to it if it's on — or
        /// going to stay on — screen, instead of waiting out the streaming fallback.
        private void OnFilmCached(string url, bool ok)
        {
            int index = CurrentSlot().index;
            if (index < 0 || index >= urls.Count || urls[index] != url) return;
            if (!showingVideo || !PlayingFromCache || playingIndex != index)
            {
                retryAt = -1f; // came back from a failure: try now, not after the cool-down
                PlayCurrent();
            }
        }

        private static void LogDiagnostics()
        {
            if (diagnosticsLogged) return;
            diagnosticsLogged = true;
            string mediaFoundation = "n/a";
            try
            {
                mediaFoundation = LoadLibrary("mfplat.dll") != IntPtr.Zero
                    ? "present"
                    : "MISSING - Windows N edition without the Media Feature Pack cannot play video";
            }
            catch (Exception e) { mediaFoundation = "check failed: " + e.GetType().Name; }
            Debug.Log("[Theater] OS: " + SystemInfo.operatingSystem
                      + "; GPU: " + SystemInfo.graphicsDeviceName
                      + "; Media Foundation: " + mediaFoundation
                      + "; cache: " + TheaterFilmCache.Folder);
        }

        private void ShowIdle()
        {
            showingVideo = false;
            if (material != null)
            {
                material.SetTexture(EmissionMapId, null);
                material.SetColor(EmissionColorId, idleColour);
            }
        }

        private void Update()
        {
            if (retryAt >= 0)
            {
                if (Time.unscaledTime < retryAt) return;
                retryAt = -1f;
                // Retry what's showing — a failed YouTube result goes back on its URL.
                if (fallbackMode) PlayCurrent();
                else StartProgramme();
                return;
            }

            if (urls.Count == 0) return;

            if (streamFallbackAt >= 0 && Time.unscaledTime >= streamFallbackAt) PlayCurrent();

            // The slot rolled over to another film: hand the player to it.
            if (!legacySingleFilm && Time.unscaledTime >= nextScheduleCheck)
            {
                nextScheduleCheck = Time.unscaledTime + 0.5f;
                if (CurrentSlot().index != playingIndex) PlayCurrent();
            }

            // Gentle re-sync, so decoder hiccups don't leave one client seconds off the others.
            if (!showingVideo || !player.isPlaying || playingLength <= 0 || Time.unscaledTime < nextDriftCheck)
                return;
            nextDriftCheck = Time.unscaledTime + 5f;

            var (index, expected) = CurrentSlot();
            if (index != playingIndex) return;
            double drift = Math.Abs(player.time - expected);
            if (legacySingleFilm) drift = Math.Min(drift, playingLength - drift);
            if (drift > config.driftToleranceSeconds && player.canSetTime) player.time = expected;
        }
    }
}
