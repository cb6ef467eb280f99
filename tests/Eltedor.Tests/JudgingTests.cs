/*
 * Drives ComboCaller and ReflexCaller directly with explicit times and no running game, and checks
 * the judgements they return and raise. A combo caller is built from a vocabulary, scoring rules
 * and a beat clock and started with Begin. It is then fed SubmitInput presses and Tick times, and
 * after each step the test reads back grades, points, streak, completed-pass tallies and the
 * pending beat schedule. The reflex caller is checked the same way against lit target zones drawn
 * from a seeded generator.
 */
using System.Collections.Generic;
using Eltedor.Training;
using Xunit;

namespace Eltedor.Tests
{
    public class ComboJudgingTests
    {
        // A one-two at two beats a second: beats land every 0.5 s from t = 1.0.
        static ComboCaller OneTwo(ScoringRules rules, List<BeatJudgement> judged = null)
        {
            var combo = new ComboDefinition { id = "one-two", tokens = new[] { "1", "2" }, interval = 0.5f };
            var caller = new ComboCaller(new PunchVocabulary("bag"), rules, new SteadyBeatClock(2f));
            // Subscribing before Begin lets the list see every judgement, including misses raised
            // later from Tick.
            if (judged != null) caller.BeatJudged += judged.Add;
            caller.Begin(combo, DrillDifficulty.Pro, 0);
            return caller;
        }

        static BeatCall Jab => PunchVocabulary.For(PunchType.Jab, "bag");
        static BeatCall Cross => PunchVocabulary.For(PunchType.Cross, "bag");

        [Fact]
        public void EachGradeHoldsToItsWindowEdge()
        {
            var rules = ScoringRules.Default;
            var caller = OneTwo(rules);
            // At two beats a second the first beat lands at 1.0, and a window spanning 0.44
            // reaches 0.22 either side of a beat.
            Assert.Equal(1.0, caller.NextBeatTime, 6);
            Assert.Equal(0.44f, caller.NextBeatWindow.Span, 4);

            // Each offset sits just inside a grade's edge: 0.069 off is Perfect, 0.129 late is
            // Good, 0.131 early is Early and 0.219 late is Late, while 0.221 early falls outside
            // the 0.22 half window and is a Stray.
            Assert.Equal(BeatGrade.Perfect, caller.SubmitInput(Jab, 1.0 - 0.069, 1f).Grade);
            Assert.Equal(BeatGrade.Good, caller.SubmitInput(Cross, 1.5 + 0.129, 1f).Grade);
            Assert.Equal(BeatGrade.Early, caller.SubmitInput(Jab, 2.0 - 0.131, 1f).Grade);
            Assert.Equal(BeatGrade.Late, caller.SubmitInput(Cross, 2.5 + 0.219, 1f).Grade);
            Assert.Equal(BeatGrade.Stray, caller.SubmitInput(Jab, 3.0 - 0.221, 1f).Grade);
            // The stray at 2.779 leaves the beat at 3.0 pending, so a press 0.071 early still
            // scores on it, at Good, just past the Perfect edge.
            Assert.Equal(BeatGrade.Good, caller.SubmitInput(Jab, 3.0 - 0.071, 1f).Grade);
        }

        [Fact]
        public void AWrongPunchOrAMissedBeatBreaksTheStreakAndAPassReportsItsTally()
        {
            var judged = new List<BeatJudgement>();
            var caller = OneTwo(ScoringRules.Default, judged);
            var passes = new List<ComboRunSummary>();
            caller.ComboCompleted += passes.Add;

            caller.SubmitInput(Jab, 1.0, 1f);
            caller.SubmitInput(Cross, 1.5, 1f);
            Assert.Equal(2, caller.Streak);
            // passes[0] is raised once the one-two completes on its second beat, with both presses
            // exactly on time.
            Assert.True(passes[0].Clean);
            Assert.Equal(2, passes[0].Perfects);

            // A jab is due at 2.0, so a cross is Wrong: it scores nothing and resets the streak.
            BeatJudgement wrong = caller.SubmitInput(Cross, 2.0, 1f);
            Assert.Equal(BeatGrade.Wrong, wrong.Grade);
            Assert.Equal(0, wrong.Points);
            Assert.Equal(0, caller.Streak);

            caller.SubmitInput(Cross, 2.5, 1f);
            caller.SubmitInput(Jab, 3.0, 1f);
            // The cross due at 3.5 is never pressed; its window closes at 3.72, so Tick at 3.8
            // judges it a Miss, and passes[2], the third pass, carries that miss.
            caller.Tick(3.8);
            Assert.Equal(BeatGrade.Miss, judged[judged.Count - 1].Grade);
            Assert.Equal(0, caller.Streak);
            Assert.Equal(1, passes[2].Misses);
            Assert.False(passes[2].Clean);
        }

        [Fact]
        public void AStrayKeepsHalvesOrBreaksTheStreakByPolicy()
        {
            foreach (var (policy, expected) in new[] { (StrayPolicy.Ignore, 4), (StrayPolicy.Decay, 2), (StrayPolicy.Break, 0) })
            {
                var rules = ScoringRules.Default;
                rules.strayPolicy = policy;
                var caller = OneTwo(rules);
                caller.SubmitInput(Jab, 1.0, 1f);
                caller.SubmitInput(Cross, 1.5, 1f);
                caller.SubmitInput(Jab, 2.0, 1f);
                caller.SubmitInput(Cross, 2.5, 1f);

                // 2.75 is 0.25 from both 2.5 and 3.0, outside either 0.22 half window, so it is a
                // Stray; after four hits the policy keeps the streak at 4, halves it to 2 or
                // breaks it to 0.
                BeatJudgement stray = caller.SubmitInput(Jab, 2.75, 1f);
                Assert.Equal(BeatGrade.Stray, stray.Grade);
                Assert.Equal(expected, caller.Streak);
            }
        }

        [Fact]
        public void TheStreakBonusGrowsPerHitUpToItsCap()
        {
            var rules = ScoringRules.Default;
            rules.streakBonusPerHit = 0.5f;
            rules.streakBonusCap = 2;
            var caller = OneTwo(rules);

            var points = new List<int>();
            // Presses land exactly on the beats 1.0, 1.5, 2.0 and 2.5, alternating jab and cross,
            // so every one is Perfect.
            for (int i = 0; i < 4; i++) points.Add(caller.SubmitInput(i % 2 == 0 ? Jab : Cross, 1.0 + 0.5 * i, 1f).Points);

            // With 0.5 per hit, each hit already in the streak adds half of the 100 base: 100,
            // 150, 200, and then 200 again once the cap is reached.
            Assert.Equal(new[] { 100, 150, 200, 200 }, points);
        }

        [Fact]
        public void APauseMovesThePendingBeatsOnByWholeBeatsAndStopClearsThem()
        {
            var caller = OneTwo(ScoringRules.Default);
            caller.Pause(0.2);
            // A Tick at 5.0 while paused judges none of the pending beats as missed.
            caller.Tick(5.0);
            caller.Resume(3.1);

            // The pause ran from 0.2 to 3.1, which is 2.9 s or 5.8 beats at 0.5 s; the beats move
            // on by six whole beats, 3.0 s, so the first beat goes from 1.0 to 4.0.
            Assert.Equal(1.0 + 3.0, caller.NextBeatTime, 6);
            caller.Stop(4.0, false);
            Assert.Equal(double.MaxValue, caller.NextBeatTime);
            Assert.Equal(0, caller.PendingCount);
        }

        [Fact]
        public void OnTheStationGridADoubleUnderTakesTwoBeatsAndAnOverrideShortensTheGap()
        {
            var grid = new ComboDefinition
            {
                id = "du", tokens = new[] { "^", "^^" }, interval = 0.5f,
                beats = new[] { new ComboBeatOverride(), new ComboBeatOverride { gridSteps = 2 } },
            };
            var rope = new ComboCaller(new JumpVocabulary("rope"), ScoringRules.Default, new SteadyBeatClock(2f)) { UseStationGrid = true };
            rope.Begin(grid, DrillDifficulty.Pro, 0);
            var beats = new List<ScheduledBeat>();
            rope.CopyPendingTo(beats);
            // The first jump lands on grid beat 2, and the second, with gridSteps 2, lands two
            // grid beats later on 4.
            Assert.Equal(new long[] { 2, 4 }, new[] { beats[0].GridBeat, beats[1].GridBeat });

            var quick = new ComboDefinition
            {
                id = "jjc", tokens = new[] { "1", "1", "2" }, interval = 0.5f,
                beats = new[] { new ComboBeatOverride(), new ComboBeatOverride { intervalOverride = 0.25f } },
            };
            var bag = new ComboCaller(new PunchVocabulary("bag"), ScoringRules.Default, new SteadyBeatClock(2f));
            bag.Begin(quick, DrillDifficulty.Pro, 0);
            bag.CopyPendingTo(beats);
            // The override on the second beat makes its gap 0.25 (1.0 to 1.25); the third token
            // has no override entry and keeps the 0.5 interval (1.25 to 1.75).
            Assert.Equal(new[] { 1.0, 1.25, 1.75 }, new[] { beats[0].TargetTime, beats[1].TargetTime, beats[2].TargetTime });
        }
    }

    public class ReflexJudgingTests
    {
        [Fact]
        public void ALitZoneIsJudgedByWhereAndHowFastItIsHit()
        {
            var targets = new TargetVocabulary("bag");
            // Seed 7 makes the zone draws repeat from run to run.
            var reflex = new ReflexCaller(targets, ScoringRules.Default, 7);
            var judged = new List<BeatJudgement>();
            reflex.BeatJudged += judged.Add;
            reflex.Begin(null, DrillDifficulty.Pro, 0);
            Assert.Equal(-1, reflex.LitZone);
            // Before any Tick no zone is lit, so a press is a Stray.
            Assert.Equal(BeatGrade.Stray, reflex.SubmitInput(targets.Get(0), 0.1, 1f).Grade);

            reflex.Tick(0.4);
            int zone = reflex.LitZone;
            Assert.InRange(zone, 0, targets.Count - 1);
            // The zone lit at 0.4 is halfway through its time 0.7 s later, so it stays lit for 1.4
            // s.
            Assert.Equal(0.5f, reflex.LitProgress01(0.4 + 0.7), 4);
            Assert.Equal(BeatGrade.Perfect, reflex.SubmitInput(targets.Get(zone), 0.8, 1f).Grade);
            // A hit clears the lit zone.
            Assert.Equal(-1, reflex.LitZone);

            reflex.Tick(1.2);
            int next = reflex.LitZone;
            Assert.NotEqual(zone, next);
            // Since the next zone differs from the last one there are at least two zones, so (next
            // + 1) % Count is always a zone other than the lit one, and the press is Wrong.
            Assert.Equal(BeatGrade.Wrong, reflex.SubmitInput(targets.Get((next + 1) % targets.Count), 1.3, 1f).Grade);

            reflex.Tick(1.7);
            reflex.Tick(3.2);
            // By 3.2 a lit zone has gone unhit past its time, so the last judgement is a Miss and
            // the streak is back to 0.
            Assert.Equal(BeatGrade.Miss, judged[judged.Count - 1].Grade);
            Assert.Equal(0, reflex.Streak);
        }
    }
}
