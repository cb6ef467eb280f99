/*
 * Runs one lit target at a time as a single scheduled beat whose call, open and target times all
 * equal the moment it lights, so a hit is graded by how late it comes after that moment. Tick
 * misses a target once its time runs out and lights the next one after the gap. SubmitInput judges
 * a hit on the lit target or counts the input as a stray. Both paths go through Judge, which sets
 * the next light time and ends a pass after as many lights as there are targets. Pause and Resume
 * shift the times by the paused span, since no beat grid applies.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Eltedor.Training
{
    // Reflex rounds at the heavy bag: lights one random zone of the bag at a time and
    // judges the zone the player hits and how fast. A lit zone waits a while for its
    // hit, then goes dark as a miss; the next one lights after a short gap. Every
    // zone's worth of targets is one pass of the combo.
    public sealed class ReflexCaller : IBeatCaller
    {
        /// <summary>
        /// These times are multiplied by pace: Rookie stretches them by 1.25 and Champion shortens
        /// them to 0.82.
        /// </summary>
        const float LitSeconds = 1.4f;
        const float GapSeconds = 0.35f;
        const float PerfectReaction = 0.5f;
        const float GoodReaction = 0.9f;

        readonly TargetVocabulary targets;
        readonly System.Random rng;
        readonly BeatTally tally = new BeatTally();
        ComboDefinition combo;
        ScheduledBeat lit;
        bool isLit;
        double nextLightAt;
        double pausedAt = -1;
        float pace = 1f;
        int nextIndex;
        int litThisPass;
        int lastZone = -1;

        // A seed of 0 picks a different sequence every session.
        public ReflexCaller(TargetVocabulary targets, ScoringRules rules, int seed)
        {
            this.targets = targets;
            Rules = rules;
            rng = seed != 0 ? new System.Random(seed) : new System.Random();
        }

        public bool Running { get; private set; }
        public int Streak => tally.Streak;
        public int PendingCount => isLit ? 1 : 0;
        public double NextBeatTime => isLit ? lit.TargetTime : double.MaxValue;
        public BeatWindow NextBeatWindow => isLit ? lit.Window : default;
        public bool UseStationGrid { get; set; }
        public ScoringRules Rules { get; set; }

        // The zone lit now, or -1.
        public int LitZone => isLit ? lit.Call.Code : -1;

        // How much of the lit zone's time has gone, 0 to 1.
        public float LitProgress01(double now)
            => isLit ? Mathf.Clamp01((float)((now - lit.OpenTime) / Math.Max(0.01, lit.CloseTime - lit.OpenTime))) : 0f;

        public event Action<ScheduledBeat> BeatCalled;
        public event Action<ScheduledBeat> BeatWindowOpened;
        public event Action<BeatJudgement> BeatJudged;
        public event Action<ComboRunSummary> ComboCompleted;

        public void Begin(ComboDefinition combo, DrillDifficulty difficulty, double now)
        {
            this.combo = combo;
            // Begin does not reset nextIndex or lastZone, so beat indices keep counting and the
            // first zone of a new run still avoids the last zone of the previous one.
            pace = difficulty == DrillDifficulty.Champion ? 0.82f : difficulty == DrillDifficulty.Rookie ? 1.25f : 1f;
            tally.Reset();
            isLit = false;
            litThisPass = 0;
            pausedAt = -1;
            nextLightAt = now + GapSeconds * pace;
            Running = true;
        }

        public void Stop(double now, bool missPending)
        {
            Running = false;
            pausedAt = -1;
            if (missPending && isLit) Judge(BeatCall.None, BeatGrade.Miss, now - lit.TargetTime, 0f, now);
            isLit = false;
        }

        public void Pause(double now)
        {
            if (Running && pausedAt < 0) pausedAt = now;
        }

        public void Resume(double now)
        {
            if (pausedAt < 0) return;
            double paused = now - pausedAt;
            pausedAt = -1;
            // The lit target moves by the whole paused time with no grid steps, so its remaining
            // time is unchanged.
            if (isLit) lit = lit.ShiftedBy(paused, 0);
            nextLightAt += paused;
        }

        public void RebaseToClock(double now) { }

        public void Tick(double now)
        {
            if (!Running || pausedAt >= 0) return;
            // A miss here sets the next light one gap away, so the check below lights nothing in
            // the same tick.
            if (isLit && now > lit.CloseTime) Judge(BeatCall.None, BeatGrade.Miss, now - lit.TargetTime, 0f, now);
            if (!isLit && now >= nextLightAt) Light(now);
        }

        public BeatJudgement SubmitInput(BeatCall call, double now, float power01)
        {
            // Input while stopped, paused, dark or before the light counts as a stray under the
            // stray policy.
            if (!Running || pausedAt >= 0 || !isLit || now < lit.OpenTime)
            {
                BeatJudgement stray = tally.Stray(Rules, call, power01);
                BeatJudged?.Invoke(stray);
                return stray;
            }
            double reaction = now - lit.TargetTime;
            // The window's early side is zero, so grading is by lateness alone. At pace 1, a hit
            // 0.4 s after lighting is Perfect, one at 0.7 s is Good, one at 1.2 s is Late, and
            // after 1.4 s Tick calls it a miss.
            return Judge(call, call != lit.Call ? BeatGrade.Wrong : lit.Window.Grade(reaction), reaction, power01, now);
        }

        public void CopyPendingTo(List<ScheduledBeat> into)
        {
            into.Clear();
            if (isLit) into.Add(lit);
        }

        // A zone other than the last lights now; the reaction is timed from here.
        void Light(double now)
        {
            int zone = rng.Next(0, targets.Count);
            // A repeat of the last zone is moved on by 1 to Count-1 places, which never lands back
            // on it: with 4 zones and a last zone of 2, it becomes 3, 0 or 1.
            if (zone == lastZone && targets.Count > 1) zone = (zone + 1 + rng.Next(0, targets.Count - 1)) % targets.Count;
            lastZone = zone;
            var window = new BeatWindow(0f, LitSeconds * pace, PerfectReaction * pace, GoodReaction * pace);
            lit = new ScheduledBeat(nextIndex++, litThisPass++, targets.Get(zone), now, now, now, now + window.Late, -1, window);
            isLit = true;
            BeatCalled?.Invoke(lit);
            BeatWindowOpened?.Invoke(lit);
        }

        BeatJudgement Judge(BeatCall actual, BeatGrade grade, double delta, float power01, double now)
        {
            isLit = false;
            nextLightAt = now + GapSeconds * pace;
            BeatJudgement j = tally.Judge(Rules, lit, actual, grade, delta, power01);
            BeatJudged?.Invoke(j);
            // The pass counts lights, not distinct zones, so a zone can come up twice in one pass.
            if (Running && litThisPass >= targets.Count)
            {
                litThisPass = 0;
                ComboCompleted?.Invoke(tally.EndPass(combo != null ? combo.id : ""));
            }
            return j;
        }
    }
}
