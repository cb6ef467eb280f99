/*
 * Contract for a combo beat scheduler. Begin, Stop, Pause, Resume, RebaseToClock, Tick and
 * SubmitInput each take the current time as a double, so the caller supplies one time base.
 * SubmitInput returns a judgement directly, and four events report called beats, opened windows,
 * judgements and finished runs.
 */
using System;
using System.Collections.Generic;

namespace Eltedor.Training
{
    public interface IBeatCaller
    {
        bool Running { get; }
        int Streak { get; }
        int PendingCount { get; }
        double NextBeatTime { get; }
        BeatWindow NextBeatWindow { get; }
        bool UseStationGrid { get; set; }
        ScoringRules Rules { get; set; }

        event Action<ScheduledBeat> BeatCalled;
        event Action<ScheduledBeat> BeatWindowOpened;
        event Action<BeatJudgement> BeatJudged;
        event Action<ComboRunSummary> ComboCompleted;

        void Begin(ComboDefinition combo, DrillDifficulty difficulty, double now);
        void Stop(double now, bool missPending);
        void Pause(double now);
        void Resume(double now);
        void RebaseToClock(double now);
        void Tick(double now);
        BeatJudgement SubmitInput(BeatCall call, double now, float power01);
        void CopyPendingTo(List<ScheduledBeat> into);
    }
}
