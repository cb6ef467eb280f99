using System;
using System.Globalization;
using System.IO;
using System.Text;
using Eltedor.Multiplayer.Core;
using UnityEngine;
using VoltstroStudios.UnityWebBrowser.Communication;
using VoltstroStudios.UnityWebBrowser.Core;
using VoltstroStudios.UnityWebBrowser.Core.Engines;
using VoltstroStudios.UnityWebBrowser.Events;
using VoltstroStudios.UnityWebBrowser.Shared;
using VoltstroStudios.UnityWebBrowser.Shared.Popups;

namespace Eltedor.Theater
{
    /// <summary>
    /// Shows the trailers live, from YouTube itself, inside an embedded Chromium.
    ///
    /// The player page reports its state as JSON in its title (prefixed <c>cb:</c>); we drive it
    /// with small script calls (<c>cb.play</c>, <c>cb.seek</c>, <c>cb.setVolume</c>, <c>cb.card</c>,
    /// <c>cb.stop</c>). Chromium plays the sound itself; its volume follows the settings and the
    /// distance to the camera.
    ///
    /// When a video cannot be played and its segment has a <c>fallbackUrl</c>, the screen plays
    /// that copy at the schedule's offset; otherwise it shows the card for what is next.
    /// </summary>
    [RequireComponent(typeof(TheaterScreen))]
    public sealed class TheaterYouTubeScreen : MonoBehaviour
    {
        [SerializeField] private string playerUrl = "https://theater-host.example/theater/player/";

        [Tooltip("Size the browser renders at. Frames come through shared memory (BrowserSharedFrame), so this costs one 1280x720x4 copy and upload per painted frame.")]
        [SerializeField] private Vector2Int browserResolution = new Vector2Int(1280, 720);

        [Tooltip("Most frames per second Chromium paints. 60 keeps 30 fps video from beating against the paint clock.")]
        [SerializeField] [Range(10, 60)] private int browserFps = 60;

        [Tooltip("A video that hasn't started this long after it was asked for counts as failed.")]
        [SerializeField] private float loadTimeoutSeconds = 15f;

        [Tooltip("Extra time on the first video while Chromium starts.")]
        [SerializeField] private float browserBootSeconds = 20f;

        [SerializeField] private float driftToleranceSeconds = 2.5f;

        [Tooltip("With no programme from syrano after this long, play the R2 programme from the config.")]
        [SerializeField] private float offlineSeconds = 12f;

        [Header("Sound (Chromium plays straight to the speakers)")]
        [SerializeField] private TheaterConfig config;
        [SerializeField] [Range(0f, 1f)] private float spatialBlend = 0.55f;
        [SerializeField] private float fullVolumeDistance = 14f;
        [SerializeField] private float quietDistance = 70f;

        public enum Mode
        {
            /// <summary>No programme yet, browser still booting. The screen stays black rather than
            /// showing something that then has to cut away.</summary>
            Starting,
            YouTube,
            /// <summary>Playing a copy we host, from the segment's fallback URL.</summary>
            Fallback,
            /// <summary>Between trailers, or off the air: the theatre's own card page.</summary>
            Card,
            /// <summary>syrano gave no programme. The offline programme from the config is playing.</summary>
            Offline
        }

        public Mode State { get; private set; }
        public string VideoId => current?.videoId;
        public string PageStatus => page?.s;
        public double PageTime => page?.t ?? 0d;
        public int PageError => page?.e ?? 0;
        public double LastDrift => lastDrift;
        public double SeekLead => seekLead;
        public bool BrowserReady => pageReady;
        public int BrowserFps { get; private set; }
        public int PaintFps { get; private set; }

        /// <summary>
        /// The field names are the keys of the JSON the page puts in its title. Renaming one
        /// silently drops that value. s is the status, v the video id, t the playback time and e
        /// the error code.
        /// </summary>
        [Serializable]
        private sealed class PageState
        {
            public string s;
            public string v;
            public double t;
            public double d;
            public int e;
            public int m;
        }

        private TheaterScreen screen;

        private TheaterSegment current;
        private string currentKey;
        private PageState page;
        private string lastTitle;
        private bool titleDirty;
        private bool pageReady;
        private bool browserFailed;
        private float enabledAt;

        // One showing at a time: waiting for YouTube to start ("buffering" and "unstarted"
        // are real states of the player, not failures), then watching it.
        private float loadDeadline;
        private bool confirmed;
        private bool needPlay;
        private float nextTick;
        private float nextSeek;
        private int seeksWithoutEffect;
        /// <summary>
        /// Both leads adapt to measured drift. These are only their starting values.
        /// </summary>
        private double seekLead = 1.5;
        private double startLead = 2.5;
        private double lastDrift;
        private bool seekPending;
        private bool startPending;

        /// <summary>
        /// -1 makes sure the first volume reading always counts as a change.
        /// </summary>
        private float lastVolume = -1f;
        private float playSentAt;

        private float watchSeconds;
        private string watchVideo;
        private Transform listener;
        private float nextListenerLookup;

        private WebBrowserClient client;
        private TCPCommunicationLayer layer;
        private BrowserSharedFrame frames;

        // FPS counters, once a second.
        private long framesAtLastCount;
        private long paintedAtLastCount;
        private float nextFpsCount;
        /// <summary>
        /// -1 means not yet connected. The ten-second frame check counts from the first connected
        /// pump.
        /// </summary>
        private float connectedAt = -1f;

        /// <summary>CEF runs a separate process; there is nothing to embed in a batchmode build.</summary>
        public static bool Supported => !Application.isBatchMode;

        private void Awake()
        {
            screen = GetComponent<TheaterScreen>();
        }

        private void OnEnable()
        {
            enabledAt = Time.unscaledTime;
            State = Mode.Starting;
            current = null;
            currentKey = null;

            if (Application.isBatchMode)
            {
                return;
            }

            StartBrowser();
            TheaterProgrammeFeed.PollNow();
        }

        private void OnDisable()
        {
            FlushWatch();
            StopBrowser();
            current = null;
            currentKey = null;
        }

        // --- Browser lifetime ------------------------------------------------

        private void StartBrowser()
        {
            page = null;
            pageReady = false;
            // In batchmode there is no browser, and every later call sees browserFailed and does
            // nothing.
            browserFailed = !Supported;
            if (browserFailed)
            {
                return;
            }

            try
            {
                var engine = Resources.Load<Engine>("Cef Engine Configuration");
                if (engine == null)
                {
                    throw new InvalidOperationException("UWB CEF engine configuration not found");
                }

                layer = ScriptableObject.CreateInstance<TCPCommunicationLayer>();
                // Each call probes on its own, so the two ports are whatever the OS handed out at
                // that moment.
                layer.inPort = FreePort();
                layer.outPort = FreePort();
                // Its own section name, per process and port.
                var frameName = "syrano-uwb-" + System.Diagnostics.Process.GetCurrentProcess().Id + "-" + layer.inPort;
                frames = new BrowserSharedFrame(frameName);
                connectedAt = -1f;

                // --autoplay-policy: there is no user gesture inside an off-screen browser.
                // The extra flags ride along in the initial URL argument, closed off by the
                // quotes and --cb-end; the shared-frame name goes to the engine the same way.
                client = new WebBrowserClient(true)
                {
                    engine = engine,
                    communicationLayer = layer,
                    initialUrl = playerUrl
                        + "\" --autoplay-policy=no-user-gesture-required"
                        + " --syrano-frame=" + frameName + " \"--cb-end",
                    backgroundColor = new Color32(0, 0, 0, 255),
                    windowlessFrameRate = browserFps,
                    // Popups are noise here, not failure.
                    popupAction = PopupAction.Ignore,
                    engineStartupTimeout = 20000,
                    logSeverity = LogSeverity.Warn
                };
                var profile = Path.Combine(Application.persistentDataPath, "Browser");
                Directory.CreateDirectory(profile);

                var clientType = typeof(WebBrowserClient);
                // Sets a private field by reflection. If the field is not found, the ?. skips the
                // call without error and the client keeps its own resolution.
                clientType.GetField("resolution",
                       System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    ?.SetValue(client, new VoltstroStudios.UnityWebBrowser.Shared.Resolution((uint)browserResolution.x, (uint)browserResolution.y));

                client.CachePath = new FileInfo(profile);
                client.LogPath = new FileInfo(Path.Combine(Application.persistentDataPath, "theater-browser.log"));
                // Subscribed before Init so titles are caught from the start.
                client.OnTitleChange += OnTitle;
                client.Init();

                Debug.Log($"[Theater] Browser starting: {playerUrl} (ports {layer.inPort}/{layer.outPort}, profile {profile})");
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Theater] Browser unavailable, YouTube embed off: {e.Message}");
                browserFailed = true;
                // Tears down whatever was created before the failure: layer, frame section and
                // client.
                StopBrowser();
            }
        }

        private void StopBrowser()
        {
            if (client != null)
            {
                // Unsubscribed first, so no title arrives while the client is being disposed.
                client.OnTitleChange -= OnTitle;
                try
                {
                    client.Dispose();
                }
                catch (Exception e)
                {
                    Debug.LogWarning($"[Theater] Browser shutdown: {e.Message}");
                }
                client = null;
            }
            if (layer != null)
            {
                Destroy(layer);
                layer = null;
            }
            frames?.Dispose();
            frames = null;
            pageReady = false;
        }

        /// <summary>
        /// Binding to port 0 lets the OS pick a free port. The port is released again straight
        /// away, for the browser to bind.
        /// </summary>
        private static int FreePort()
        {
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void OnTitle(string title)
        {
            // Only our own strings matter.
            if (title != null && title.StartsWith("cb:", StringComparison.Ordinal))
            {
                // Only the latest title is kept and it is parsed in Update. Titles that arrive
                // between two frames replace one another.
                lastTitle = title;
                titleDirty = true;
            }
        }

        private bool BrowserAlive
        {
            get
            {
                // If the CEF process dies (a renderer crash, say), keep going with no picture
                // rather than throwing from the poll.
                if (client != null && client.HasDisposed)
                {
                    if (!browserFailed)
                    {
                        Debug.LogWarning("[Theater] Browser engine stopped; YouTube embed off for this visit.");
                    }
                    browserFailed = true;
                    client = null;
                    pageReady = false;
                }
                return !browserFailed && client != null;
            }
        }

        private bool PageConnected => pageReady && BrowserAlive && client.IsConnected;

        private void Js(string script)
        {
            if (!BrowserAlive || !client.IsConnected)
            {
                return;
            }
            try
            {
                client.ExecuteJs(script);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Theater] Browser call failed: {e.Message}");
            }
        }

        private void PumpFrames()
        {
            if (!BrowserAlive || !client.IsConnected)
            {
                return;
            }
            if (connectedAt < 0f)
            {
                connectedAt = Time.unscaledTime;
            }

            bool updated = frames.TryUpdate();

            // A section still closed ten seconds after connecting means the engine build
            // doesn't share frames.
            if (!frames.IsOpen && Time.unscaledTime - connectedAt > 10f && !browserFailed)
            {
                Debug.LogError(
                    $"[Theater] Browser frames not shared ({frames.Name}); is the SyraNo engine build installed?");
                browserFailed = true;
                StopBrowser();
                return;
            }

            // Frames that came through the section, and frames Chromium painted.
            if (Time.unscaledTime >= nextFpsCount)
            {
                // The counts cover the time since the last count, roughly one second, not exactly
                // one.
                BrowserFps = (int)(frames.Frames - framesAtLastCount);
                framesAtLastCount = frames.Frames;
                PaintFps = (int)(frames.Painted - paintedAtLastCount);
                paintedAtLastCount = frames.Painted;
                nextFpsCount = Time.unscaledTime + 1f;
            }

            // In Fallback and Offline the screen plays its own video, so browser frames are not
            // copied over it.
            if (updated && (State == Mode.YouTube || State == Mode.Card))
            {
                // The engine's frame is upside down (flipY in UWB's own UI material).
                Graphics.Blit(frames.Texture, screen.Target, new Vector2(1f, -1f), new Vector2(0f, 1f));
            }
        }

        // --- Schedule playback -----------------------------------------------

        private void Update()
        {
            if (Application.isBatchMode)
            {
                return;
            }

            if (titleDirty)
            {
                titleDirty = false;
                try
                {
                    // Substring(3) strips the "cb:" prefix. JsonUtility throws ArgumentException
                    // on malformed JSON. "boot" means the page is loaded but not ready for
                    // commands.
                    page = JsonUtility.FromJson<PageState>(lastTitle.Substring(3));
                    pageReady = page != null && page.s != "boot";
                }
                catch (ArgumentException)
                {
                    // A title that isn't ours.
                }
            }

            PumpFrames();
            CountWatching();

            if (Time.unscaledTime < nextTick)
            {
                return;
            }
            // The schedule is checked four times a second. Frames and watch time are still handled
            // every frame.
            nextTick = Time.unscaledTime + 0.25f;

            UpdateVolume();

            var timeline = TheaterProgrammeFeed.Timeline;
            if (!timeline.HasProgramme)
            {
                // No programme: after a while, play the offline programme the config carries
                // rather than leave the screen blank.
                if (State != Mode.Offline
                    && Time.unscaledTime - enabledAt > offlineSeconds)
                {
                    Debug.LogWarning(
                        $"[Theater] No programme from syrano ({TheaterProgrammeFeed.LastError ?? "no answer"}); playing the R2 programme.");
                    State = Mode.Offline;
                    Js("cb.stop()");
                    screen.ShowExternal(false);
                    screen.RunConfigProgramme();
                }
                return;
            }

            // A programme has come in: leave the offline programme for it.
            if (State == Mode.Offline)
            {
                screen.StopVideo();
                State = Mode.Starting;
                currentKey = null;
                current = null;
            }

            var now = timeline.ServerNow(DateTime.UtcNow);
            var seg = timeline.Locate(now, out var want);

            if (seg == null)
            {
                // "none" marks that the gap card has been shown, so it is sent once per gap and
                // not on every tick.
                if (currentKey != "none")
                {
                    currentKey = "none";
                    current = null;
                    FlushWatch();
                    ShowCard(timeline.Next(now), "Back soon");
                }
                return;
            }

            if (current == null || !TheaterTimeline.SameShowing(current, seg))
            {
                Begin(seg, want, timeline.Next(seg.End.AddSeconds(-0.001)));
            }
            // Replaced on every tick, even for the same showing, so later reads use the latest
            // segment data.
            current = seg;

            if (State == Mode.YouTube)
            {
                Watch(seg, want, timeline);
            }
        }

        private void Begin(TheaterSegment seg, double want, TheaterSegment next)
        {
            FlushWatch();
            current = seg;
            currentKey = seg.videoId;
            confirmed = false;
            seeksWithoutEffect = 0;
            // The first drift check waits six seconds after the start.
            nextSeek = Time.unscaledTime + 6f;

            if (!BrowserAlive)
            {
                Fail(seg, "no browser");
                return;
            }

            State = Mode.YouTube;
            screen.ShowExternal(true);
            // The boot allowance applies only while the page is not ready: 15 + 20 = 35 s for the
            // first video, 15 s after that.
            float boot = pageReady ? 0f : browserBootSeconds;
            loadDeadline = Time.unscaledTime + loadTimeoutSeconds + boot;
            needPlay = true;

            Debug.Log($"[Theater] YouTube {seg.videoId} \"{seg.title}\" at {want:F1} s{(seg.live ? " (live)" : "")}{(seg.slotId != 0 ? $" (slot {seg.slotId})" : "")}.");
        }

        private void Watch(TheaterSegment seg, double want, TheaterTimeline timeline)
        {
            if (needPlay)
            {
                if (!PageConnected)
                {
                    if (Time.unscaledTime > loadDeadline)
                    {
                        Fail(seg, "browser didn't start");
                    }
                    return;
                }

                needPlay = false;
                // The first drift reading after a start teaches the start lead.
                startPending = !seg.live;
                playSentAt = Time.unscaledTime;

                // Start a little ahead of the schedule, so the video is in place once it plays.
                lastVolume = Volume();
                // E.g. want 40 and startLead 2.5 send cb.play(id, 42.5, volume, isShort, live).
                Js(FormatInvariant($"cb.play({JsString(seg.videoId)},{(seg.live ? 0.0 : want + startLead):0.###},{lastVolume:0.###},{(seg.isShort ? "true" : "false")},{(seg.live ? "true" : "false")})"));
                return;
            }

            // While the switch is still in the air the page reports the old shot; a failure
            // from the one we asked for only counts once it has had a moment to load.
            bool mine = page != null && page.v == seg.videoId && Time.unscaledTime > playSentAt + 1f;

            if (mine)
            {
                if (page.e != 0 || page.s == "error")
                {
                    Fail(seg, $"YouTube error {page.e}");
                    return;
                }
            }
            // Checked whatever video the page reports, since without the player script no video
            // can play.
            if (page != null && page.s == "noapi")
            {
                Fail(seg, "YouTube player script didn't load");
                return;
            }
            if (mine && page.s == "playing")
            {
                confirmed = true;
            }

            if (!confirmed)
            {
                if (Time.unscaledTime > loadDeadline)
                {
                    Fail(seg, page == null ? "page didn't load"
                             : "didn't start (state " + page.s + ")");
                }
                return;
            }

            // Live segments are never re-seeked.
            if (seg.live || !mine || page.s != "playing" || Time.unscaledTime < nextSeek)
            {
                return;
            }

            // Re-seek when the drift is over the tolerance.
            double drift = page.t - want;
            lastDrift = drift;
            if (startPending)
            {
                startPending = false;
                // The shortfall comes out of the lead, and so does an overshoot.
                startLead = Math.Max(0d, Math.Min(8d, startLead - drift));
            }
            else if (seekPending)
            {
                seekPending = false;
                // The same for the lead of a seek.
                seekLead = Math.Max(0.5, Math.Min(8d, seekLead - drift));
            }

            if (Math.Abs(drift) <= driftToleranceSeconds)
            {
                seeksWithoutEffect = 0;
                return;
            }

            // After two seeks in a row that left the drift over the tolerance, wait 30 s. The
            // counter is reset, so two more tries follow.
            if (seeksWithoutEffect >= 2)
            {
                seeksWithoutEffect = 0;
                nextSeek = Time.unscaledTime + 30f;
                return;
            }

            seeksWithoutEffect++;
            seekPending = true;
            // Six seconds between seeks lets a seek settle before the next drift reading, which
            // also trains seekLead.
            nextSeek = Time.unscaledTime + 6f;
            Debug.Log($"[Theater] Drift {drift:F1} s on {seg.videoId}; seeking to {want + seekLead:F1} s (lead {seekLead:F1} s).");
            Js(FormatInvariant($"cb.seek({want + seekLead:0.###})"));
        }

        private void Fail(TheaterSegment seg, string why)
        {
            var timeline = TheaterProgrammeFeed.Timeline;
            // Live segments never fall back, since a copy has no live point to follow.
            if (!string.IsNullOrEmpty(seg.fallbackUrl) && !seg.live)
            {
                Debug.LogWarning($"[Theater] YouTube {seg.videoId} failed ({why}); playing our copy {seg.fallbackUrl}.");
                State = Mode.Fallback;
                Js("cb.stop()");

                // The local clock time at which the video would have started, so the copy
                // plays at the schedule's offset, through to the end of the segment.
                var epoch = seg.Start - TimeSpan.FromSeconds(seg.at) - timeline.Skew;
                // E.g. at 10 with a 60 s segment gives 70, the video offset where the segment
                // ends.
                double fallbackEnd = seg.at + (seg.End - seg.Start).TotalSeconds;
                screen.PlayFallback(seg.fallbackUrl, epoch, fallbackEnd);
            }
            else
            {
                Debug.LogWarning($"[Theater] YouTube {seg.videoId} failed ({why}); next up at {seg.End:HH:mm:ss} UTC.");
                screen.StopVideo();
                ShowCard(timeline.Next(seg.End.AddSeconds(-0.001)), "Next up");
            }
        }

        private void ShowCard(TheaterSegment next, string heading)
        {
            State = Mode.Card;
            screen.StopVideo();
            if (!BrowserAlive)
            {
                // No browser at all: the screen shows its own picture.
                screen.ShowExternal(false);
                return;
            }

            // Empty when nothing follows, so the card shows no time.
            var when = next == null ? ""
                : (next.Start - TheaterProgrammeFeed.Timeline.Skew).ToLocalTime()
                    .ToString("HH:mm", CultureInfo.InvariantCulture);

            Js("cb.card(" + JsString(heading) + "," + JsString(next?.title ?? "") + "," + JsString(when) + ")");
            screen.ShowExternal(true);
        }

        // --- Sound -------------------------------------------------------------

        private float Volume()
        {
            // With no config, 0.85 is the reference volume.
            float reference = config != null ? config.volume : 0.85f;

            // The player's master and music volume, ducked under dialogue.
            var state = Eltedor.UI.UIStateService.Instance;
            if (state != null && state.Settings != null)
            {
                reference *= state.Settings.masterVolume
                    * state.Settings.musicVolume
                    * state.GameplayDuck;
            }

            // The camera is looked up again every two seconds, or at once when it has been lost.
            if (Time.unscaledTime >= nextListenerLookup || listener == null)
            {
                nextListenerLookup = Time.unscaledTime + 2f;
                var cam = Camera.main;
                listener = cam != null ? cam.transform : null;
            }

            if (listener != null)
            {
                var distance = Vector3.Distance(listener.position, transform.position);
                // InverseLerp clamps: within 14 m t is 1, beyond 70 m t is 0. With a blend of 0.55
                // the far volume is 0.45 of the reference, and at 42 m it is 0.725.
                float t = 1f - Mathf.InverseLerp(fullVolumeDistance, quietDistance, distance);
                reference *= Mathf.Lerp(1f, t, spatialBlend);
            }

            return Mathf.Clamp01(reference);
        }

        private void UpdateVolume()
        {
            if (State != Mode.YouTube)
            {
                return;
            }

            float volume = Volume();
            // Changes under 0.01 are not sent, which saves a script call on every tick.
            if (Mathf.Abs(volume - lastVolume) < 0.01f)
            {
                return;
            }
            lastVolume = volume;
            Js(FormatInvariant($"cb.setVolume({volume:0.###})"));
        }

        // --- Watch time ----------------------------------------------------------

        private void CountWatching()
        {
            // Counts only while the page plays the current video, or while the screen plays the
            // fallback copy.
            if (!(State == Mode.YouTube && page != null && page.s == "playing" && current != null && page.v == current.videoId
                  || State == Mode.Fallback && screen.IsPlayingFallback))
            {
                return;
            }
            if (watchVideo != current.videoId)
            {
                // Another video: report the last one first.
                FlushWatch();
                watchVideo = current.videoId;
            }
            watchSeconds += Time.unscaledDeltaTime;

            // Report every 30 seconds, not only at the end, so watching isn't lost if the game stops.
            if (watchSeconds >= 30f)
            {
                FlushWatch();
            }
        }

        private void FlushWatch()
        {
            // Less than a second is dropped. The rest is rounded to whole seconds.
            if (watchVideo != null && watchSeconds >= 1f)
            {
                TheaterProgrammeFeed.ReportWatch(watchVideo, Mathf.RoundToInt(watchSeconds));
            }
            watchSeconds = 0f;
            // After a flush, watch time is counted against the current video.
            if (current == null || current.videoId != watchVideo)
            {
                watchVideo = current?.videoId;
            }
        }

        // --- Helpers -----------------------------------------------------------

        private static string JsString(string s)
        {
            // Builds a quoted string literal for the page scripts. Null becomes "".
            var sb = new StringBuilder("\"");
            foreach (var c in s ?? "")
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '<': sb.Append("\\u003c"); break;
                    default:
                        if (c < 0x20 || c == 0x2028 || c == 0x2029)
                        {
                            sb.Append("\\u").Append(((int)c).ToString("x4"));
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            return sb.Append('"').ToString();
        }

        /// <summary>Formats with the invariant culture, so numbers reach the page with a dot as
        /// the decimal separator whatever the player's locale.</summary>
        private static string FormatInvariant(FormattableString template) => FormattableString.Invariant(template);
    }
}
