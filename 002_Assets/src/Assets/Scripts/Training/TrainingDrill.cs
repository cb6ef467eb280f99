/*
 * Runs one practice station's drill. It builds a round timer, a beat clock, its own combo caller,
 * a session tally and stamina from a clamped config, then routes UI calls, frame ticks and player
 * input between them. Caller events are re-raised through the drill's own events, and each
 * judgement is folded into the session before listeners hear it. Round phase changes drive the
 * active caller: Work begins or resumes it, Rest pauses it, and Finished stops it, commits the run
 * and drops back to freestyle. The beat tempo is worked out again whenever the tempo source,
 * difficulty or selected combo changes.
 */
using System;
using UnityEngine;

namespace Eltedor.Training
{
    // The running heart of a practice corner: holds the currently selected
    // combo, the current difficulty and the active mode, and owns the round
    // timer plus the session totals.
    public sealed class TrainingDrill
    {
        readonly IBeatVocabulary vocabulary;
        readonly ComboLibrary library;
        /// <summary>
        /// Set once a run has been handed to TrainingRecords, so a stop and a finish in the same
        /// run cannot record it twice. Only StartRounds clears it.
        /// </summary>
        bool committed;
        /// <summary>
        /// Clock time at which a suspended caller resumes. -1, or any value not above zero, means
        /// no resume is pending.
        /// </summary>
        double callerResumeAt = -1;
        public TrainingDrill(IBeatVocabulary vocabulary, ComboLibrary library, DrillConfig config)
        {
            this.vocabulary = vocabulary;
            this.library = library;
            // Clamped before it is stored and before the round, caller and stamina below read
            // their parts of it.
            config.Clamp();
            Config = config;

            Round = new TrainingRound(config.rounds);
            // Starts on the station's Rookie tempo when the station sets the grid, otherwise at
            // 1.8 beats per second. RetuneBeat replaces either value once a mode or combo is
            // chosen.
            Beat = new SteadyBeatClock(config.tempo.source == TempoSourceKind.Station ? config.tempo.StationBpsFor(DrillDifficulty.Rookie) : 1.8f);
            comboCaller = new ComboCaller(vocabulary, config.scoring, Beat) { UseStationGrid = config.tempo.source == TempoSourceKind.Station };
            Caller = comboCaller;
            // Only the drill's own caller is wired here. A reflex caller is wired when a station
            // offers one through UseReflexCaller.
            Subscribe(comboCaller);
            // Without a vocabulary, the session is filed under the fallback id "station".
            Session = new TrainingSession(vocabulary != null ? vocabulary.StationId : "station", config.scoring);
            Stamina = new TrainingStamina(config.stamina);
            Round.PhaseChanged += OnPhaseChanged;
        }

        public DrillConfig Config { get; private set; }
        public ITrainingStation Owner { get; set; }

        public DrillMode Mode { get; private set; }

        public TrainingRound Round { get; }
        // The caller the drill is CURRENTLY running. Swaps between this drill's own
        // ComboCaller and a station-supplied caller when a reflex combo is selected.
        public IBeatCaller Caller { get; private set; }
        readonly ComboCaller comboCaller;
        IBeatCaller reflexCaller;
        public SteadyBeatClock Beat { get; }

        public float StationTempoOverride { get; private set; }

        public TrainingSession Session { get; }
        public TrainingStamina Stamina { get; }
        public ComboDefinition SelectedCombo { get; private set; }
        /// <summary>
        /// False in freestyle whatever combo is selected. True only during rounds with a selected
        /// combo flagged reflex.
        /// </summary>
        public bool IsReflexRound => Mode == DrillMode.Rounds && SelectedCombo != null && SelectedCombo.reflex;

        public DrillDifficulty Difficulty
        {
            get => difficulty;
            set
            {
                if (difficulty == value) return;
                difficulty = value;
                // Setting the same value does nothing. A real change retunes the beat at the
                // current training clock.
                RetuneBeat(TrainingClock.Now);
            }
        }
        DrillDifficulty difficulty;

        public IBeatVocabulary Vocabulary => vocabulary;

        public event Action<DrillMode> ModeChanged;
        public event Action<ComboDefinition, DrillDifficulty> ComboSelected;
        public event Action<TrainingRunResult> RunCompleted;
        public event Action<ScheduledBeat> BeatCalled;
        public event Action<ScheduledBeat> BeatWindowOpened;
        /// <summary>
        /// Every caller passed here stays subscribed for the drill's lifetime, so the drill's
        /// events carry whatever that caller raises.
        /// </summary>
        void Subscribe(IBeatCaller caller)
        {
            caller.BeatCalled += RaiseBeatCalled;
            caller.BeatWindowOpened += RaiseBeatWindowOpened;
            caller.BeatJudged += RaiseBeatJudged;
            caller.ComboCompleted += RaiseComboCompleted;
        }

        void RaiseBeatCalled(ScheduledBeat b) { if (BeatCalled != null) BeatCalled(b); }
        void RaiseBeatWindowOpened(ScheduledBeat b) { if (BeatWindowOpened != null) BeatWindowOpened(b); }
        void RaiseComboCompleted(ComboRunSummary s) { if (ComboCompleted != null) ComboCompleted(s); }

        public event Action<BeatJudgement> BeatJudged;
        public event Action<ComboRunSummary> ComboCompleted;

        void RaiseBeatJudged(BeatJudgement j)
        {
            // The session takes the judgement first, so BeatJudged listeners read totals that
            // already include it.
            Session.Apply(j);
            if (BeatJudged != null) BeatJudged(j);
        }

        public TrainingRunResult LastResult { get; private set; }

        // Called by a station to hand the drill a reflex caller for combos marked
        // reflex. The drill keeps the last one offered.
        public void UseReflexCaller(IBeatCaller caller)
        {
            // Offering the same caller again is ignored, which keeps it from being subscribed
            // twice.
            if (caller == null || caller == reflexCaller) return;
            reflexCaller = caller;
            // Given the drill's scoring rules at once, so it grades on the same terms as the
            // drill's own caller.
            reflexCaller.Rules = Config.scoring;
            Subscribe(reflexCaller);
        }

        // Swaps which caller the active round runs, per the selected combo.
        void SelectCallerFor(ComboDefinition definition)
        {
            // A reflex combo stays on the drill's own caller until a station has offered a reflex
            // caller.
            IBeatCaller next = definition != null && definition.reflex && reflexCaller != null ? reflexCaller : comboCaller;
            if (next == Caller) return;
            // The outgoing caller is stopped at the current clock before the swap. The incoming
            // one gets the same grid setting and scoring rules.
            Caller.Stop(TrainingClock.Now, false);
            next.UseStationGrid = Config.tempo.source == TempoSourceKind.Station;
            next.Rules = Config.scoring;
            Caller = next;
        }

        // ------------------------------------------------------------------
        // mode + combo control - the surface the UI calls
        // ------------------------------------------------------------------

        public void Enter(double now)
        {
            // Entering always starts in freestyle with fresh stamina and tallies. The first
            // library combo is preselected only when nothing was chosen before.
            Mode = DrillMode.Freestyle;
            Stamina.Reset();
            Session.BeginFreestyle(now);
            if (SelectedCombo == null && library != null && library.Count > 0) SelectCombo(library.Get(0).id);
            RetuneBeat(now);
            if (ModeChanged != null) ModeChanged(Mode);
        }

        // Leaving a station ends whatever practice was in progress.
        public void Exit(double now)
        {
            // A running drill is stopped first, so its run is committed as not completed before
            // the round and caller are halted.
            if (Mode == DrillMode.Rounds) StopRounds(now);
            Round.Abort(now);
            Caller.Stop(now, false);
            Mode = DrillMode.Freestyle;
        }

        public void StartRounds(double now)
        {
            // Without combos there is nothing to grade, so the drill logs a warning and keeps its
            // current mode.
            if (library == null || library.Count == 0)
            {
                Debug.LogWarning($"[TrainingDrill] {Session.StationId} has no combo library; staying in freestyle.");
                return;
            }
            if (SelectedCombo == null) SelectCombo(library.Get(0).id);
            SelectCallerFor(SelectedCombo);
            Mode = DrillMode.Rounds;
            // Clearing the flag lets this run be recorded once. Any pending resume left from an
            // earlier run is dropped.
            committed = false;
            callerResumeAt = -1;
            Stamina.Reset();
            Session.BeginDrill(SelectedCombo != null ? SelectedCombo.id : null, Difficulty, now);
            // Settings are refreshed from the config before Begin, so the countdown and work
            // lengths come from it.
            Round.Settings = Config.rounds;
            RetuneBeat(now);
            // Begin only enters Countdown. The caller starts in OnPhaseChanged when the round
            // first reaches Work.
            Round.Begin(now);
            if (ModeChanged != null) ModeChanged(Mode);
        }

        public void StopRounds(double now)
        {
            if (Mode != DrillMode.Rounds) return;
            // Order matters. The caller stops and the round aborts before CommitRun reads the
            // session totals, and BeginFreestyle wipes those totals only afterwards.
            Caller.Stop(now, false);
            Round.Abort(now);
            CommitRun(completed: false);
            Mode = DrillMode.Freestyle;
            Session.BeginFreestyle(now);
            if (ModeChanged != null) ModeChanged(Mode);
        }

        public void SelectCombo(string comboId)
        {
            if (library == null) return;
            // A null or unknown id falls back to the library's first combo. If neither yields a
            // combo, the current selection is kept.
            ComboDefinition found = library.Find(comboId) ?? library.Get(0);
            if (found == null) return;
            SelectedCombo = found;
            SelectCallerFor(found);
            RetuneBeat(TrainingClock.Now);
            if (ComboSelected != null) ComboSelected(found, Difficulty);
        }

        public void CycleCombo(int direction)
        {
            if (library == null || library.Count == 0) return;
            // A direction of zero or more steps forward and a negative one steps back. The library
            // chooses the neighbour for the current difficulty.
            SelectedCombo = direction >= 0 ? library.NextAfter(SelectedCombo, Difficulty) : library.PreviousBefore(SelectedCombo, Difficulty);
            SelectCallerFor(SelectedCombo);
            RetuneBeat(TrainingClock.Now);
            if (ComboSelected != null) ComboSelected(SelectedCombo, Difficulty);
        }

        // ------------------------------------------------------------------
        // frame tick
        // ------------------------------------------------------------------

        public void Tick(double now, float deltaTime)
        {
            // Stamina ticks in every mode and is told whether the round is resting. Everything
            // below runs only during rounds.
            Stamina.Tick(deltaTime, Round.Phase == RoundPhase.Rest);
            if (Mode != DrillMode.Rounds) return;

            Round.Tick(now);
            if (Round.IsWorking)
            {
                // A suspended caller resumes on the first Work tick at or after its resume time.
                // During Rest the pending resume waits.
                if (callerResumeAt > 0 && now >= callerResumeAt)
                {
                    callerResumeAt = -1;
                    Caller.Resume(now);
                }
                Caller.Tick(now);
                // Work time goes to both the round and the session only while in Work. The
                // session's PerMinute rate is based on it.
                Round.AccumulateWork(deltaTime);
                Session.NoteWorkTime(deltaTime);
            }
        }

        // ------------------------------------------------------------------
        // input / contact
        // ------------------------------------------------------------------

        // Feeds a decoded player input to the caller. Always counted as landed
        // so a freestyle round still tallies a per-minute rate even though it
        // cannot be graded.
        public BeatJudgement Submit(BeatCall call, double now, float power01)
        {
            // Stamina cost and the landed count are charged for every input, graded or not.
            Stamina.Spend(call.StaminaCost);
            Session.NoteLanded(power01);
            // Outside a working round, the input gets an ungraded judgement built right here. It
            // is returned directly and never reaches Session.Apply.
            if (Mode != DrillMode.Rounds || !Round.IsWorking) return new BeatJudgement(-1, BeatCall.None, call, BeatGrade.Perfect, 0f, power01, 0, 0, true);
            // Graded by whichever caller is active, which may be the reflex caller.
            return Caller.SubmitInput(call, now, power01);
        }

        // Pauses the caller for a little while; a later tick resumes it.
        public void SuspendCaller(float seconds)
        {
            if (Mode != DrillMode.Rounds || !Round.IsWorking) return;
            Caller.Pause(TrainingClock.Now);
            // The delay has a floor of 0.05 s, so SuspendCaller(0) pauses until about 0.05 s
            // later. Tick does the resume, not this method.
            callerResumeAt = TrainingClock.Now + Mathf.Max(0.05f, seconds);
        }

        // Records a landed hit that was not graded against the caller - freestyle, or the
        // gap between beats. Kept so the HUD can show "landed count" even then.
        public void SubmitFreeContact(float power01) { Session.NoteLanded(power01); }

        public void SetStationTempo(float beatsPerSecond, double now)
        {
            // Ignored unless the config takes its tempo from the station. The rate is clamped to
            // 0.1..12 beats per second, and a value approximately equal to the current override is
            // skipped, so repeated reports do not rebase the caller.
            if (Config.tempo.source != TempoSourceKind.Station) return;
            float bps = Mathf.Clamp(beatsPerSecond, 0.10f, 12.0f);
            if (Mathf.Approximately(bps, StationTempoOverride)) return;
            StationTempoOverride = bps;
            Beat.Retune(bps, now);
            // The caller is rebased after the clock is retuned, so its schedule follows the new
            // tempo.
            Caller.RebaseToClock(now);
        }

        // ------------------------------------------------------------------
        // internals
        // ------------------------------------------------------------------

        // Keeps the beat grid in step with whatever the player is practicing.
        // On the station grid the station tempo (or its override) wins;
        // otherwise the tempo follows the combo's own cadence, quicker on
        // Champion and slower on Rookie.
        void RetuneBeat(double now)
        {
            bool stationGrid = Config.tempo.source == TempoSourceKind.Station;
            Caller.UseStationGrid = stationGrid;
            float bps;
            if (stationGrid)
            {
                // An override above 0.05 wins. StationTempoOverride starts at 0, so the config's
                // rate for the current difficulty applies until SetStationTempo sets one.
                bps = StationTempoOverride > 0.05f ? StationTempoOverride : Config.tempo.StationBpsFor(Difficulty);
            }
            else
            {
                float factor = Difficulty == DrillDifficulty.Champion ? 0.82f : Difficulty == DrillDifficulty.Rookie ? 1.25f : 1f;
                // Example: on Rookie, if SecondsBefore(0, 1.25f) returns 0.5 s, the rate is 1 /
                // 0.5 = 2 beats per second. With no combo, 0.55 s gives about 1.82. The 0.06 s
                // floor caps the rate near 16.7.
                float natural = SelectedCombo != null ? SelectedCombo.SecondsBefore(0, factor) : 0.55f;
                bps = 1f / Mathf.Max(0.06f, natural);
            }
            Beat.Retune(bps, now);
        }

        void CommitRun(bool completed)
        {
            // Runs at most once per run, whether reached through StopRounds or Finished.
            if (committed) return;
            committed = true;
            LastResult = TrainingRecords.SubmitRun(Owner, Session, SelectedCombo, Difficulty, Config.scoring, completed);
            // SubmitRun returns the invalid None result when there is no combo id or no judged
            // beats. That raises no RunCompleted, yet the run still counts as committed.
            if (!LastResult.Valid) return;
            if (RunCompleted != null) RunCompleted(LastResult);
        }

        void OnPhaseChanged(RoundPhase from, RoundPhase to, int round)
        {
            double now = TrainingClock.Now;
            if (to == RoundPhase.Work)
            {
                // The first entry into Work begins the caller with the selected combo and
                // difficulty. Later entries, after a rest, resume it.
                if (!Caller.Running) Caller.Begin(SelectedCombo, Difficulty, now);
                else Caller.Resume(now);
            }
            else if (to == RoundPhase.Rest)
            {
                Caller.Pause(now);
            }
            else if (to == RoundPhase.Finished)
            {
                // Mirrors StopRounds, but commits the run as completed.
                Caller.Stop(now, false);
                CommitRun(completed: true);
                Mode = DrillMode.Freestyle;
                Session.BeginFreestyle(now);
                if (ModeChanged != null) ModeChanged(Mode);
            }
        }
    }
}
