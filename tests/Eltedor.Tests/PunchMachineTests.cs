/*
 * Checks the punch machine's saved high-score tables and its scoring maths. The records tests
 * submit scores per machine id, restart the game and read the tables back from PlayerPrefs. The
 * scoring tests call static helpers with fixed bar positions, zones, impulses and a seeded random
 * source, so each expected number can be worked out by hand.
 */
using System;
using Eltedor.Training.PunchMachine;
using Xunit;

namespace Eltedor.Tests
{
    /// <summary>
    /// Each machine id keeps its own table of at most five entries, best first; Submit returns the
    /// new entry's rank, or -1 when it is not kept.
    /// </summary>
    public class PunchMachineRecordsTests
    {
        [Fact]
        public void TopFivePerMachineAreSavedAndReadBackAfterARestart()
        {
            using var game = new TestGame();
            // Ranks as the table grows: 500 at 0, then 700 at 0 above it, 600 at 1 between them,
            // 400 at 3, and 300 at 4, filling the fifth place.
            Assert.Equal(0, PunchMachineRecords.Submit("a", 500, " kai "));
            Assert.Equal(0, PunchMachineRecords.Submit("a", 700, ""));
            Assert.Equal(1, PunchMachineRecords.Submit("a", 600, "rin"));
            Assert.Equal(3, PunchMachineRecords.Submit("a", 400, "max"));
            Assert.Equal(4, PunchMachineRecords.Submit("a", 300, "lee"));
            // A score equal to the last place loses to the entry already there.
            Assert.Equal(-1, PunchMachineRecords.Submit("a", 300, "ties lose to the older entry"));
            Assert.Equal(0, PunchMachineRecords.Submit("b", 100, "other machine"));

            game.Restart();

            var table = PunchMachineRecords.For("a");
            Assert.Equal(new[] { 700, 600, 500, 400, 300 }, Array.ConvertAll(ToArray(table), e => e.score));
            // A blank name is saved as PLAYER, and " kai " as KAI, trimmed and upper-cased.
            Assert.Equal("PLAYER", table[0].name);
            Assert.Equal("KAI", table[2].name);
            Assert.Equal(100, PunchMachineRecords.Top("b").score);
            // A machine with no entries has no top score.
            Assert.Null(PunchMachineRecords.Top("c"));
        }

        [Fact]
        public void AFullTableDropsItsLowestAndRefusesScoresBelowIt()
        {
            using var game = new TestGame();
            foreach (int s in new[] { 900, 800, 700, 600, 500 }) PunchMachineRecords.Submit("a", s, "p");

            // 450 and 0 are below the full table's lowest score of 500, so neither is kept; 750
            // ranks third and pushes 500 out.
            Assert.Equal(-1, PunchMachineRecords.Submit("a", 450, "p"));
            Assert.Equal(-1, PunchMachineRecords.Submit("a", 0, "p"));
            Assert.Equal(2, PunchMachineRecords.Submit("a", 750, "p"));

            var table = PunchMachineRecords.For("a");
            Assert.Equal(5, table.Count);
            Assert.Equal(600, table[4].score);
        }

        [Fact]
        public void AnUnreadableSavedTableStartsEmpty()
        {
            using var game = new TestGame();
            // A save that is not valid JSON is read as an empty table, so the next score ranks
            // first.
            UnityEngine.PlayerPrefs.SetString("cb.punchmachine.a", "{not json");
            Assert.Null(PunchMachineRecords.Top("a"));
            Assert.Equal(0, PunchMachineRecords.Submit("a", 10, "p"));
        }

        /// <summary>
        /// Copies the read-only list into an array so Array.ConvertAll can map it.
        /// </summary>
        static PunchMachineRecords.Entry[] ToArray(System.Collections.Generic.IReadOnlyList<PunchMachineRecords.Entry> list)
        {
            var a = new PunchMachineRecords.Entry[list.Count];
            for (int i = 0; i < a.Length; i++) a[i] = list[i];
            return a;
        }
    }

    public class PunchMachineScoringTests
    {
        [Fact]
        public void TheBarPingPongsAtEachAttemptsRate()
        {
            // Attempt 1 moves the bar 0.8 of its length per second and attempt 3 moves it 1.35. At
            // 1.5/0.8 s the bar has travelled 1.5, reached the end and come back to 0.5. From
            // attempt 3 on the speed stops rising, so attempts 3 and 7 agree.
            Assert.Equal(0f, PunchMachineScoring.BarPosition(0f, 1), 4);
            Assert.Equal(0.5f, PunchMachineScoring.BarPosition(0.5f / 0.8f, 1), 4);
            Assert.Equal(0.5f, PunchMachineScoring.BarPosition(1.5f / 0.8f, 1), 4);
            Assert.Equal(1f, PunchMachineScoring.BarPosition(1f / 1.35f, 3), 4);
            Assert.Equal(PunchMachineScoring.BarPosition(0.3f, 3), PunchMachineScoring.BarPosition(0.3f, 7));
            // The bar is split into 24 segments: 0.5 falls in segment 12, and the very end is
            // clamped to 23.
            Assert.Equal(0, PunchMachineScoring.SegmentAt(0f));
            Assert.Equal(12, PunchMachineScoring.SegmentAt(0.5f));
            Assert.Equal(23, PunchMachineScoring.SegmentAt(1f));
        }

        [Fact]
        public void ZonesKeepOffTheEdgesNarrowOnTheLastAttemptAndJumpFarEnough()
        {
            // Seeded so the 300 zones are the same on every run; (-1, -1) marks that there is no
            // earlier zone.
            var rng = new Random(7);
            var previous = new PunchMachineZone(-1, -1);
            for (int i = 0; i < 300; i++)
            {
                int attempt = i % 3 + 1;
                var zone = PunchMachineScoring.NextZone(rng, attempt, previous);
                // Zones are three segments wide, two on the third attempt, and lie within segments
                // 3 to 20. Each starts at least 5 segments away from the previous zone's start.
                Assert.Equal(attempt == 3 ? 2 : 3, zone.Hi - zone.Lo + 1);
                Assert.InRange(zone.Lo, 3, 20);
                Assert.InRange(zone.Hi, 4, 20);
                if (previous.Lo >= 0) Assert.True(Math.Abs(zone.Lo - previous.Lo) >= 5);
                previous = zone;
            }
        }

        [Fact]
        public void TheStopPositionGradesAndScalesTheHit()
        {
            // Zone 10 to 12 covers the bar from 10/24 to 13/24, so its centre is at 11.5/24.
            var zone = new PunchMachineZone(10, 12);
            float Centre = 11.5f / 24f;

            Assert.Equal(1f, PunchMachineScoring.Multiplier(Centre, zone, out var t), 4);
            Assert.Equal(PunchMachineTiming.Perfect, t);
            // Just inside the zone's top edge the grade is still Perfect, but the multiplier drops
            // to 0.92.
            Assert.Equal(0.92f, PunchMachineScoring.Multiplier(12.999f / 24f, zone, out t), 2);
            Assert.Equal(PunchMachineTiming.Perfect, t);

            // One segment past the zone is Good at 0.8, as is segment 8, two below it; three past
            // is Poor at 0.45, and the start of the bar gives 0.25.
            Assert.Equal(0.8f, PunchMachineScoring.Multiplier(13.0f / 24f, zone, out t), 2);
            Assert.Equal(PunchMachineTiming.Good, t);
            Assert.Equal(PunchMachineTiming.Good, PunchMachineScoring.Grade(8, zone));

            Assert.Equal(0.45f, PunchMachineScoring.Multiplier(15.0f / 24f, zone, out t), 2);
            Assert.Equal(PunchMachineTiming.Poor, t);
            Assert.Equal(0.25f, PunchMachineScoring.Multiplier(0f, zone, out _), 4);
        }

        [Fact]
        public void PowerComesFromTheImpulseAndTheScoreStaysIn1To999()
        {
            // The impulse maps to a power from 0 to 1: MinImpulse gives 0, 20 gives full power and
            // 6.3 gives half.
            Assert.Equal(0f, PunchMachineScoring.Power01(PunchMachineScoring.MinImpulse));
            Assert.Equal(1f, PunchMachineScoring.Power01(20f));
            Assert.Equal(0.5f, PunchMachineScoring.Power01(6.3f), 4);
            // The score scales with the multiplier. Zero power at full timing scores 220, and 220
            // × 0.25 is 55. The top score is 999, and a zero result is raised to 1.
            Assert.Equal(999, PunchMachineScoring.Score(1f, 1f));
            Assert.Equal(220, PunchMachineScoring.Score(0f, 1f));
            Assert.Equal(55, PunchMachineScoring.Score(0f, 0.25f));
            Assert.Equal(1, PunchMachineScoring.Score(0f, 0f));
            Assert.True(PunchMachineScoring.Score(0.9f, 1f) > PunchMachineScoring.Score(0.5f, 1f));
        }
    }
}
