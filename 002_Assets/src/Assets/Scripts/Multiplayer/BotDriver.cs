/*
 * Runs a scripted player for soak tests, but only when the bot flag is on the command line. Boot
 * creates a host object that persists across scene loads and gives it session services and this
 * driver. Awake reads the bot's settings, and Start travels to the requested scene. Each scene
 * load hands control to TakeControl, which finds the player, resets the timers and starts the
 * coroutine for the chosen mode. Every frame, Update checks the quit deadline, tracks session
 * changes, moves or taps for the player, schedules travel and logs a status line every five
 * seconds. Quit writes an optional JSON summary, shuts the network down and exits with a code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Eltedor.Multiplayer.Core;
using Eltedor.Polling;
using Eltedor.Theater;
using Eltedor.Training;
using Eltedor.UI;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Eltedor.Multiplayer
{
    /// <summary>
    /// Drives the player headlessly for soak tests. It joins a server and then wanders, travels
    /// between scenes or works a station, as a player would.
    ///
    /// Enabled only by command-line flags, so a normal Play Mode session is never overridden.
    /// </summary>
    public sealed class BotDriver : MonoBehaviour
    {
        /// <summary>
        /// Reads the flag each time it is called; Boot returns early when it is false.
        /// </summary>
        public static bool IsBot => MultiplayerConfig.Flag("-cbBot");

        /// <summary>
        /// Returns early when a driver already exists, so a repeated call never adds a second bot.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (!IsBot || FindAnyObjectByType<BotDriver>() != null) return;
            // The host is kept across loads, so the driver and any services added here survive
            // every travel between scenes.
            var host = new GameObject("__EltedorBot");
            DontDestroyOnLoad(host);
            // The bot brings its own account and session services up first, so it always has a
            // session, which makes Online and Offline runs comparable.
            if (SyraNoAccount.Instance == null) host.AddComponent<SyraNoAccount>();
            // Each service is added only when its Instance is null, so a service already present
            // is reused rather than duplicated.
            if (MultiplayerSession.Instance == null) host.AddComponent<MultiplayerSession>();
            host.AddComponent<BotDriver>();
        }

        /// <summary>
        /// Read once in Awake from arguments; sceneKey is also overwritten on each load with the
        /// key of the scene entered.
        /// </summary>
        string mode;
        string sceneKey;
        float travelEvery;
        string resultPath;

        /// <summary>
        /// Null from each scene load until TakeControl finds the player; Update skips Drive while
        /// it is null.
        /// </summary>
        BoxerMovement player;
        /// <summary>
        /// All timers are compared against Time.unscaledTime, so changes to the time scale don't
        /// alter the bot's pace.
        /// </summary>
        float nextTurn;
        float nextPunch;
        float nextTeleport;
        float nextStatus;
        Vector3 lastPos;
        /// <summary>
        /// Seconds of near-zero motion accumulated by Drive; reset on movement or when a new
        /// heading is picked.
        /// </summary>
        float stuckFor;

        /// <summary>
        /// Counters for the summary: maxPeers and onlineSamples change only on online status
        /// samples, while statusSamples counts every sample.
        /// </summary>
        int maxPeers;
        int onlineSamples;
        int statusSamples;
        int joins;
        /// <summary>
        /// A value of -1 means off: there is no quit deadline, and no travel is pending.
        /// </summary>
        float quitAt = -1f;
        float nextTravel = -1f;

        /// <summary>
        /// Starts as Offline, so the first switch to Online counts as a join.
        /// </summary>
        MultiplayerSession.State lastState = MultiplayerSession.State.Offline;
        /// <summary>
        /// Running sum and count of round-trip samples, averaged in Quit.
        /// </summary>
        double rttSum;
        int rttSamples;
        /// <summary>
        /// Built without a seed, so headings and timings differ from run to run.
        /// </summary>
        readonly System.Random rng = new System.Random();

        void Awake()
        {
            // A missing, unparsable or non-positive -cbBotFps gives 30. For example, "-cbBotFps 0"
            // runs at 30.
            int fps = int.TryParse(MultiplayerConfig.Arg("-cbBotFps"), out var f) && f > 0 ? f : 30;
            Application.targetFrameRate = fps;
            // vSync is turned off because Unity ignores targetFrameRate while vSyncCount is
            // nonzero.
            QualitySettings.vSyncCount = 0;

            mode = MultiplayerConfig.Arg("-cbBotMode") ?? "wander";
            sceneKey = MultiplayerConfig.Arg("-cbScene") ?? "lobby";
            // Turns a duration into an absolute deadline: 120 seconds at unscaled time 3 gives
            // quitAt 123. A non-positive or missing value leaves -1, so the run has no deadline.
            if (float.TryParse(MultiplayerConfig.Arg("-cbBotSeconds"), out var secs) && secs > 0) quitAt = Time.unscaledTime + secs;
            travelEvery = float.TryParse(MultiplayerConfig.Arg("-cbBotTravel"), out var t) && t > 0 ? t : 40f;
            // May be null; Quit writes the summary only when this is non-empty.
            resultPath = MultiplayerConfig.Arg("-cbBotResult");

            Debug.Log($"[Bot] mode={mode} scene={sceneKey} server={MultiplayerConfig.CommandLineDevServer} " +
                      $"directConnect={MultiplayerConfig.Load()?.DevDirectConnectActive}");
        }

        /// <summary>
        /// The subscription is removed on disable, so the static event stops calling into this
        /// driver.
        /// </summary>
        void OnEnable() => SceneManager.sceneLoaded += OnSceneLoaded;
        void OnDisable() => SceneManager.sceneLoaded -= OnSceneLoaded;

        IEnumerator Start()
        {
            // Wait for the first frame so the loaded scene's components have come up, then go.
            yield return null;

            var unityScene = SceneKeys.UnitySceneFor(sceneKey);
            if (unityScene == null)
            {
                Debug.LogError($"[Bot] Unknown -cbScene '{sceneKey}'.");
                // Exit code 2 marks a configuration error, as distinct from the 0 used at a normal
                // deadline.
                Quit(2);
                yield break;
            }

            // Boot() adds us after the first scene has loaded, so sceneLoaded won't fire for it:
            // travel to the wanted scene, or take control of the active one right away.
            if (SceneManager.GetActiveScene().name != unityScene) TransitionController.TravelTo(unityScene);
            else OnSceneLoaded(SceneManager.GetActiveScene(), LoadSceneMode.Single);
        }

        /// <summary>
        /// Clears the player and peer positions, so nothing from the old scene is driven or counted
        /// as moved. A scene without a key is ignored, which leaves the player null, and the bot
        /// stays idle there.
        /// </summary>
        void OnSceneLoaded(Scene scene, LoadSceneMode loadMode)
        {
            player = null;
            peerPositions.Clear();
            var key = SceneKeys.ForUnityScene(scene.name);
            if (key == null) return;
            // Keeps sceneKey on the actual scene, so the travel order and the logs follow where
            // the bot really is.
            sceneKey = key;
            StartCoroutine(TakeControl());
        }

        IEnumerator TakeControl()
        {
            yield return null; // let the shell finish spawning its player
            // Takes the first BoxerMovement found; the bot drives only that one.
            player = FindAnyObjectByType<BoxerMovement>();
            if (player == null) { Debug.LogWarning($"[Bot] No player in {sceneKey}."); yield break; }

            // Zeroes any scripted move left over from before the load.
            player.ScriptedMove = Vector2.zero;
            lastPos = player.transform.position;
            // A nextTurn of 0 forces a new heading on the first Drive. Punches start after 2 s and
            // teleports after 8 s.
            nextTurn = 0f;
            nextPunch = Time.unscaledTime + 2f;
            nextTeleport = Time.unscaledTime + 8f;
            // Travel is armed only in travel mode, and each arrival re-arms it, so the interval
            // counts from entering the scene.
            nextTravel = mode == "travel" ? Time.unscaledTime + travelEvery : -1f;
            Debug.Log($"[Bot] In {sceneKey} at {lastPos}.");

            // Only these four modes get a coroutine. Every other mode, including wander, travel
            // and teleport and any unrecognised value, is handled each frame by Drive.
            if (mode == "station") yield return HoldStation();
            else if (mode == "speedbag") yield return WorkSpeedBag();
            else if (mode == "sit") yield return SitInTheater();
            else if (mode == "vote") yield return VoteAtKiosk();
        }

        // --- stations -------------------------------------------------------------

        static IEnumerator WaitOnline()
        {
            // Polls every frame with no timeout, so a bot that never connects waits here until its
            // quit deadline.
            while (MultiplayerSession.Instance == null || MultiplayerSession.Instance.Current != MultiplayerSession.State.Online)
                yield return null;
            yield return new WaitForSecondsRealtime(1f); // scene to spawn its objects
        }

        /// <summary>
        /// Falls back only when the argument is missing or unparsable; zero and negative values are
        /// kept.
        /// </summary>
        int ArgInt(string name, int fallback) => int.TryParse(MultiplayerConfig.Arg(name), out var v) ? v : fallback;

        /// <summary>
        /// Stands at the theater seat chosen by `-cbBotSeat` and sits down. Two instances aimed at
        /// the same seat exercise the per-seat claim.
        /// </summary>
        IEnumerator SitInTheater()
        {
            yield return WaitOnline();
            var seating = FindAnyObjectByType<TheaterSeating>();
            int index = ArgInt("-cbBotSeat", 0);
            if (seating == null || !seating.TryGetSeat(index, out var seat))
            {
                Debug.LogWarning($"[Bot] No theater seat {index} here.");
                yield break;
            }
            // Stand at the seat first.
            player.ScriptedMove = Vector2.zero;
            Teleport(seat.standPoint);
            yield return new WaitForSecondsRealtime(0.5f);

            // The delegate may be unassigned, and ?. with ?? then reads as false. It is sampled
            // before Sit, so the log shows whether the seat was already claimed before this
            // attempt.
            bool takenBefore = TheaterSeating.SeatTakenByOther?.Invoke(index) ?? false;
            bool sat = seating.Sit(index);
            // Give the claim a moment to land before reading it back.
            yield return new WaitForSecondsRealtime(2f);
            // Compares the attempt's immediate result with the seating state two seconds later.
            Debug.Log($"[Bot] Seat {index}: sat={sat} stillSeated={seating.IsSeated} takenByOtherBefore={takenBefore} " +
                      $"pos={player.transform.position}.");
        }

        /// <summary>
        /// Steps up to the kiosk chosen by `-cbBotKiosk`, opens it and keeps voting on the first poll,
        /// logging the room's tally after each vote.
        /// </summary>
        IEnumerator VoteAtKiosk()
        {
            yield return WaitOnline();
            // Only active kiosks are listed, sorted by the ordinal order of their station keys, so
            // a given -cbBotKiosk index picks the same kiosk on every run, whatever order the
            // search returns.
            var kiosks = new List<PollingKioskStation>(FindObjectsByType<PollingKioskStation>(FindObjectsInactive.Exclude));
            kiosks.Sort((a, b) => string.CompareOrdinal(StationAccess.KeyOf(a.transform), StationAccess.KeyOf(b.transform)));
            int index = ArgInt("-cbBotKiosk", 0);
            // The search for the screen, unlike the kiosk search, includes inactive objects.
            var screen = FindAnyObjectByType<PollingKioskScreen>(FindObjectsInactive.Include);
            if (index < 0 || index >= kiosks.Count || screen == null || screen.Config == null || screen.Config.Polls.Count == 0)
            {
                Debug.LogWarning($"[Bot] No kiosk {index} / polls here ({kiosks.Count} kiosks).");
                yield break;
            }
            var kiosk = kiosks[index];
            player.ScriptedMove = Vector2.zero;
            Teleport(kiosk.transform.position);
            yield return new WaitForSecondsRealtime(0.5f);

            // Sampled before Open, so the log can tell contention apart from a plain failure.
            bool heldBefore = StationAccess.IsHeldByOther(kiosk);
            bool opened = kiosk.Open();
            yield return new WaitForSecondsRealtime(1.5f);
            Debug.Log($"[Bot] Kiosk {StationAccess.KeyOf(kiosk.transform)}: opened={opened} stillOpen={kiosk.IsOpen} heldByOtherBefore={heldBefore}.");

            var poll = screen.Config.Polls[0];
            // With the default of 6, each cycle waits 1 s after the vote plus Max(1, 5) = 5 s,
            // giving one vote every 6 s. Any value of 2 or less gives a 2 s cycle.
            float every = ArgInt("-cbBotVoteEvery", 6);
            int option = ArgInt("-cbBotVoteStart", 0);
            // Loops for the rest of the run; only quitting or stopping this object's coroutines
            // ends it.
            while (true)
            {
                // The option index cycles: with three options and a start of 2, the votes go 2, 0,
                // 1, 2, and so on.
                PollingVoteStore.Cast(poll, option % poll.options.Length);
                yield return new WaitForSecondsRealtime(1f);
                var tally = PollingVoteStore.Tally(poll);
                // A "(local)" prefix marks a tally that HasLiveTally does not report as live.
                Debug.Log($"[Bot] Voted {option % poll.options.Length} on {poll.id}; room tally {(PollingVoteStore.HasLiveTally(poll.id) ? "" : "(local) ")}" +
                          string.Join("/", tally) + ".");
                option++;
                yield return new WaitForSecondsRealtime(Mathf.Max(1f, every - 1f));
            }
        }

        /// <summary>
        /// Steps up to a speed bag, enters its training mode and works the drill. Two instances doing
        /// this against the same bag is the contention path: the losing one's entry is denied and its
        /// drill never starts.
        /// </summary>
        IEnumerator WorkSpeedBag()
        {
            while (MultiplayerSession.Instance == null || MultiplayerSession.Instance.Current != MultiplayerSession.State.Online)
                yield return null;
            yield return new WaitForSecondsRealtime(1f); // let the scene spawn its objects

            // Stored in a field, so TapDueBeats can work the bag each frame from Drive.
            speedBag = FindAnyObjectByType<SpeedBagTrainingController>();
            if (speedBag == null) { Debug.LogWarning("[Bot] No speed bag here."); yield break; }
            // Stand still at the bag before entering.
            player.ScriptedMove = Vector2.zero;
            Teleport(speedBag.transform.position);
            yield return new WaitForSecondsRealtime(0.5f);

            if (!speedBag.EnterTrainingMode() || speedBag.Drill == null)
            {
                // Logs whether another player holds the bag, separating contention from other
                // failures.
                Debug.LogWarning($"[Bot] Speed bag entry failed (held by another player: {StationAccess.IsHeldByOther(speedBag)}).");
                yield break;
            }
            // Called beats are queued for TapDueBeats; judged beats are counted by grade for the
            // status line.
            speedBag.Drill.BeatCalled += beat => beatsDue.Enqueue(beat);
            speedBag.Drill.BeatJudged += j =>
            {
                // TryGetValue leaves count at 0 for a grade not seen yet, so the first judgement
                // stores 1.
                grades.TryGetValue(j.Grade, out var count);
                grades[j.Grade] = count + 1;
            };
            speedBag.Drill.StartRounds(TrainingClock.Now);
            Debug.Log($"[Bot] Speed bag {StationAccess.KeyOf(speedBag.transform)}: working it.");
        }

        /// <summary>
        /// Shared by WorkSpeedBag, which fills it, TapDueBeats, which drains it, and Status, which
        /// reports it.
        /// </summary>
        SpeedBagTrainingController speedBag;
        readonly Queue<ScheduledBeat> beatsDue = new Queue<ScheduledBeat>();
        readonly Dictionary<BeatGrade, int> grades = new Dictionary<BeatGrade, int>();
        int taps;

        /// <summary>
        /// Presses each beat as it comes due: a left hook for the lowest call code, a right hook for
        /// the rest. Beats later than the lateness window are dropped without a press.
        /// </summary>
        void TapDueBeats()
        {
            // With no bag or no active training, the queue is emptied so stale beats are never
            // pressed.
            if (speedBag == null || !speedBag.TrainingActive) { beatsDue.Clear(); return; }
            // A drill that has stopped while the bag is still held gets its rounds restarted; the
            // beats queued before belong to the old rounds.
            if (speedBag.Drill.Mode == DrillMode.Freestyle)
            {
                beatsDue.Clear();
                speedBag.Drill.StartRounds(TrainingClock.Now);
            }
            // Drops beats that are too old: with a target of 10.0 and Now at 10.25, 10.0 < 10.05,
            // so the beat is dropped.
            while (beatsDue.Count > 0 && beatsDue.Peek().TargetTime < TrainingClock.Now - TapLateness)
                beatsDue.Dequeue(); // too late to press
            // A beat targeted at 10.0 becomes pressable from 9.97. At most one press happens per
            // frame, so beats close together go out on successive frames.
            if (beatsDue.Count > 0 && TrainingClock.Now >= beatsDue.Peek().TargetTime - TapEarliness)
            {
                var beat = beatsDue.Dequeue();
                // A call code of 0 or less maps to a lead hook; any positive code maps to a rear
                // hook.
                TrainingInput.PressScripted(beat.Call.Code <= 0 ? PunchType.LeadHook : PunchType.RearHook);
                taps++;
            }
        }

        /// <summary>Press before the target by up to this.</summary>
        const double TapEarliness = 0.03;
        /// <summary>
        /// Beats whose target is further in the past than this, in TrainingClock units, are skipped
        /// without a press.
        /// </summary>
        const double TapLateness = 0.2;

        /// <summary>
        /// Steps up to a heavy bag, enters its training mode and holds there.
        /// </summary>
        IEnumerator HoldStation()
        {
            while (MultiplayerSession.Instance == null || MultiplayerSession.Instance.Current != MultiplayerSession.State.Online)
                yield return null;
            yield return new WaitForSecondsRealtime(1f); // let the scene spawn its objects

            // The heavy bag with the lowest station key, so every run picks the same one.
            BoxerPunchTrainingController station = null;
            // Only active bags are considered, and each candidate replaces the current one when
            // its key sorts lower by ordinal comparison.
            foreach (var candidate in FindObjectsByType<BoxerPunchTrainingController>(FindObjectsInactive.Exclude))
            {
                if (station == null || string.CompareOrdinal(StationAccess.KeyOf(candidate.transform), StationAccess.KeyOf(station.transform)) < 0)
                    station = candidate;
            }
            if (station == null) { Debug.LogWarning("[Bot] No heavy bag here."); yield break; }
            player.ScriptedMove = Vector2.zero; // hold position
            Teleport(station.transform.position);
            yield return new WaitForSecondsRealtime(0.5f);

            bool heldBefore = StationAccess.IsHeldByOther(station);
            // The return value is ignored; success is read back from TrainingActive afterwards.
            station.EnterTrainingMode();
            Debug.Log($"[Bot] Station {StationAccess.KeyOf(station.transform)}: " +
                      $"{(station.TrainingActive ? "holding" : "entry failed")} (held by another player: {heldBefore}).");
        }

        void Update()
        {
            // quitAt is reset first, so Quit cannot run again on later frames when
            // Application.Quit doesn't end the process at once, as in the editor.
            if (quitAt >= 0f && Time.unscaledTime >= quitAt)
            {
                quitAt = -1f;
                Quit(0);
                return;
            }

            // Session changes are tracked every frame, even while no player is found.
            TrackSession();
            if (player != null) Drive();

            if (nextTravel >= 0f && Time.unscaledTime >= nextTravel)
            {
                nextTravel = -1f;
                // If sceneKey is not in TravelOrder, IndexOf returns -1 and (−1 + 1) % 3 picks
                // lobby. From storefront, (2 + 1) % 3 wraps back to lobby.
                int i = Array.IndexOf(TravelOrder, sceneKey);
                var next = TravelOrder[(i + 1) % TravelOrder.Length];
                Debug.Log($"[Bot] Travelling {sceneKey} -> {next}.");
                TransitionController.TravelTo(SceneKeys.UnitySceneFor(next));
            }

            // nextStatus starts at 0, so the first Update logs a status line right away.
            if (Time.unscaledTime >= nextStatus)
            {
                nextStatus = Time.unscaledTime + 5f;
                Status();
            }
        }

        static readonly string[] TravelOrder = { "lobby", "gym", "storefront" };

        // --- movement -------------------------------------------------------------

        void Drive()
        {
            if (mode == "speedbag")
            {
                TapDueBeats();
                return;
            }
            // Station-style modes stand still, because their coroutines already placed the player.
            if (mode == "idle" || mode == "station"
                || mode == "sit" || mode == "vote") return;
            float now = Time.unscaledTime;

            if (mode == "teleport" && now >= nextTeleport)
            {
                // A forward jump no walk reaches.
                nextTeleport = now + 1f;
                // Jumps 20 units along the player's facing once a second, starting 8 s after
                // arrival.
                Teleport(player.transform.position + player.transform.forward * 20f);
                return;
            }

            // Pick a new heading when stuck: a headless bot wedged against a wall would otherwise
            // sit there for the rest of the test.
            var pos = player.transform.position;
            // A square-distance threshold of 0.0004 means under 0.02 units of motion per frame. At
            // 30 fps, about 18 such frames exceed 0.6 s.
            stuckFor = (pos - lastPos).sqrMagnitude < 0.0004f ? stuckFor + Time.unscaledDeltaTime : 0f;
            lastPos = pos;

            if (now >= nextTurn || stuckFor > 0.6f)
            {
                // A uniform heading in radians, turned into a unit move vector.
                float heading = (float)(rng.NextDouble() * Math.PI * 2.0);
                player.ScriptedMove = new Vector2(Mathf.Cos(heading), Mathf.Sin(heading));
                player.ScriptedRun = rng.NextDouble() < 0.3;
                // The next turn comes 2 to 5 s later; runs are chosen 30% of the time.
                nextTurn = now + 2f + (float)rng.NextDouble() * 3f;
                stuckFor = 0f;
            }

            if (now >= nextPunch)
            {
                player.QueueScriptedPunch(rng.NextDouble() < 0.5 ? PunchType.LeadHook : PunchType.RearHook);
                // Lead and rear hooks are equally likely, and punches come 3 to 7 s apart.
                nextPunch = now + 3f + (float)rng.NextDouble() * 4f;
            }
        }

        /// <summary>
        /// Disable the controller around the move, so it doesn't fight the direct position change.
        /// </summary>
        void Teleport(Vector3 position)
        {
            var controller = player.GetComponent<CharacterController>();
            if (controller != null) controller.enabled = false;
            player.transform.position = position;
            // Pushes the new transform into physics before the controller is enabled again.
            Physics.SyncTransforms();
            if (controller != null) controller.enabled = true;
        }

        // --- observation ----------------------------------------------------------

        void TrackSession()
        {
            var session = MultiplayerSession.Instance;
            if (session == null) return;
            // Acts only on changes of state, so each transition is logged once.
            if (session.Current != lastState)
            {
                if (session.Current == MultiplayerSession.State.Online) joins++;
                else if (lastState == MultiplayerSession.State.Online || lastState == MultiplayerSession.State.Connecting)
                {
                    // Records why the bot left Online or Connecting; if there is no network or no
                    // reason, it records an empty string.
                    lastDisconnect = session.Network != null ? session.Network.DisconnectReason ?? "" : "";
                }

                // lastDisconnect is not cleared on rejoin, so later non-online transitions also
                // show the most recent reason.
                Debug.Log($"[Bot] {lastState} -> {session.Current}" +
                          (!string.IsNullOrEmpty(lastDisconnect) && session.Current != MultiplayerSession.State.Online
                              ? $" (reason '{lastDisconnect}')" : ""));
                lastState = session.Current;
            }
        }

        string lastDisconnect = "";
        /// <summary>
        /// Each remote peer's position at the previous status, keyed by owner client id and used to
        /// count peers that moved between samples.
        /// </summary>
        readonly Dictionary<ulong, Vector3> peerPositions = new Dictionary<ulong, Vector3>();

        void Status()
        {
            var session = MultiplayerSession.Instance;
            var net = session != null ? session.Network : null;
            // Counts as online only when the session state, the network object and the client
            // connection all agree.
            bool online = session != null && session.Current == MultiplayerSession.State.Online && net != null && net.IsConnectedClient;

            int peers = 0, moved = 0, stepping = 0;
            string phase = "-";
            var alive = new HashSet<ulong>();
            foreach (var link in NetworkPlayerLink.All)
            {
                if (link == null) continue;
                if (link.IsOwner)
                {
                    // The owning link is the bot itself: its decoded phase is shown, with "-" for
                    // a negative value, and it is not counted as a peer.
                    float p = ClipPhase.Decode(link.ClipPhaseWire.Value);
                    phase = p < 0 ? "-" : p.ToString("F2");
                    continue;
                }

                peers++;
                if (link.ClipPhaseWire.Value != 0) stepping++;
                alive.Add(link.OwnerClientId);
                var p0 = link.transform.position;
                // Counted as moved after more than 0.1 units since the previous sample; a newly
                // seen peer is only recorded.
                if (peerPositions.TryGetValue(link.OwnerClientId, out var previous) && (p0 - previous).sqrMagnitude > 0.01f) moved++;
                peerPositions[link.OwnerClientId] = p0;
            }
            // Iterates over a copy of the keys because removing entries during enumeration of the
            // dictionary would throw.
            foreach (var id in new List<ulong>(peerPositions.Keys)) if (!alive.Contains(id)) peerPositions.Remove(id);

            ulong rtt = 0;
            if (online)
            {
                // RTT is sampled only while online. Offline samples log 0 and are left out of the
                // mean.
                rtt = net.NetworkConfig.NetworkTransport.GetCurrentRtt(NetworkManager.ServerClientId);
                rttSum += rtt;
                rttSamples++;
                onlineSamples++;
                maxPeers = Math.Max(maxPeers, peers);
            }
            statusSamples++;

            Debug.Log($"[Bot] {(online ? "online" : session != null ? session.Current.ToString().ToLowerInvariant() : "no-session")} " +
                      $"scene={sceneKey} peers={peers} moved={moved} stepping={stepping} phase={phase} taps={taps}{GradeSummary()} " +
                      $"rtt={rtt}ms fps={1f / Mathf.Max(Time.unscaledDeltaTime, 0.001f):F0}");
        }

        string GradeSummary()
        {
            // With no grades, nothing is added, so the status line has no grades field.
            if (grades.Count == 0) return string.Empty;
            var sb = new StringBuilder(" grades=");
            // Appends each grade as Key:Value followed by a space, then trims the final space.
            foreach (var kv in grades) sb.Append(kv.Key).Append(':').Append(kv.Value).Append(' ');
            return sb.ToString().TrimEnd();
        }

        void Quit(int code)
        {
            if (!string.IsNullOrEmpty(resultPath))
            {
                try
                {
                    var summary = new Summary
                    {
                        mode = mode,
                        scene = sceneKey,
                        joins = joins,
                        maxPeers = maxPeers,
                        onlineFraction = statusSamples > 0 ? (float)onlineSamples / statusSamples : 0f,
                        meanRttMs = rttSamples > 0 ? (float)(rttSum / rttSamples) : 0f,
                        lastDisconnect = lastDisconnect,
                    };
                    // JsonUtility writes the public fields of the serializable Summary. A failure
                    // is only logged, so the quit still goes ahead.
                    File.WriteAllText(resultPath, JsonUtility.ToJson(summary));
                }
                catch (Exception e)
                {
                    Debug.LogWarning($"[Bot] Couldn't write {resultPath}: {e.Message}");
                }
            }

            Debug.Log($"[Bot] Done: joins={joins} maxPeers={maxPeers} online={onlineSamples}/{statusSamples} " +
                      $"rtt={(rttSamples > 0 ? rttSum / rttSamples : 0):F0}ms lastDisconnect='{lastDisconnect}'.");
            // Shuts the network down before exiting, when a session and network exist.
            MultiplayerSession.Instance?.Network?.Shutdown();
            Application.Quit(code);
        }

        /// <summary>
        /// Its field names become the keys of the JSON result file.
        /// </summary>
        [Serializable]
        sealed class Summary
        {
            public string mode;
            public string scene;
            public int joins;
            public int maxPeers;
            public float onlineFraction;
            public float meanRttMs;
            public string lastDisconnect;
        }
    }
}
