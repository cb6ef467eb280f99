/*
 * Runs a UI Toolkit training HUD for whichever training station the player is in. Bind must run
 * first to look up the named elements; any element it cannot find stays null and is skipped
 * everywhere. Static TrainingEvents handlers track the active station, show short grade, points
 * and countdown flashes with unscaled-time deadlines, and mark chips when beats are judged. Update
 * reads the station's snapshot, toggles the hidden class on each block, and in Rounds mode
 * refreshes the clock, score, multiplier, beat runway and combo chips. Chip labels are pooled, and
 * chipByBeat maps beat indices to chips so judgement events can style the right chip.
 */
using System.Collections.Generic;
using Eltedor.Training;
using UnityEngine;
using UnityEngine.UIElements;

namespace Eltedor.UI
{
    /// <summary>
    /// The training ring's in-ring meter. Snapshot driven: every frame it asks the
    /// station it is standing in for a fresh snapshot and rewrites the UXML shell's
    /// elements. No drill logic lives here.
    /// </summary>
    public sealed class TrainingHudController : MonoBehaviour
    {
        // Reused every frame so steady-state Update allocates nothing.
        readonly List<ScheduledBeat> pending = new List<ScheduledBeat>();
        /// <summary>
        /// Pooled chip labels. The pool only grows inside SyncChips, spare labels are hidden with
        /// display none, and ClearChips is the only place that removes them.
        /// </summary>
        readonly List<Label> chips = new List<Label>();
        /// <summary>
        /// Rebuilt on every SyncChips, keyed by beat Index. A judgement for a beat that is no
        /// longer pending finds no chip and leaves the chips alone.
        /// </summary>
        readonly Dictionary<int, Label> chipByBeat = new Dictionary<int, Label>();
        /// <summary>
        /// The class that Show adds to mean hidden. The flash handlers remove it directly.
        /// </summary>
        const string Hidden = "cb-hidden";

        VisualElement root;
        VisualElement drillPanel;
        VisualElement drillBlock;
        VisualElement freeBlock;
        VisualElement staminaRow;
        VisualElement staminaFill;
        VisualElement comboHost;
        VisualElement comboStrip;
        VisualElement beatTrack;
        VisualElement beatWindow;
        VisualElement beatRunner;
        Label roundPhase;
        Label roundClock;
        Label drillScore;
        Label drillStreak;
        Label drillAccuracy;
        Label drillBest;
        Label drillMultiplier;
        Label freeRate;
        Label freePower;
        Label comboName;
        Label gradeFlash;
        Label beatPoints;
        Label countdown;

        /// <summary>
        /// -1 forces the next Update to rewrite the label, provided the snapshot value is not
        /// itself -1. ResetShown and OnRoundPhase set these back to -1.
        /// </summary>
        int lastScoreShown = -1;
        int lastStreakShown = -1;
        int lastClockShown = -1;

        ITrainingStation active;
        /// <summary>
        /// Deadlines on the Time.unscaledTime clock, so flashes still fade while timeScale is zero.
        /// </summary>
        float gradeFlashUntil;
        float pointsUntil;
        float countdownUntil;

        /// <summary>
        /// A null root returns early, so fields bound by an earlier call keep their old elements.
        /// </summary>
        internal void Bind(VisualElement hudRoot)
        {
            root = hudRoot;
            if (root == null)
                return;

            drillPanel = root.Q<VisualElement>("drill-panel");
            drillBlock = root.Q<VisualElement>("drill-block");
            freeBlock = root.Q<VisualElement>("free-block");
            beatTrack = root.Q<VisualElement>("beat-track");
            beatWindow = root.Q<VisualElement>("beat-window");
            beatRunner = root.Q<VisualElement>("beat-runner");
            drillMultiplier = root.Q<Label>("drill-multiplier");
            freeRate = root.Q<Label>("free-rate");
            freePower = root.Q<Label>("free-power");
            beatPoints = root.Q<Label>("beat-points");
            countdown = root.Q<Label>("countdown");
            staminaRow = root.Q<VisualElement>("stamina-row");
            staminaFill = root.Q<VisualElement>("stamina-fill");
            comboHost = root.Q<VisualElement>("combo-host");
            comboStrip = root.Q<VisualElement>("combo-strip");
            roundPhase = root.Q<Label>("round-phase");
            roundClock = root.Q<Label>("round-clock");
            drillScore = root.Q<Label>("drill-score");
            drillStreak = root.Q<Label>("drill-streak");
            drillAccuracy = root.Q<Label>("drill-accuracy");
            drillBest = root.Q<Label>("drill-best");
            comboName = root.Q<Label>("combo-name");
            gradeFlash = root.Q<Label>("grade-flash");
        }

        /// <summary>
        /// Every subscription here has a matching removal in OnDisable. Without it, the static
        /// events would keep calling a disabled or destroyed controller.
        /// </summary>
        private void OnEnable()
        {
            TrainingEvents.StationEntered += OnStationEntered;
            TrainingEvents.StationExited += OnStationExited;
            TrainingEvents.BeatCalled += OnBeatCalled;
            TrainingEvents.BeatJudged += OnBeatJudged;
            TrainingEvents.RoundPhaseChanged += OnRoundPhase;
            TrainingEvents.Countdown += OnCountdown;
            TrainingEvents.ComboSelected += OnComboSelected;
            TrainingEvents.PersonalBest += OnPersonalBest;
        }
        private void OnDisable()
        {
            TrainingEvents.StationEntered -= OnStationEntered;
            TrainingEvents.StationExited -= OnStationExited;
            TrainingEvents.BeatCalled -= OnBeatCalled;
            TrainingEvents.BeatJudged -= OnBeatJudged;
            TrainingEvents.RoundPhaseChanged -= OnRoundPhase;
            TrainingEvents.Countdown -= OnCountdown;
            TrainingEvents.ComboSelected -= OnComboSelected;
            TrainingEvents.PersonalBest -= OnPersonalBest;
        }

        /// <summary>
        /// Entering any station replaces the active one without checks. ResetShown forces a
        /// refresh, because the new station's score or streak could equal the cached values.
        /// </summary>
        void OnStationEntered(ITrainingStation s)
        {
            active = s;
            ResetShown();
        }

        /// <summary>
        /// An exit from a station that is not the active one is ignored, so a late exit from a
        /// previous station cannot blank the HUD of the current one. Chips are destroyed here, not
        /// just hidden.
        /// </summary>
        void OnStationExited(ITrainingStation s)
        {
            if (active != s)
                return;
            active = null;
            ClearChips();
            Show(drillPanel, false);
            Show(drillBlock, false);
            Show(freeBlock, false);
            Show(staminaRow, false);
            Show(comboHost, false);
        }

        void Update()
        {
            // Only a TrainingStation can turn the HUD off through ShowsTrainingHud. Any other
            // ITrainingStation shows it whenever TrainingActive is true.
            bool showing = active != null && active.TrainingActive &&
                           (!(active is TrainingStation st) || st.ShowsTrainingHud);
            Show(drillPanel, showing);
            Show(staminaRow, showing);
            if (!showing)
            {
                Show(drillBlock, false);
                Show(freeBlock, false);
                Show(comboHost, false);
                return;
            }

            TrainingHudSnapshot snap = active.Snapshot;

            // A station that dresses its combo label (the speed bag's gear and lives in rounds) shows it as given;
            // otherwise the combo and its difficulty, as when it was picked.
            ComboDefinition combo = active.Drill != null ? active.Drill.SelectedCombo : null;
            // A snapshot name that differs from the combo's displayName means the station has
            // dressed the label, so it is used as given. Otherwise OnComboSelected rewrites the
            // name and difficulty every frame. A null comboName also falls to that branch, which
            // checks for null itself.
            if (comboName != null && combo != null && snap.ComboName != combo.displayName)
                comboName.text = snap.ComboName;
            else if (combo != null)
                OnComboSelected(active, combo, active.Drill.Difficulty);

            if (staminaFill != null)
            {
                // Clamping keeps the bar between 0 and 100%. The low class tests the unclamped
                // value, so any value at or below 0.25, including a negative one, counts as low.
                staminaFill.style.width = Length.Percent(Mathf.Clamp01(snap.Stamina01) * 100f);
                staminaFill.EnableInClassList("hud-bar__fill--low", snap.Stamina01 <= 0.25f);
            }

            bool rounds = snap.Mode == DrillMode.Rounds;
            Show(drillBlock, rounds);
            Show(comboHost, rounds && snap.Phase == RoundPhase.Work);
            Show(freeBlock, !rounds);

            // Free mode has no clock, score or chips, but FadeOutTransients still runs so that any
            // flash still fades.
            if (!rounds)
            {
                if (freeRate != null)
                    freeRate.text = snap.PerMinute > 0.5f ? Mathf.RoundToInt(snap.PerMinute) + "/MIN" : "—";
                if (freePower != null)
                    freePower.text = snap.Landed > 0 ? Mathf.RoundToInt(snap.AveragePower * 100f) + "%" : "—";
                FadeOutTransients();
                return;
            }

            if (roundPhase != null)
            {
                // Example: RoundIndex 2 of RoundCount 3 gives "ROUND 2/3". Any phase not listed
                // falls back to "ROUND".
                string word = snap.Phase == RoundPhase.Work ? "ROUND " + snap.RoundIndex + "/" + snap.RoundCount
                    : snap.Phase == RoundPhase.Rest ? "REST"
                    : snap.Phase == RoundPhase.Countdown ? "GET READY"
                    : snap.Phase == RoundPhase.Finished ? "DONE"
                    : "ROUND";
                if (roundPhase.text != word)
                    roundPhase.text = word;
                roundPhase.EnableInClassList("hud-drill__phase--rest", snap.Phase == RoundPhase.Rest);
                roundPhase.EnableInClassList("hud-drill__phase--work", snap.Phase == RoundPhase.Work);
            }
            // CeilToInt means 0.2 s left still reads 0:01. Example: 75.3 s becomes 76 and shows
            // "1:16". The label is rewritten only when the whole second changes.
            int seconds = Mathf.CeilToInt(snap.PhaseRemaining);
            if (seconds != lastClockShown && roundClock != null)
            {
                lastClockShown = seconds;
                roundClock.text = (seconds / 60) + ":" + (seconds % 60).ToString("00");
                roundClock.EnableInClassList("hud-drill__clock--warning",
                    snap.Phase == RoundPhase.Work && seconds <= 10);
            }
            // Score and streak are written only when they differ from the cached values, so text
            // is not rebuilt on every frame.
            if (snap.Score != lastScoreShown && drillScore != null)
            {
                lastScoreShown = snap.Score;
                drillScore.text = snap.Score.ToString();
            }
            if (snap.Streak != lastStreakShown && drillStreak != null)
            {
                lastStreakShown = snap.Streak;
                drillStreak.text = snap.Streak > 0 ? "x" + snap.Streak : "—";
            }
            if (drillAccuracy != null)
                drillAccuracy.text = snap.Accuracy01 > 0f ? Mathf.RoundToInt(snap.Accuracy01 * 100f) + "%" : "—";
            if (drillBest != null)
                drillBest.text = snap.BestScore > 0 ? snap.BestScore.ToString() : "—";
            UpdateMultiplier(snap);
            UpdateBeatRunway();
            FadeOutTransients();
            SyncChips();
        }

        void UpdateMultiplier(TrainingHudSnapshot snap)
        {
            if (drillMultiplier == null)
                return;
            TrainingDrill drill = active != null ? active.Drill : null;
            if (drill == null)
                return;

            ScoringRules s = drill.Config.scoring;
            // From the drill's own ScoringRules: the bonus a hit would be worth
            // right now, shown so the streak-capped scoring reads as reachable rather
            // than arbitrary.
            int bonus = Mathf.Min(Mathf.Max(snap.Streak, 0), Mathf.Max(s.streakBonusCap, 0));
            // Example: streak 7, streakBonusCap 5 and streakBonusPerHit 0.1 give a bonus of 5 and
            // "x1.50", which adds the hot class. A negative streak, cap or per-hit value counts as
            // zero.
            float mult = 1f + bonus * Mathf.Max(s.streakBonusPerHit, 0f);
            drillMultiplier.text = "x" + mult.ToString("0.00");
            drillMultiplier.EnableInClassList("hud-drill__mult--hot", mult >= 1.5f);
        }

        /// <summary>
        /// The beat runway: a runner sweeps left to right; it crosses the hit window just
        /// as the beat lands. Driven from the drill's own scheduler so what the bar
        /// shows is what judging will resolve, not a private guess.
        /// </summary>
        void UpdateBeatRunway()
        {
            if (beatTrack == null || active == null || active.Drill == null)
                return;
            IBeatCaller caller = active.Drill.Caller;
            double next = caller.NextBeatTime;
            // A NextBeatTime of half of double.MaxValue or more is treated as no upcoming beat,
            // and the runway is hidden.
            if (!caller.Running || next >= double.MaxValue * 0.5)
            {
                Show(beatTrack, false);
                return;
            }
            Show(beatTrack, true);

            // The runway spans lead time: the runner is always this far out.
            float lead = Mathf.Clamp(1.5f / Mathf.Max(0.2f, active.Drill.Beat.BeatsPerSecond), 0.35f, 1.6f);
            double now = TrainingClock.Now;
            // Example: a beat 0.375 s away with a 0.75 s lead gives 0.5, so the runner sits at
            // 50%. Beats farther away than the lead pin the runner to the left edge, and overdue
            // beats pin it to the right.
            float untilBeat = Mathf.Clamp01((float)((next - now) / lead));
            if (beatRunner != null)
            {
                // Runner arrives at "now" when untilBeat == 0, i.e. at the right end of the track.
                beatRunner.style.left = Length.Percent((1f - untilBeat) * 100f);
                // The close class applies during the last 12% of the lead.
                beatRunner.EnableInClassList("hud-beat__runner--close", untilBeat <= 0.12f);
            }
            if (beatWindow != null)
            {
                BeatWindow w = caller.NextBeatWindow;
                // Example: Span 0.15 and Late 0.075 with a 0.75 s lead give a width of 20%, a late
                // offset of 10% and a left of 90%. The window then covers 90 to 110%, so the right
                // end, where the beat lands, sits the Late distance inside it. Width is kept at 1%
                // or more, and left never goes below 0.
                float width = Mathf.Clamp(w.Span / lead * 100f, 1f, 100f);
                float late = Mathf.Clamp(w.Late / lead * 100f, 0f, 100f);
                beatWindow.style.width = Length.Percent(width);
                beatWindow.style.left = Length.Percent(Mathf.Max(0f, 100f - width + late));
            }
        }

        /// <summary>
        /// After a deadline passes, the out class is added again on every frame. Only the event
        /// handlers remove it. The Hidden class is never restored here.
        /// </summary>
        void FadeOutTransients()
        {
            if (gradeFlash != null && Time.unscaledTime > gradeFlashUntil)
                gradeFlash.AddToClassList("hud-grade--out");
            if (beatPoints != null && Time.unscaledTime > pointsUntil)
                beatPoints.AddToClassList("hud-points--out");
            if (countdown != null && Time.unscaledTime > countdownUntil)
                countdown.AddToClassList("hud-countdown--out");
        }

        /// <summary>
        /// Called by the event and also by Update on every frame. The station argument is ignored,
        /// so a selection from any station rewrites the label.
        /// </summary>
        void OnComboSelected(ITrainingStation s, ComboDefinition c, DrillDifficulty d)
        {
            if (comboName != null && c != null)
                comboName.text = c.displayName + "   " + d.ToString().ToUpperInvariant();
        }
        void OnBeatCalled(ScheduledBeat b)
        {
            // Chips are reconciled from the scheduler's own pending list in Update, so
            // the on-screen combo can never disagree with the Caller — see SyncChips.
        }

        /// <summary>
        /// Reconcile the chip list against the Caller's pending buffer, so the chips
        /// always show exactly what the scheduler will judge.
        /// </summary>
        void SyncChips()
        {
            if (comboStrip == null || active == null || active.Drill == null)
                return;

            IBeatCaller caller = active.Drill.Caller;
            caller.CopyPendingTo(pending);

            // The pool grows to the pending count. Spare labels from a longer earlier combo stay
            // in the strip and are hidden rather than removed.
            while (chips.Count < pending.Count)
            {
                Label chip = new Label { pickingMode = PickingMode.Ignore };
                chip.AddToClassList("hud-chip");
                comboStrip.Add(chip);
                chips.Add(chip);
            }
            for (int i = 0; i < chips.Count; i++)
                chips[i].style.display = i < pending.Count ? DisplayStyle.Flex : DisplayStyle.None;

            chipByBeat.Clear();
            double now = TrainingClock.Now;
            for (int i = 0; i < pending.Count; i++)
            {
                ScheduledBeat beat = pending[i];
                Label chip = chips[i];
                // userData holds the beat index the chip last showed. When the slot now holds a
                // different beat, old hit and missed styling is cleared. The same beat keeps its
                // judged style from one frame to the next.
                if (!(chip.userData is int shownBeat) || shownBeat != beat.Index)
                {
                    chip.userData = beat.Index;
                    chip.RemoveFromClassList("hud-chip--hit");
                    chip.RemoveFromClassList("hud-chip--missed");
                }
                if (chip.text != beat.Call.Token)
                    chip.text = beat.Call.Token;
                // A beat is live while now falls inside its open and close times, with both ends
                // included.
                bool live = now >= beat.OpenTime && now <= beat.CloseTime;
                chip.EnableInClassList("hud-chip--live", live);
                chipByBeat[beat.Index] = chip;
            }
        }

        /// <summary>
        /// Removes the labels from the tree. The next SyncChips will build new ones.
        /// </summary>
        void ClearChips()
        {
            for (int i = 0; i < chips.Count; i++)
                chips[i].RemoveFromHierarchy();
            chips.Clear();
            chipByBeat.Clear();
            pending.Clear();
        }

        void OnBeatJudged(BeatJudgement j)
        {
            // Freestyle judgements, or a missing flash label, skip everything below, including
            // points and chip marking.
            if (j.IsFreestyle || gradeFlash == null)
                return;
            string word;
            string cls;
            switch (j.Grade)
            {
                case BeatGrade.Perfect:
                    word = "PERFECT";
                    cls = "hud-grade--perfect";
                    break;
                case BeatGrade.Good:
                    word = "GOOD";
                    cls = "hud-grade--good";
                    break;
                case BeatGrade.Early:
                    word = "EARLY";
                    cls = "hud-grade--soft";
                    break;
                case BeatGrade.Late:
                    word = "LATE";
                    cls = "hud-grade--soft";
                    break;
                case BeatGrade.Wrong:
                    word = "WRONG";
                    cls = "hud-grade--bad";
                    break;
                case BeatGrade.Miss:
                    word = "MISS";
                    cls = "hud-grade--bad";
                    break;
                case BeatGrade.Stray:
                    word = "OFF BEAT";
                    cls = "hud-grade--stray";
                    break;
                // Any unlisted grade returns before any label or chip changes.
                default:
                    return;
            }

            gradeFlash.text = word;
            // All grade classes are removed first so that only one grade style applies.
            gradeFlash.RemoveFromClassList("hud-grade--perfect");
            gradeFlash.RemoveFromClassList("hud-grade--good");
            gradeFlash.RemoveFromClassList("hud-grade--soft");
            gradeFlash.RemoveFromClassList("hud-grade--bad");
            gradeFlash.RemoveFromClassList("hud-grade--stray");
            gradeFlash.AddToClassList(cls);
            gradeFlash.RemoveFromClassList(Hidden);
            gradeFlash.RemoveFromClassList("hud-grade--out");
            gradeFlashUntil = Time.unscaledTime + 0.45f;

            // Zero or negative points leave the previous points label to fade on its old deadline.
            if (beatPoints != null && j.Points > 0)
            {
                beatPoints.text = "+" + j.Points;
                beatPoints.RemoveFromClassList(Hidden);
                beatPoints.RemoveFromClassList("hud-points--out");
                pointsUntil = Time.unscaledTime + 0.5f;
            }

            if (chipByBeat.TryGetValue(j.Index, out Label chip))
            {
                // Early and Late count as hits. Wrong, Miss and Stray mark the chip as missed.
                bool hit = j.Grade == BeatGrade.Perfect || j.Grade == BeatGrade.Good ||
                           j.Grade == BeatGrade.Early || j.Grade == BeatGrade.Late;
                chip.EnableInClassList("hud-chip--hit", hit);
                chip.EnableInClassList("hud-chip--missed", !hit);
            }
        }

        void OnRoundPhase(RoundPhase from, RoundPhase to, int round)
        {
            // Resetting the cache makes the next Update rewrite the clock, even when the whole
            // second matches the one last shown. Entering Work clears chip marks from the last
            // round.
            lastClockShown = -1;
            if (to == RoundPhase.Work)
                ClearChipStates();
        }

        void OnCountdown(int n)
        {
            if (countdown == null)
                return;
            countdown.text = n.ToString();
            countdown.RemoveFromClassList(Hidden);
            countdown.RemoveFromClassList("hud-countdown--out");
            // The number stays fully shown for 0.7 s of unscaled time, then FadeOutTransients
            // fades it.
            countdownUntil = Time.unscaledTime + 0.7f;
        }

        void OnPersonalBest(PersonalBestFlags flags, TrainingBestRecord record)
        {
            ToastController.Post(
                "PERSONAL BEST — " + flags.ToString().ToUpperInvariant().Replace(",", " +"), 3.5f, null);
        }

        void ClearChipStates()
        {
            for (int i = 0; i < chips.Count; i++)
            {
                chips[i].RemoveFromClassList("hud-chip--hit");
                chips[i].RemoveFromClassList("hud-chip--missed");
            }
        }

        void ResetShown()
        {
            // Puts all three caches back to -1 so the next Update writes fresh values into every
            // label.
            lastScoreShown = -1;
            lastStreakShown = -1;
            lastClockShown = -1;
        }

        static void Show(VisualElement e, bool visible)
        {
            // A null element is ignored, so callers can pass labels that Bind did not find.
            if (e != null)
                e.EnableInClassList(Hidden, !visible);
        }
    }
}
