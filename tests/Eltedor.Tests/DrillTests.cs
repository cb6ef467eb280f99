/*
 * Tests the training drill model outside any station. One class runs a TrainingDrill built from a
 * PunchVocabulary, an optional ComboLibrary from Resources and a DrillConfig. The other runs a
 * TrainingRound alone, given explicit times. In the first test the shared TrainingClock drives the
 * drill frame by frame, with a TrainingDrillRelay wired and static TrainingEvents handlers
 * collecting bells and the completed run. That run's best and leaderboard entry must still be
 * readable from TrainingRecords after a restart. The other drill tests pass times and deltas
 * straight to Enter, StartRounds and Tick.
 */
using System.Collections.Generic;
using System.IO;
using Eltedor.Training;
using UnityEngine;
using Xunit;

namespace Eltedor.Tests
{
    public class DrillRoundTests
    {
        /// <summary>
        /// One 8 s work round with no rest, a 1 s countdown and a 2 s warning, so a whole session
        /// fits well inside TrainUntilTheBell's frame cap.
        /// </summary>
        static DrillConfig OneShortRound()
        {
            var config = DrillConfig.Default;
            config.rounds = new RoundSettings { rounds = 1, workSeconds = 8f, restSeconds = 0f, countdownSeconds = 1f, warningSeconds = 2f };
            return config;
        }

        // What a station does each frame: advance the shared clock, tick the drill, and
        // here, throw each called punch as its beat lands.
        static void TrainUntilTheBell(TestGame game, TrainingDrill drill)
        {
            // Passed to CopyPendingTo each frame to get the beats the caller currently has
            // outstanding.
            var pending = new List<ScheduledBeat>();
            // Capped at 1200 frames, 20 s at 60 frames a second, so the loop ends even if the
            // drill never leaves Rounds. It stops the frame the mode changes.
            for (int frame = 0; frame < 60 * 20 && drill.Mode == DrillMode.Rounds; frame++)
            {
                game.Frames(1);
                TrainingClock.Advance();
                drill.Tick(TrainingClock.Now, TrainingClock.Delta);
                drill.Caller.CopyPendingTo(pending);
                // A beat is thrown on the first frame at or after its target time, and only while
                // the round is in its work phase. This is why every beat grades Perfect below.
                foreach (ScheduledBeat beat in pending)
                    if (TrainingClock.Now >= beat.TargetTime && drill.Round.IsWorking)
                        drill.Submit(beat.Call, TrainingClock.Now, 0.8f);
            }
        }

        [Fact]
        public void AGradedRoundIsRecordedSavedAndReadBackAfterARestart()
        {
            using var game = new TestGame();
            var library = Resources.Load<ComboLibrary>("Training/HeavyBagCombos");
            var drill = new TrainingDrill(new PunchVocabulary("heavy-bag"), library, OneShortRound());
            // Wired before the event handlers are added and before the round starts, so the relay
            // is in place for the run's bells and its completion.
            var relay = new TrainingDrillRelay(null, drill);
            relay.Wire();
            var bells = new List<BellKind>();
            TrainingEvents.Bell += (kind, round) => bells.Add(kind);
            TrainingRunResult? completed = null;
            TrainingEvents.RunCompleted += r => completed = r;

            // Advances once so TrainingClock.Now holds a time before Enter and StartRounds use it.
            TrainingClock.Advance();
            drill.Enter(TrainingClock.Now);
            drill.StartRounds(TrainingClock.Now);
            TrainUntilTheBell(game, drill);

            Assert.Equal(DrillMode.Freestyle, drill.Mode);
            // A single round with no rest gives exactly these four bells in this order.
            Assert.Equal(new[] { BellKind.RoundStart, BellKind.TenSecondWarning, BellKind.RoundEnd, BellKind.SessionEnd }, bells);
            TrainingRunResult result = completed.Value;
            Assert.Equal("one-two", result.ComboId);
            Assert.True(result.Totals.Beats >= 8);
            Assert.Equal(result.Totals.Beats, result.Totals.Perfects);
            // The leaderboard starts empty, so this first score places 1, sets a score best and,
            // with every beat Perfect, earns an S medal.
            Assert.Equal(1, result.Placing);
            Assert.True((result.Bests & PersonalBestFlags.Score) != 0);
            Assert.Equal(RunMedal.S, result.Medal);
            Assert.True(File.Exists(TrainingBestsStore.DefaultPath));

            // After the restart the bests and the leaderboard are looked up under "station", the
            // combo id and Rookie. The score must match the run graded before the restart.
            game.Restart();

            Assert.True(TrainingRecords.Bests.TryGet("station", "one-two", DrillDifficulty.Rookie, out TrainingBestRecord best));
            Assert.Equal(result.Totals.Score, best.bestScore);
            var board = TrainingRecords.Leaderboard.For("station", "one-two", DrillDifficulty.Rookie);
            Assert.Single(board);
            Assert.Equal(result.Totals.Score, board[0].score);
        }

        [Fact]
        public void WithoutALibraryRoundsStayFreestyle()
        {
            using var game = new TestGame();
            var drill = new TrainingDrill(new PunchVocabulary("heavy-bag"), null, DrillConfig.Default);
            drill.Enter(0);
            // With a null library there are no combos to call, so StartRounds leaves the drill in
            // Freestyle.
            drill.StartRounds(0);
            Assert.Equal(DrillMode.Freestyle, drill.Mode);
        }

        [Fact]
        public void CyclingOffersOnlyTheCombosOfTheDifficultyAndWraps()
        {
            using var game = new TestGame();
            var drill = new TrainingDrill(new PunchVocabulary("heavy-bag"), Resources.Load<ComboLibrary>("Training/HeavyBagCombos"), DrillConfig.Default);
            drill.Enter(0);
            var seen = new List<string> { drill.SelectedCombo.id };
            // At the starting difficulty the list holds three combos. Three steps forward wrap
            // from "reflex" back to "one-two", and one step back wraps to "reflex".
            for (int i = 0; i < 3; i++)
            {
                drill.CycleCombo(+1);
                seen.Add(drill.SelectedCombo.id);
            }
            Assert.Equal(new[] { "one-two", "jab-jab-cross", "reflex", "one-two" }, seen);
            drill.CycleCombo(-1);
            Assert.Equal("reflex", drill.SelectedCombo.id);

            // Changing the difficulty changes the list that cycling offers.
            drill.Difficulty = DrillDifficulty.Champion;
            drill.CycleCombo(+1);
            Assert.Equal("one-two-hook", drill.SelectedCombo.id);
        }

        [Fact]
        public void WorkSpendsStaminaAndTheRestBetweenRoundsRegeneratesFaster()
        {
            using var game = new TestGame();
            var config = DrillConfig.Default;
            // With no countdown, the round starts in Work as soon as time passes, and with no
            // warning no extra bell is involved. Work runs from 0 to 8 s and rest from 8 to 14 s.
            config.rounds = new RoundSettings { rounds = 2, workSeconds = 8f, restSeconds = 6f, countdownSeconds = 0f, warningSeconds = 0f };
            var drill = new TrainingDrill(new PunchVocabulary("heavy-bag"), Resources.Load<ComboLibrary>("Training/HeavyBagCombos"), config);
            drill.Enter(0);
            drill.StartRounds(0);
            drill.Tick(0.01, 0.01f);
            Assert.Equal(RoundPhase.Work, drill.Round.Phase);

            var cross = PunchVocabulary.For(PunchType.Cross, "heavy-bag");
            // No Tick runs between the Submit calls, so no regeneration mixes in. Ten crosses take
            // exactly 10 × StaminaCost off a full bar.
            for (int i = 0; i < 10; i++) drill.Submit(cross, 0.02, 1f);
            Assert.Equal(1f - 10 * cross.StaminaCost, drill.Stamina.Current01, 4);

            float before = drill.Stamina.Current01;
            // Both gains are measured over a 1 s delta, one in work and one in rest, so they
            // compare like with like. The 8.5 tick crosses the 8 s work end.
            drill.Tick(4.0, 1f);
            float workGain = drill.Stamina.Current01 - before;
            drill.Tick(8.5, 0.5f);
            Assert.Equal(RoundPhase.Rest, drill.Round.Phase);
            before = drill.Stamina.Current01;
            drill.Tick(9.5, 1f);
            Assert.True(drill.Stamina.Current01 - before > 2f * workGain);
        }
    }

    public class RoundPhaseTests
    {
        [Fact]
        public void ARoundCountsDownWorksWarnsRestsAndFinishes()
        {
            // 2 rounds of 10 s work with 5 s rest, after a 3 s countdown and with a 4 s warning.
            var round = new TrainingRound(new RoundSettings { rounds = 2, workSeconds = 10f, restSeconds = 5f, countdownSeconds = 3f, warningSeconds = 4f });
            var log = new List<string>();
            round.CountdownTick += n => log.Add("count " + n);
            round.Bell += (kind, r) => log.Add(kind + " " + r);
            round.PhaseChanged += (from, to, r) => log.Add(to.ToString());
            round.Finished += () => log.Add("finished");

            round.Begin(0);
            // Quarter-second ticks up to 40 s cover the whole session of 3 + 10 + 5 + 10 = 28 s.
            for (double t = 0; t <= 40; t += 0.25) round.Tick(t);

            // The countdown ticks 3, 2, 1. No Rest follows the last round: RoundEnd 2 goes
            // straight to SessionEnd. The Finished phase change is logged before the Finished
            // event.
            Assert.Equal(new[]
            {
                "Countdown", "count 3", "count 2", "count 1",
                "RoundStart 1", "Work", "TenSecondWarning 1", "RoundEnd 1", "Rest",
                "RoundStart 2", "Work", "TenSecondWarning 2", "RoundEnd 2", "SessionEnd 2", "Finished", "finished",
            }, log);
            Assert.Equal(RoundPhase.Finished, round.Phase);
        }

        [Fact]
        public void AbortingReturnsToIdleAndSettingsAreClamped()
        {
            var settings = new RoundSettings { rounds = 0, workSeconds = 1f, restSeconds = -3f, countdownSeconds = 30f, warningSeconds = 60f };
            // Each value moves into range: rounds 0 to 1, work 1 to 8, rest −3 to 0, countdown 30
            // to 10. Warning 60 comes down to 8, the same as the clamped work length.
            settings.Clamp();
            Assert.Equal(1, settings.rounds);
            Assert.Equal(8f, settings.workSeconds);
            Assert.Equal(0f, settings.restSeconds);
            Assert.Equal(10f, settings.countdownSeconds);
            Assert.Equal(8f, settings.warningSeconds);

            var round = new TrainingRound(settings);
            round.Begin(0);
            // Aborting during the countdown, one second in, returns the round to Idle.
            round.Abort(1);
            Assert.Equal(RoundPhase.Idle, round.Phase);
        }
    }
}
