using System;
using System.Collections.Generic;
using UnityEngine;

namespace Eltedor.Training
{
    // Calls a combo's beats on the beat clock's grid, each one beat ahead of when
    // it should land, and judges the player's input against the beat's window.
    // The combo loops for as long as the caller runs.
    public sealed class ComboCaller : IBeatCaller
    {
        sealed class Slot
        {
            public ScheduledBeat Beat;
            public double Position;
            public int PositionInCombo;
            public bool Called;
            public bool Opened;
        }

        readonly IBeatVocabulary vocabulary;
        readonly IBeatClock clock;
        readonly List<Slot> pending = new List<Slot>();
        readonly BeatTally tally = new BeatTally();
        readonly System.Random rng = new System.Random();
        ComboDefinition combo;
        double nextPassPosition;
        double pausedAt = -1;
        int nextIndex;

        public ComboCaller(IBeatVocabulary vocabulary, ScoringRules rules, IBeatClock clock)
        {
            this.vocabulary = vocabulary;
            this.clock = clock;
            Rules = rules;
        }

        public bool Running { get; private set; }
        public int Streak => tally.Streak;
        public int PendingCount => pending.Count;
        public double NextBeatTime => pending.Count > 0 ? pending[0].Beat.TargetTime : double.MaxValue;
        public BeatWindow NextBeatWindow => pending.Count > 0 ? pending[0].Beat.Window : default;
        public bool UseStationGrid { get; set; }
        public ScoringRules Rules { get; set; }

        public event Action<ScheduledBeat> BeatCalled;
        public event Action<ScheduledBeat> BeatWindowOpened;
        public event Action<BeatJudgement> BeatJudged;
        public event Action<ComboRunSummary> ComboCompleted;

        public void Begin(ComboDefinition combo, DrillDifficulty difficulty, double now)
        {
            this.combo = combo;
            pending.Clear();
            tally.Reset();
            nextIndex = 0;
            pausedAt = -1;
            Running = true;
            // The first beat lands on a whole beat far enough out to be called first.
            nextPassPosition = Math.Floor(clock.BeatAt(now)) + 2d;
            SchedulePass();
        }

        public void Stop(double now, bool missPending)
        {
            Running = false;
            pausedAt = -1;
            if (missPending)
                while (pending.Count > 0) Judge(pending[0], BeatCall.None, BeatGrade.Miss, now - pending[0].Beat.TargetTime, 0f);
            pending.Clear();
        }

        public void Pause(double now)
        {
            if (Running && pausedAt < 0) pausedAt = now;
        }

        // Picks up where it paused, moved on by whole beats so the beats stay on the grid.
        public void Resume(double now)
        {
            if (pausedAt < 0) return;
            double steps = Math.Ceiling((now - pausedAt) * clock.BeatsPerSecond);
            pausedAt = -1;
            double seconds = clock.TimeOfBeat(steps) - clock.TimeOfBeat(0d);
            foreach (Slot s in pending)
            {
                s.Position += steps;
                s.Beat = s.Beat.ShiftedBy(seconds, (long)steps);
            }
            nextPassPosition += steps;
        }

        // The clock was retuned: the beats keep their places on the grid and take its new times.
        public void RebaseToClock(double now)
        {
            foreach (Slot s in pending)
                s.Beat = Schedule(s.Beat.Index, s.PositionInCombo, s.Beat.Call, s.Position);
        }

        public void Tick(double now)
        {
            if (!Running || pausedAt >= 0) return;
            foreach (Slot s in pending.ToArray())
            {
                if (!s.Called && now >= s.Beat.CallTime)
                {
                    s.Called = true;
                    BeatCalled?.Invoke(s.Beat);
                }
                if (!s.Opened && now >= s.Beat.OpenTime)
                {
                    s.Opened = true;
                    BeatWindowOpened?.Invoke(s.Beat);
                }
            }
            while (Running && pending.Count > 0 && now > pending[0].Beat.CloseTime)
                Judge(pending[0], BeatCall.None, BeatGrade.Miss, now - pending[0].Beat.TargetTime, 0f);
        }

        public BeatJudgement SubmitInput(BeatCall call, double now, float power01)
        {
            Slot nearest = null;
            if (Running && pausedAt < 0)
                foreach (Slot s in pending)
                    if (now >= s.Beat.OpenTime && now <= s.Beat.CloseTime
                        && (nearest == null || Math.Abs(now - s.Beat.TargetTime) < Math.Abs(now - nearest.Beat.TargetTime)))
                        nearest = s;

            if (nearest == null)
            {
                BeatJudgement stray = tally.Stray(Rules, call, power01);
                BeatJudged?.Invoke(stray);
                return stray;
            }
            double delta = now - nearest.Beat.TargetTime;
            BeatGrade grade = call != nearest.Beat.Call ? BeatGrade.Wrong : nearest.Beat.Window.Grade(delta);
            return Judge(nearest, call, grade, delta, power01);
        }

        public void CopyPendingTo(List<ScheduledBeat> into)
        {
            into.Clear();
            foreach (Slot s in pending) into.Add(s.Beat);
        }

        BeatJudgement Judge(Slot slot, BeatCall actual, BeatGrade grade, double delta, float power01)
        {
            pending.Remove(slot);
            BeatJudgement j = tally.Judge(Rules, slot.Beat, actual, grade, delta, power01);
            BeatJudged?.Invoke(j);
            if (Running && pending.Count == 0)
            {
                ComboCompleted?.Invoke(tally.EndPass(combo != null ? combo.id : ""));
                SchedulePass();
            }
            return j;
        }

        // Lays out one pass of the combo from the next pass position.
        void SchedulePass()
        {
            int length = combo != null ? Mathf.Max(1, combo.Length) : 1;
            double position = nextPassPosition;
            for (int i = 0; i < length; i++)
            {
                if (i > 0) position += StepsBefore(i);
                BeatCall call = CallAt(i);
                pending.Add(new Slot { Beat = Schedule(nextIndex++, i, call, position), Position = position, PositionInCombo = i });
            }
            nextPassPosition = position + StepsBefore(0);
        }

        BeatCall CallAt(int i)
        {
            if (vocabulary == null) return BeatCall.None;
            string token = combo != null && i < combo.Length ? combo.tokens[i] : null;
            return vocabulary.TryResolveToken(token, out BeatCall call) ? call : vocabulary.Random(rng);
        }

        // Clock beats before the beat at this position: whole grid beats on the station's
        // grid, else the combo's authored interval over the one the clock runs at.
        double StepsBefore(int i)
        {
            if (combo == null) return 1d;
            if (UseStationGrid) return combo.GridStepsBefore(i);
            return combo.SecondsBefore(i, 1f) / Mathf.Max(0.01f, combo.SecondsBefore(0, 1f));
        }

        ScheduledBeat Schedule(int index, int positionInCombo, BeatCall call, double position)
        {
            float secondsPerBeat = 1f / Mathf.Max(0.1f, clock.BeatsPerSecond);
            float scale = combo != null ? combo.WindowScaleAt(positionInCombo) : 1f;
            BeatWindow w = Rules.Window.Scaled(scale);
            // Neighbouring beats' windows never reach past each other's halfway point.
            float early = Mathf.Min(w.Early, 0.45f * secondsPerBeat);
            float late = Mathf.Min(w.Late, 0.45f * secondsPerBeat);
            float good = Mathf.Min(w.Good, Mathf.Min(early, late));
            var window = new BeatWindow(early, late, Mathf.Min(w.Perfect, good), good);
            double target = clock.TimeOfBeat(position);
            return new ScheduledBeat(index, positionInCombo, call, target - secondsPerBeat, target,
                                     target - early, target + late,
                                     UseStationGrid ? (long)Math.Round(position) : -1, window);
        }
    }

    // The streak and the tallies of the pass in progress, kept the same way by every caller.
    sealed class BeatTally
    {
        int beats, perfects, goods, earlies, lates, wrongs, misses, points;

        public int Streak { get; private set; }

        public void Reset()
        {
            Streak = 0;
            EndPass("");
        }

        // Points are the grade's worth times the streak bonus earned before this beat.
        // Perfect and good extend the streak, early and late hold it, wrong and miss break it.
        public BeatJudgement Judge(ScoringRules rules, ScheduledBeat beat, BeatCall actual, BeatGrade grade, double delta, float power01)
        {
            int earned = Mathf.RoundToInt(rules.PointsFor(grade) * rules.StreakMultiplier(Streak));
            switch (grade)
            {
                case BeatGrade.Perfect: perfects++; Streak++; break;
                case BeatGrade.Good: goods++; Streak++; break;
                case BeatGrade.Early: earlies++; break;
                case BeatGrade.Late: lates++; break;
                case BeatGrade.Wrong: wrongs++; Streak = 0; break;
                case BeatGrade.Miss: misses++; Streak = 0; break;
            }
            beats++;
            points += earned;
            return new BeatJudgement(beat.Index, beat.Call, actual, grade, delta, power01, earned, Streak, false);
        }

        // An input with no beat to answer: the stray policy decides what it costs the streak.
        public BeatJudgement Stray(ScoringRules rules, BeatCall actual, float power01)
        {
            if (rules.strayPolicy == StrayPolicy.Break) Streak = 0;
            else if (rules.strayPolicy == StrayPolicy.Decay) Streak /= 2;
            return new BeatJudgement(-1, BeatCall.None, actual, BeatGrade.Stray, 0d, power01, 0, Streak, false);
        }

        public ComboRunSummary EndPass(string comboId)
        {
            var summary = new ComboRunSummary(comboId, beats, perfects, goods, earlies, lates, wrongs, misses, points);
            beats = perfects = goods = earlies = lates = wrongs = misses = points = 0;
            return summary;
        }
    }
}
