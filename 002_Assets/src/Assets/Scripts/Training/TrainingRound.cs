/*
 * Drives a timed round sequence from the times the owner passes in. Begin starts a countdown, and
 * Tick moves countdown into work, work into rest or finish, and rest into the next work. Along the
 * way it raises bell, countdown and phase events. RoundSettings holds the lengths and counts and
 * clamps them to usable ranges. Every transition goes through EnterPhase, which resets the phase
 * clock and warning flag and reports the change with the round number.
 */
using System;
using UnityEngine;

namespace Eltedor.Training
{
    // Round cadence for a station: countdown -> work -> rest -> ... ->
    // finished. Pure logic; the caller feeds it the current time.
    [Serializable]
    public struct RoundSettings
    {
        public int rounds;
        public float workSeconds;
        public float restSeconds;
        public float countdownSeconds;
        [Tooltip("Clapper warning before the bell, the way a real corner gets ten seconds.")]
        public float warningSeconds;
        public bool infinite;

        public static RoundSettings Default => new RoundSettings
        {
            rounds = 3,
            workSeconds = 60f,
            restSeconds = 20f,
            countdownSeconds = 3f,
            warningSeconds = 10f,
            infinite = false
        };

        public void Clamp()
        {
            rounds = Mathf.Clamp(rounds, 1, 99);
            workSeconds = Mathf.Clamp(workSeconds, 8f, 900f);
            restSeconds = Mathf.Clamp(restSeconds, 0f, 600f);
            countdownSeconds = Mathf.Clamp(countdownSeconds, 0f, 10f);
            // Clamped after work, so the warning never exceeds the clamped work length. infinite
            // is left as set.
            warningSeconds = Mathf.Clamp(warningSeconds, 0f, workSeconds);
        }
    }

    public sealed class TrainingRound
    {
        double phaseStarted;
        bool warned;
        /// <summary>
        /// -1 so the first whole second of a countdown is always announced.
        /// </summary>
        int lastCountdownShown = -1;

        public TrainingRound(RoundSettings settings)
        {
            Settings = settings;
            Phase = RoundPhase.Idle;
        }

        /// <summary>
        /// Read again on every tick through PhaseLength, so a change affects the current phase.
        /// TrainingDrill sets it just before Begin.
        /// </summary>
        public RoundSettings Settings { get; set; }
        public RoundPhase Phase { get; private set; }
        public int RoundIndex { get; private set; }
        public float PhaseElapsed { get; private set; }
        public float PhaseRemaining { get; private set; }
        public float WorkElapsedTotal { get; private set; }
        public bool IsWorking => Phase == RoundPhase.Work;

        public event Action<RoundPhase, RoundPhase, int> PhaseChanged;
        public event Action<BellKind, int> Bell;
        public event Action<int> CountdownTick;
        public event Action Finished;

        public void Begin(double now)
        {
            RoundIndex = 0;
            WorkElapsedTotal = 0f;
            lastCountdownShown = -1;
            // Always restarts from the countdown with round 0, even from a running phase.
            EnterPhase(RoundPhase.Countdown, now);
        }

        public void Abort(double now)
        {
            if (Phase == RoundPhase.Idle) return;
            EnterPhase(RoundPhase.Idle, now);
        }

        public void SkipRest(double now)
        {
            // Skipping a rest starts the next work round straight away.
            if (Phase == RoundPhase.Rest) AdvanceFromRest(now);
        }

        public void Tick(double now)
        {
            // Idle and Finished stay put; only Begin leaves them.
            if (Phase == RoundPhase.Idle || Phase == RoundPhase.Finished) return;

            PhaseElapsed = (float)(now - phaseStarted);
            float length = PhaseLength();
            PhaseRemaining = Mathf.Max(0f, length - PhaseElapsed);

            if (Phase == RoundPhase.Countdown)
            {
                // Whole seconds left, rounded up. With a 3 s countdown, 0.2 s elapsed leaves 2.8,
                // shown as 3. Each number is sent once, and 0 is never sent.
                int shown = Mathf.CeilToInt(PhaseRemaining);
                if (shown != lastCountdownShown && shown > 0)
                {
                    lastCountdownShown = shown;
                    if (CountdownTick != null) CountdownTick(shown);
                }
                if (PhaseElapsed >= length)
                {
                    // The index becomes 1 before Work is entered, so the RoundStart bell and
                    // PhaseChanged both carry round 1.
                    RoundIndex += 1;
                    EnterPhase(RoundPhase.Work, now);
                }
                return;
            }

            if (Phase == RoundPhase.Work)
            {
                // Rings once per work phase. Example: 60 s work with a 10 s warning rings at 50 s
                // elapsed. EnterPhase clears the flag for the next round.
                if (!warned && Settings.warningSeconds > 0f && PhaseRemaining <= Settings.warningSeconds)
                {
                    warned = true;
                    if (Bell != null) Bell(BellKind.TenSecondWarning, RoundIndex);
                }
                if (PhaseElapsed >= length)
                {
                    if (Bell != null) Bell(BellKind.RoundEnd, RoundIndex);
                    // With rounds = 3, the third work phase ends the session, and infinite never
                    // ends. The order is RoundEnd, SessionEnd, PhaseChanged to Finished, then
                    // Finished.
                    if (!Settings.infinite && RoundIndex >= Settings.rounds)
                    {
                        if (Bell != null) Bell(BellKind.SessionEnd, RoundIndex);
                        EnterPhase(RoundPhase.Finished, now);
                        if (Finished != null) Finished();
                    }
                    else
                    {
                        EnterPhase(RoundPhase.Rest, now);
                    }
                }
                return;
            }

            // A zero-length rest moves to the next work round on the first tick after it begins.
            if (Phase == RoundPhase.Rest && PhaseElapsed >= length)
                AdvanceFromRest(now);
        }

        // Work time only - the bell-to-bell duration the run was graded over.
        public void AccumulateWork(float deltaSeconds)
        {
            // Time outside Work is ignored, so a late call after the bell does not inflate the
            // total.
            if (Phase == RoundPhase.Work) WorkElapsedTotal += deltaSeconds;
        }

        void AdvanceFromRest(double now)
        {
            RoundIndex += 1;
            EnterPhase(RoundPhase.Work, now);
        }

        float PhaseLength()
        {
            switch (Phase)
            {
                case RoundPhase.Countdown: return Settings.countdownSeconds;
                case RoundPhase.Work: return Settings.workSeconds;
                case RoundPhase.Rest: return Settings.restSeconds;
                default: return 0f;
            }
        }

        void EnterPhase(RoundPhase next, double now)
        {
            RoundPhase from = Phase;
            Phase = next;
            // Each phase is timed from the now passed in, not from the previous phase's planned
            // end, so a late tick pushes later phases back.
            phaseStarted = now;
            PhaseElapsed = 0f;
            PhaseRemaining = PhaseLength();
            warned = false;
            // The RoundStart bell rings before PhaseChanged is raised.
            if (next == RoundPhase.Work && Bell != null) Bell(BellKind.RoundStart, RoundIndex);
            if (PhaseChanged != null) PhaseChanged(from, next, RoundIndex);
        }
    }
}
