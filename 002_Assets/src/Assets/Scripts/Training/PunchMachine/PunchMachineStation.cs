/*
 * Runs an arcade power-punch game on a training station, as a phase machine stepped by
 * OnPunchStationTick. A press during the sweep freezes the bar and plays the punch clip. The hit
 * resolves when the clip reaches contactTime, or on a failsafe timeout, using a glove speed
 * sampled from the right-hand bone. Score combines a jittered power reading with a timing
 * multiplier, and keeps the best over PunchMachineScoring.Attempts tries before submitting it to
 * PunchMachineRecords. LateUpdate only reads that state to draw the cabinet and HUD, or an attract
 * or in-use screen when training is inactive.
 */
using System;
using Eltedor.Characters;
using Eltedor.Multiplayer;
using UnityEngine;

namespace Eltedor.Training.PunchMachine
{
    /// <summary>
    /// The power punch cabinet. A sweeping bar; the player fixes it with a
    /// punch and the number that comes back is a force reading. The hit
    /// lands at the clip's contact time and is reported as a landed fist
    /// strike on the pad. Three tries; the best score goes to the
    /// cabinet's high-score table, then a punch starts a new game.
    /// </summary>
    public sealed class PunchMachineStation : PunchStation, IStationCameraFraming
    {
        /// <summary>
        /// machineId is appended to "punch-machine-" for StationId and is the key for
        /// PunchMachineRecords.Submit and Top, so cabinets with the same id share one table.
        /// </summary>
        [Header("Punch machine")]
        [Tooltip("Stable id for this cabinet's high-score table: a, b...")]
        [SerializeField] private string machineId = "a";
        /// <summary>
        /// If unassigned, Awake searches the display's children, inactive ones included; with no
        /// pad, a hit uses a point 1.37 m above the station and a 0.2 m radius, and nothing is
        /// moved.
        /// </summary>
        [SerializeField] private PunchMachinePad pad;
        /// <summary>
        /// Found among the parents when unassigned; LateUpdate draws nothing, HUD included, while
        /// this is null.
        /// </summary>
        [SerializeField] private PunchMachineDisplay display;
        /// <summary>
        /// Every use is null-checked, so the game runs without a HUD.
        /// </summary>
        [SerializeField] private PunchMachineHud hud;
        [Tooltip("Where the camera aims, between the ball and the score window.")]
        [SerializeField] private Transform cameraFocus;
        /// <summary>
        /// Camera metres right of the boxer: over the punching shoulder, so
        /// the glove and the ball are both in shot.
        /// </summary>
        [Tooltip("Camera metres right of the boxer: over the punching shoulder, so the glove and the ball are both in shot.")]
        [SerializeField] private float cameraSideOffset = 0.95f;
        /// <summary>
        /// Exposed through IStationCameraFraming, which is active only while training is active.
        /// </summary>
        [SerializeField] private float cameraDistance = 3f;
        /// <summary>
        /// When null, Play returns without sound.
        /// </summary>
        [SerializeField] private AudioSource sfx;

        /// <summary>
        /// punchState names the layer-0 animator state that Throw crossfades into; OwnTime compares
        /// its hash with shortNameHash, so it must be the state's short name.
        /// </summary>
        [Header("Punch")]
        [SerializeField] private string punchState = "PM Cross";
        /// <summary>
        /// Normalised time of the (trimmed) clip at which the glove meets
        /// the ball.
        /// </summary>
        [Tooltip("Normalised time of the (trimmed) clip at which the glove meets the ball's face. Measured by sampling the clip on the live rig; the builder's mark is solved for it.")]
        [SerializeField, Range(0f, 1f)] private float contactTime = 0.426f;
        /// <summary>
        /// Crossfade length in seconds, passed to CrossFadeInFixedTime.
        /// </summary>
        [SerializeField] private float punchFade = 0.1f;
        /// <summary>
        /// On landing the animator runs at 0.02 speed for this many unscaled seconds; zero or less
        /// skips the freeze.
        /// </summary>
        [SerializeField] private float hitStopSeconds = 0.09f;
        /// <summary>Impulse per m/s of glove speed, as FistHitDetector.</summary>
        [Tooltip("Impulse per m/s of glove speed, as FistHitDetector.")]
        [SerializeField] private float impulsePerMeterPerSecond = 1.8f;

        /// <summary>
        /// Starting waits at least this long, and also until the pad is at rest, before the first
        /// try.
        /// </summary>
        [Header("Timing")]
        [SerializeField] private float startDelay = 0.9f;
        /// <summary>
        /// How long Reveal blinks the zone before the sweep starts.
        /// </summary>
        [SerializeField] private float revealDuration = 0.9f;
        /// <summary>
        /// Minimum time a result shows; the next try also waits for the pad to come to rest.
        /// </summary>
        [SerializeField] private float resultDuration = 2.2f;
        /// <summary>
        /// Time for the shown score to ease up from 0 to lastScore; the HUD receives the same
        /// value.
        /// </summary>
        [SerializeField] private float countUpDuration = 0.9f;
        /// <summary>After the last try, how long before a punch starts a new game.</summary>
        [Tooltip("After the last try, how long before a punch starts a new game.")]
        [SerializeField] private float replayLockout = 1.2f;
        /// <summary>
        /// Sensor noise on the power reading, +/- fraction. Real machines
        /// wobble too.
        /// </summary>
        [Tooltip("Sensor noise on the power reading, +/- fraction. Real machines wobble too.")]
        [SerializeField, Range(0f, 0.1f)] private float powerJitter = 0.03f;

        /// <summary>
        /// Idle off the station; each try runs Reveal, Sweep, Strike, Result, then either another
        /// Reveal or, after the last try, GameOver.
        /// </summary>
        private enum Phase { Idle, Starting, Reveal, Sweep, Strike, Result, GameOver }

        private Phase phase;
        /// <summary>
        /// Seconds since the last SetPhase, advanced only in OnPunchStationTick; every phase
        /// timeout and display flash reads it.
        /// </summary>
        private float phaseTime;
        /// <summary>
        /// (-1, -1) before the first try; each try's zone is passed back into NextZone, so the next
        /// zone can depend on it.
        /// </summary>
        private PunchMachineZone zone = new PunchMachineZone(-1, -1);
        private int attempt;
        /// <summary>
        /// Advanced only in Sweep, so BarPosition stops moving once a press leaves that phase.
        /// </summary>
        private float sweepTime;
        /// <summary>
        /// Row and position of the bar at the press; -1 while none is frozen.
        /// </summary>
        private int frozenRow = -1;
        private float frozenPosition = -1f;
        private int lastScore;
        private int bestScore;
        /// <summary>
        /// Place returned by PunchMachineRecords.Submit; 0 triggers the record blip and flashing
        /// caption; -1 until a game finishes.
        /// </summary>
        private int lastPlace = -1;
        /// <summary>
        /// Last count shown, so a tick plays only when the count enters a new block of 37.
        /// </summary>
        private int lastTickShown;
        private PunchMachineTiming lastTiming;
        private float lastPower01;
        private float lastImpulse;
        private float lastMultiplier;
        /// <summary>
        /// One generator feeds both zone selection and power jitter.
        /// </summary>
        private readonly System.Random rng = new();
        private PlayerCameraFollow cameraFollow;

        /// <summary>
        /// Countdown so StationAccess is polled at most every 0.5 s while idle.
        /// </summary>
        private float heldPoll;
        private bool heldByOther;
        /// <summary>
        /// Drives the ping-pong bar on a cabinet someone else holds.
        /// </summary>
        private float attractClock;

        /// <summary>
        /// Hash of punchState while a throw is in flight, 0 otherwise; PunchPlaying, TrackPunch and
        /// OwnTime all test it.
        /// </summary>
        private int punchHash;
        /// <summary>
        /// Makes Land score once per throw and stops glove sampling after contact.
        /// </summary>
        private bool landed;
        private float thrownAt;
        private Transform glove;
        private Vector3 gloveLast;
        /// <summary>
        /// Smoothed glove speed in m/s, reset by each Throw.
        /// </summary>
        private float gloveSpeed;
        /// <summary>
        /// False until the first sample, so the first frame only records a position instead of
        /// measuring against a stale one.
        /// </summary>
        private bool gloveTracked;
        /// <summary>
        /// Unscaled time when the hit stop ends; negative when none is active.
        /// </summary>
        private float hitStopUntil = -1f;

        /// <summary>
        /// Cast to int as the index into PunchMachineSfx.Get, so member order matters.
        /// </summary>
        private enum Blip { Coin, Ready, Go, Hit, Perfect, Tick, Over, Record }

        public override string StationId => "punch-machine-" + machineId;
        protected override string DefaultLabel => "Power Punch";
        protected override string DefaultCode => "ST-08";
        protected override IBeatVocabulary CreateVocabulary() => new PunchVocabulary(StationId);
        public override IPunchTarget ExpectedTarget => pad;

        /// <summary>
        /// The station's own HUD carries the numbers; the shared training
        /// HUD stays hidden.
        /// </summary>
        public override bool ShowsTrainingHud => false;

        /// <summary>The cabinet takes no drill controls.</summary>
        protected override bool UsesDrillControls => false;

        /// <summary>
        /// Power is read from the glove speed at contact, unscaled.
        /// </summary>
        public override float PunchPowerScale => 1f;

        public bool CameraFramingActive => TrainingActive;
        /// <summary>
        /// Without cameraFocus, the camera aims 1.5 m above the station.
        /// </summary>
        public Vector3 CameraFocusPoint => cameraFocus != null ? cameraFocus.position : transform.position + Vector3.up * 1.5f;
        public float CameraSideOffset => cameraSideOffset;
        public float CameraDistance => cameraDistance;

        public string MachineId => machineId;
        public int Attempt => attempt;
        public PunchMachineZone Zone => zone;
        public bool Sweeping => phase == Phase.Sweep;
        public bool Striking => phase == Phase.Strike;
        public bool ShowingResult => phase == Phase.Result;
        public bool GameOver => phase == Phase.GameOver;
        /// <summary>
        /// A punch restarts only after replayLockout seconds in GameOver.
        /// </summary>
        public bool ReplayReady => phase == Phase.GameOver && phaseTime >= replayLockout;

        public int LastScore => lastScore;
        public int BestScore => bestScore;
        public float LastImpulse => lastImpulse;
        public float LastPower01 => lastPower01;
        public float LastMultiplier => lastMultiplier;
        public PunchMachineTiming LastTiming => lastTiming;
        /// <summary>
        /// Counts sweep presses and replay presses; PunchesThrown counts only throws.
        /// </summary>
        public int AcceptedPresses { get; private set; }
        public int PunchesThrown { get; private set; }
        public float FrozenPosition => frozenPosition;
        /// <summary>
        /// Recomputed on each read from sweepTime and attempt, never stored.
        /// </summary>
        public float BarPosition => PunchMachineScoring.BarPosition(sweepTime, attempt);
        public int CurrentRow => PunchMachineScoring.SegmentAt(BarPosition);
        public PunchMachinePad Pad => pad;
        /// <summary>
        /// What is playing right now, or null once the strike has resolved.
        /// </summary>
        public string PunchPlaying => punchHash != 0 ? punchState : null;
        public string PunchState => punchState;
        public float ContactTime => contactTime;
        public PunchMachineHud Hud => hud;

        /// <summary>
        /// Resolves missing references from the hierarchy; display is resolved first because the
        /// pad search runs under it.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            if (display == null)
            {
                display = GetComponentInParent<PunchMachineDisplay>();
            }
            if (pad == null && display != null)
            {
                pad = display.GetComponentInChildren<PunchMachinePad>(true);
            }
            if (hud == null)
            {
                hud = GetComponentInParent<PunchMachineHud>();
            }
        }

        protected override void OnPunchStationEntered()
        {
            punchHash = 0;
            // The right-hand bone exists only on humanoid rigs; without it gloveSpeed stays 0 and
            // Land falls back to an impulse of 10.
            glove = animator != null && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.RightHand) : null;
            NewGame();
        }

        protected override void OnPunchStationExiting()
        {
            // Restores animator speed first, so leaving mid-freeze does not leave the rig slowed.
            EndHitStop();
            punchHash = 0;
            if (hud != null)
            {
                hud.Show(false);
            }
            SetPhase(Phase.Idle);
        }

        /// <summary>
        /// Resets per-game state only; the shared high-score table is untouched.
        /// </summary>
        private void NewGame()
        {
            attempt = 0;
            bestScore = 0;
            lastScore = 0;
            lastPlace = -1;
            zone = new PunchMachineZone(-1, -1);
            if (hud != null)
            {
                hud.Clear();
            }
            Play(Blip.Coin);
            SetPhase(Phase.Starting);
        }

        protected override void OnPunchStationTick(float deltaTime)
        {
            phaseTime += deltaTime;
            // Unscaled time lets the hit stop end on schedule whatever the time scale is.
            if (hitStopUntil > 0f && Time.unscaledTime >= hitStopUntil)
            {
                EndHitStop();
            }

            PunchType? punch = TrainingInput.ReadPunch();
            // Only punch values below 8 count; Press then drops any press outside Sweep or a ready
            // replay.
            if (punch.HasValue && (int)punch.Value < 8)
            {
                Press();
            }

            TrackPunch(deltaTime);

            // With no pad, the waits for a calm pad pass at once.
            bool calm = pad == null || pad.AtRest;
            switch (phase)
            {
                case Phase.Starting:
                    if (phaseTime >= startDelay && calm)
                    {
                        BeginAttempt();
                    }
                    break;
                case Phase.Reveal:
                    if (phaseTime >= revealDuration)
                    {
                        // Reset here so each try's bar starts from the beginning of its sweep.
                        sweepTime = 0f;
                        SetPhase(Phase.Sweep);
                        Play(Blip.Go);
                    }
                    break;
                case Phase.Sweep:
                    sweepTime += deltaTime;
                    break;
                case Phase.Strike:
                    // Failsafe: a punch that lands nowhere still resolves.
                    if (phaseTime > 1.2f)
                    {
                        Land();
                    }
                    break;
                case Phase.Result:
                    if (phaseTime >= resultDuration && calm)
                    {
                        // attempt counts up in BeginAttempt; with Attempts at 3, results 1 and 2
                        // start another try and result 3 ends the game.
                        if (attempt < PunchMachineScoring.Attempts)
                        {
                            BeginAttempt();
                        }
                        else
                        {
                            FinishGame();
                        }
                    }
                    break;
            }
        }

        /// <summary>One exchange's input, however its punch arrived.</summary>
        public void Press()
        {
            // Presses in Starting, Reveal, Strike, Result or a locked GameOver are dropped and not
            // counted.
            if (!TrainingActive)
            {
                return;
            }
            if (phase == Phase.Sweep)
            {
                AcceptedPresses++;
                // Score later reads frozenPosition for the timing multiplier, and LateUpdate draws
                // frozenRow during the strike.
                frozenPosition = BarPosition;
                frozenRow = PunchMachineScoring.SegmentAt(frozenPosition);
                SetPhase(Phase.Strike);
                Throw();
            }
            else if (ReplayReady)
            {
                AcceptedPresses++;
                NewGame();
            }
        }

        /// <summary>
        /// Hits are resolved at the clip's contact time, not here.
        /// </summary>
        protected override void OnPunchAccepted(Vector3 hitPoint, Vector3 direction, float impulse) { }

        /// <summary>
        /// Resets per-throw measurement; without an animator, punchHash stays 0, nothing is
        /// tracked, and the Strike failsafe lands after 1.2 s with the fallback impulse.
        /// </summary>
        private void Throw()
        {
            PunchesThrown++;
            landed = false;
            gloveTracked = false;
            gloveSpeed = 0f;
            thrownAt = Time.time;
            if (animator == null)
            {
                return;
            }
            punchHash = Animator.StringToHash(punchState);
            BeginPunchAnimationState();
            // Layer 0, starting the punch state at normalised time 0.
            animator.CrossFadeInFixedTime(punchHash, punchFade, 0, 0f);
        }

        // -- measurement ----

        private void TrackPunch(float deltaTime)
        {
            if (punchHash == 0)
            {
                return;
            }
            // Samples only outside a hit stop and before contact, so the speed reflects the swing
            // approaching the ball.
            if (glove != null && deltaTime > 0f && hitStopUntil < 0f && !landed)
            {
                Vector3 position = glove.position;
                if (gloveTracked)
                {
                    // Moves 60% toward the new sample: from 5 m/s, a 0.1 m step in 0.01 s (10 m/s)
                    // gives 5 + 0.6 × 5 = 8 m/s.
                    gloveSpeed = Mathf.Lerp(gloveSpeed, (position - gloveLast).magnitude / deltaTime, 0.6f);
                }
                gloveLast = position;
                gloveTracked = true;
            }

            // No reading within 0.25 s of the throw is treated as a crossfade still starting;
            // after that the throw is dropped, and Strike relies on the failsafe.
            if (!OwnTime(out float normalized))
            {
                if (Time.time - thrownAt < 0.25f)
                {
                    // The crossfade not yet showing: keep the throw alive.
                    return;
                }
                punchHash = 0;
                return;
            }
            // Contact is the first tick at or past contactTime, so a frame may overshoot it
            // slightly.
            if (!landed && phase == Phase.Strike && normalized >= contactTime)
            {
                Land();
            }
        }

        private void Land()
        {
            // The guard lets both the contact check and the failsafe call Land safely more than
            // once.
            if (landed || phase != Phase.Strike)
            {
                return;
            }
            landed = true;
            if (animator != null && punchHash != 0)
            {
                // Snaps the clip back to contactTime so the frozen pose shows the glove at
                // contact.
                animator.Play(punchHash, 0, contactTime);
                if (hitStopSeconds > 0f)
                {
                    animator.speed = 0.02f;
                    hitStopUntil = Time.unscaledTime + hitStopSeconds;
                }
            }

            // The hit point sits on the ball's near surface: a centre of (0, 1.37, 1), radius 0.2
            // and direction +Z give (0, 1.37, 0.8).
            Vector3 ball = pad != null ? pad.BallCentre : transform.position + Vector3.up * 1.37f;
            Vector3 direction = GetPlayerToTargetDirection();
            Vector3 hitPoint = ball - direction * (pad != null ? pad.BallRadius : 0.2f);
            // 8 m/s × 1.8 gives 14.4; a reading of 0.1 or less is replaced by 10.
            float impulse = gloveSpeed * impulsePerMeterPerSecond;
            if (impulse <= 0.1f)
            {
                impulse = 10f;
            }
            if (pad != null)
            {
                pad.ApplyPunch(hitPoint, direction, impulse);
                // Report the hit as a landed fist strike on this cabinet.
                FistHitDetector.ReportLanded(pad, hitPoint, direction, impulse);
            }
            Score(hitPoint, direction, impulse);
        }

        private void Score(Vector3 hitPoint, Vector3 direction, float impulse)
        {
            lastImpulse = impulse;
            lastMultiplier = PunchMachineScoring.Multiplier(frozenPosition, zone, out lastTiming);
            // A factor in [1 − powerJitter, 1 + powerJitter): with jitter 0.03, NextDouble 0.75
            // gives 1.015.
            float sensed = 1f + ((float)rng.NextDouble() * 2f - 1f) * powerJitter;
            lastPower01 = Mathf.Clamp01(PunchMachineScoring.Power01(impulse) * sensed);
            lastScore = PunchMachineScoring.Score(lastPower01, lastMultiplier);
            // The best of the game's tries is what FinishGame submits.
            bestScore = Mathf.Max(bestScore, lastScore);
            lastTickShown = 0;

            SetPhase(Phase.Result);
            Play(lastTiming == PunchMachineTiming.Perfect ? Blip.Perfect : Blip.Hit);

            if (hud != null)
            {
                hud.ShowResult(lastScore, lastTiming, frozenPosition, countUpDuration);
            }
            // Score over 999 is used as full scale here, as in the meter fill; 500 launches at
            // about 0.5.
            if (pad != null)
            {
                // Launch harder for a better score.
                pad.Launch(lastScore / 999f);
            }
            // Looked up once, then cached.
            if (cameraFollow == null)
            {
                cameraFollow = FindAnyObjectByType<PlayerCameraFollow>();
            }
            if (cameraFollow != null)
            {
                // Shake impulse is scaled from 0.5× at score 0 up to 1.5× at score 999.
                cameraFollow.NotifyHeavyBagPunchImpact(
                    hitPoint,
                    direction,
                    impulse * (0.5f + lastScore / 999f));
            }
        }

        /// <summary>
        /// Scores a synthetic reading (harness): the same machine, the
        /// same maths, without an animator to drive.
        /// </summary>
        public void ScoreSynthetic(float position01, float impulse)
        {
            // Works only during Sweep; skips Strike, the animator, glove tracking and
            // FistHitDetector, and hits the ball centre, but Score still applies jitter.
            if (phase != Phase.Sweep)
            {
                return;
            }
            frozenPosition = position01;
            frozenRow = PunchMachineScoring.SegmentAt(position01);
            Vector3 ball = pad != null ? pad.BallCentre : transform.position;
            Vector3 direction = GetPlayerToTargetDirection();
            if (pad != null)
            {
                pad.ApplyPunch(ball, direction, impulse);
            }
            Score(ball, direction, impulse);
        }

        /// <summary>
        /// During a crossfade the next state is checked first; a current state counts only while t
        /// &lt; 1, so a finished clip reads as not playing.
        /// </summary>
        private bool OwnTime(out float t)
        {
            t = 0f;
            if (animator == null || punchHash == 0)
            {
                return false;
            }
            AnimatorStateInfo next = animator.GetNextAnimatorStateInfo(0);
            if (next.shortNameHash == punchHash)
            {
                t = next.normalizedTime;
                return true;
            }
            AnimatorStateInfo current = animator.GetCurrentAnimatorStateInfo(0);
            if (current.shortNameHash == punchHash)
            {
                t = current.normalizedTime;
                return t < 1f;
            }
            return false;
        }

        private void EndHitStop()
        {
            if (animator != null)
            {
                // Always restores speed 1, whatever it was before the hit stop.
                animator.speed = 1f;
            }
            hitStopUntil = -1f;
        }

        // -- sequencing ----

        private void BeginAttempt()
        {
            // attempt is incremented first, so NextZone receives the 1-based number of the new
            // try.
            attempt++;
            zone = PunchMachineScoring.NextZone(rng, attempt, zone);
            frozenRow = -1;
            SetPhase(Phase.Reveal);
            Play(Blip.Ready);
        }

        private void FinishGame()
        {
            // Submits the game's best score under the selected character id.
            lastPlace = PunchMachineRecords.Submit(machineId, bestScore, PlayerName());
            SetPhase(Phase.GameOver);
            Play(lastPlace == 0 ? Blip.Record : Blip.Over);
            if (hud != null)
            {
                hud.ShowGameOver(bestScore, lastPlace == 0, RecordLine());
            }
        }

        private void SetPhase(Phase p)
        {
            phase = p;
            // Every phase change restarts phaseTime, which all timeouts and flashes depend on.
            phaseTime = 0f;
        }

        private static string PlayerName()
        {
            PlayerCharacterService characters = PlayerCharacterService.Instance;
            // Falls back to "PLAYER" when no character service exists.
            return characters != null ? characters.SelectedId : "PLAYER";
        }

        // -- presentation ----

        private void LateUpdate()
        {
            // Runs after the tick and only reads state.
            if (display == null)
            {
                return;
            }
            float t = Time.time;
            if (!TrainingActive)
            {
                IdlePresentation(t);
                return;
            }

            if (hud != null)
            {
                hud.Show(true);
            }
            display.SetStrips(t, true);
            // Max(1, attempt) shows "TRY 1" during Starting, while attempt is still 0.
            string tag = "TRY " + Mathf.Max(1, attempt) + " / " + PunchMachineScoring.Attempts;
            switch (phase)
            {
                case Phase.Starting:
                    display.ShowAttract(t * 3f);
                    if (hud != null)
                    {
                        hud.SetBar(-1f, zone, false);
                    }
                    Text("POWER PUNCH", "", "GET READY", PunchMachineDisplay.Amber);
                    break;
                case Phase.Reveal:
                    // On for 0.13 s of every 0.22 s.
                    bool blink = Mathf.Repeat(phaseTime, 0.22f) < 0.13f;
                    Bar(-1, 1, blink, 1.4f, false);
                    if (hud != null)
                    {
                        hud.SetBar(-1f, zone, blink);
                    }
                    Text(tag, bestScore > 0 ? bestScore.ToString() : "", "WATCH THE GREEN", PunchMachineDisplay.Green);
                    break;
                case Phase.Sweep:
                    int row = CurrentRow;
                    // Sweep progress mod 2: below 1 the bar moves out (+1), above it moves back
                    // (−1); 1.3 gives −1.
                    int dir = Mathf.Repeat(sweepTime * PunchMachineScoring.SweepRate(attempt), 2f) < 1f ? 1 : -1;
                    Bar(row, dir, true, 0.9f + 0.25f * Mathf.Sin(t * 10f), zone.Contains(row));
                    if (hud != null)
                    {
                        hud.SetBar(BarPosition, zone, true);
                    }
                    Text(tag, bestScore > 0 ? bestScore.ToString() : "", "PUNCH!", Color.white);
                    break;
                case Phase.Strike:
                    Bar(frozenRow, 1, true, 1.3f, zone.Contains(frozenRow));
                    if (hud != null)
                    {
                        hud.SetBar(frozenPosition, zone, true);
                    }
                    Text(tag, bestScore > 0 ? bestScore.ToString() : "", "", Color.white);
                    break;
                case Phase.Result:
                    // Max keeps a zero countUpDuration from dividing by zero.
                    float elapsed = Mathf.Clamp01(phaseTime / Mathf.Max(0.01f, countUpDuration));
                    // Ease-out: at elapsed 0.5 it shows 1 − 0.25 = 75%, so a score of 800 reads
                    // 600.
                    int shown = Mathf.RoundToInt(lastScore * (1f - (1f - elapsed) * (1f - elapsed))); // ease-out
                    Color tier;
                    // Marker flashes on for 0.08 s of every 0.14 s during the first 0.55 s.
                    if (phaseTime < 0.55f)
                    {
                        // The bar flashes on the marker first, then the meter rises.
                        bool marker = Mathf.Repeat(phaseTime, 0.14f) < 0.08f;
                        Bar(marker ? frozenRow : -1, 1, true, 1.1f, true);
                    }
                    else
                    {
                        // Meter climbs to score/999 over 0.6 s: score 999 at phaseTime 0.85 fills
                        // to 0.5.
                        float rise = (lastScore / 999f) * Mathf.Clamp01((phaseTime - 0.55f) / 0.6f);
                        display.ShowFill(rise, t);
                    }
                    if (hud != null)
                    {
                        hud.SetBar(frozenPosition, zone, true, PunchMachineHud.TimingColor(lastTiming));
                    }
                    tier = TimingColor(lastTiming);
                    Text(tag, shown.ToString(),
                        elapsed >= 1f ? PunchMachineHud.TimingTag(lastTiming) : "", tier);

                    int segment = shown / 37; // ~27 ticks over the count
                    // A tick plays when the count crosses a multiple of 37; going from 70 to 80
                    // moves from block 1 to block 2.
                    if (elapsed < 1f && segment != lastTickShown / 37)
                    {
                        Play(Blip.Tick);
                    }
                    lastTickShown = shown;
                    break;
                case Phase.GameOver:
                    display.ShowFill(bestScore / 999f, t);
                    if (hud != null)
                    {
                        hud.SetBar(-1f, zone, false);
                    }
                    bool winner = lastPlace == 0;
                    bool flash = Mathf.Repeat(phaseTime, 0.8f) < 0.5f;
                    // On a record, "NEW HIGH SCORE!" flashes; otherwise "YOUR BEST" shows for 2.5
                    // s, then the replay prompt flashes.
                    string caption = winner ? (flash ? "NEW HIGH SCORE!" : "") : phaseTime < 2.5f ? "YOUR BEST" : flash ? "PUNCH TO PLAY AGAIN" : "";
                    Text("GAME OVER", bestScore.ToString(), caption, winner ? PunchMachineDisplay.Green : PunchMachineDisplay.Amber);
                    break;
            }
        }

        /// <summary>
        /// Drawn when this player is not training here: an in-use screen if another holds the
        /// station, else the attract screen.
        /// </summary>
        private void IdlePresentation(float t)
        {
            heldPoll -= Time.deltaTime;
            if (heldPoll <= 0f)
            {
                heldPoll = 0.5f;
                heldByOther = StationAccess.IsHeldByOther(this);
            }
            attractClock += Time.deltaTime;
            display.SetStrips(t, heldByOther);
            // The bar ping-pongs across the whole range once per second each way.
            if (heldByOther)
            {
                // The one in use keeps moving.
                display.ShowBar(PunchMachineScoring.SegmentAt(Mathf.PingPong(attractClock, 1f)), 1, zone, false, 0f, false);
                display.ShowText("IN USE", "", "", PunchMachineDisplay.Green, RecordLine());
                return;
            }
            display.ShowAttract(t);
            // Prompt is on for 0.9 s of every 1.6 s.
            bool call = Mathf.Repeat(t, 1.6f) < 0.9f;
            PunchMachineRecords.Entry top = PunchMachineRecords.Top(machineId);
            // With no record yet, shows 999 and "BEAT THE MACHINE".
            display.ShowText("HIGH SCORE", top != null ? top.score.ToString() : "999",
                call ? "PRESS  E  TO  PLAY" : "", PunchMachineDisplay.Green,
                top != null ? top.name : "BEAT THE MACHINE");
        }

        private void Bar(int row, int dir, bool showZone, float glow, bool hot)
        {
            display.ShowBar(row, dir, zone, showZone, glow, hot);
        }

        private void Text(string top, string score, string caption, Color captionColor)
        {
            string record = RecordLine();
            display.ShowText(top, score, caption, captionColor, record);
        }

        /// <summary>
        /// Anything other than Perfect or Good is shown in a red tone.
        /// </summary>
        private static Color TimingColor(PunchMachineTiming timing)
        {
            switch (timing)
            {
                case PunchMachineTiming.Perfect:
                    return PunchMachineDisplay.Green;
                case PunchMachineTiming.Good:
                    return PunchMachineDisplay.Amber;
                default:
                    return new Color(1f, 0.35f, 0.3f);
            }
        }

        private string RecordLine()
        {
            PunchMachineRecords.Entry top = PunchMachineRecords.Top(machineId);
            // Text shown on every screen, with a placeholder until a record exists.
            return top == null ? "NO RECORD YET" : "RECORD  " + top.score + "  " + top.name;
        }

        private void Play(Blip b)
        {
            if (sfx == null)
            {
                return;
            }
            // A missing clip is skipped; ticks play at 0.35 volume and all other blips at 0.8.
            AudioClip clip = PunchMachineSfx.Get((int)b);
            if (clip != null)
            {
                sfx.PlayOneShot(clip, b == Blip.Tick ? 0.35f : 0.8f);
            }
        }
    }
}
