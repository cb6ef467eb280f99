/*
 * Tests TheaterTimeline, which takes the server's programme answers, and FilmSchedule, which loops
 * the config films by time. Answers are built from ISO UTC strings around a fixed instant. Each
 * Accept takes the answer and the local time it arrived, and sets the clock skew the later
 * ServerNow, Locate and Next calls use. Poll timing is checked through NextDelay after answers,
 * failures and not-modified replies.
 */
using System;
using System.Globalization;
using Eltedor.Multiplayer.Core;
using Eltedor.UI.Core;
using Xunit;

namespace Eltedor.Tests
{
    public class TheaterTimelineTests
    {
        /// <summary>
        /// A fixed UTC instant keeps every expected value exact.
        /// </summary>
        static readonly DateTime Noon = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// UTC with milliseconds and a trailing Z, in the invariant culture, as the answers carry
        /// them.
        /// </summary>
        static string Iso(DateTime at) => at.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

        /// <summary>
        /// The at argument is the video position the showing starts from.
        /// </summary>
        static TheaterSegment Showing(string video, long slot, DateTime start, double seconds, double at = 0) => new TheaterSegment
        {
            videoId = video, title = video, slotId = slot, at = at, start = Iso(start), end = Iso(start.AddSeconds(seconds)),
        };

        static TheaterTimelineResponse Answer(DateTime serverNow, int pollSeconds, params TheaterSegment[] segments) =>
            new TheaterTimelineResponse { now = Iso(serverNow), pollSeconds = pollSeconds, segments = segments };

        [Fact]
        public void TheShowingOnAirIsFoundOnTheServersClockWithItsPositionAndTheOneAfterIt()
        {
            var timeline = new TheaterTimeline();
            Assert.False(timeline.HasProgramme);
            // the server's clock runs 90 s ahead of this machine's; the answer lists the later showing first
            var later = Showing("b", 2, Noon.AddMinutes(1), 60);
            var onAir = Showing("a", 1, Noon.AddMinutes(-1), 120, at: 10);
            // Skew is server time minus local arrival time: Noon minus (Noon - 90 s) gives 90 s.
            Assert.True(timeline.Accept(Answer(Noon, 15, later, onAir), Noon.AddSeconds(-90)));

            Assert.True(timeline.HasProgramme);
            Assert.Equal(TimeSpan.FromSeconds(90), timeline.Skew);
            var now = timeline.ServerNow(Noon.AddSeconds(-90));
            Assert.Equal(Noon, now);
            Assert.Equal("a", timeline.Locate(now, out double want).videoId);
            // Showing a began a minute before Noon at position 10, so at Noon it is 60 + 10 = 70 s
            // in.
            Assert.Equal(70, want, 3);
            Assert.Equal("b", timeline.Locate(Noon.AddSeconds(90), out want).videoId);
            // Showing b starts at Noon + 60 s, so at Noon + 90 s it is 30 s in.
            Assert.Equal(30, want, 3);
            // Both showings have ended by Noon + 3 min, giving null with position 0.
            Assert.Null(timeline.Locate(Noon.AddMinutes(3), out want));
            Assert.Equal(0, want);

            // Next is found by start time even though the answer listed b before a.
            Assert.Equal("a", timeline.Next(Noon.AddMinutes(-5)).videoId);
            Assert.Equal("b", timeline.Next(onAir.End.AddSeconds(-0.001)).videoId);
            Assert.Null(timeline.Next(later.End.AddSeconds(-0.001)));
        }

        [Fact]
        public void OnlyAChangedProgrammeIsTakenAndAnOlderAnswerIsDroppedWhole()
        {
            var timeline = new TheaterTimeline();
            var first = Showing("a", 1, Noon, 60);
            Assert.True(timeline.Accept(Answer(Noon, 15, first), Noon));

            // the same programme again: not a change, but the clock is read again
            Assert.False(timeline.Accept(Answer(Noon.AddSeconds(20), 15, Showing("a", 1, Noon, 60)), Noon.AddSeconds(10)));
            Assert.Equal(TimeSpan.FromSeconds(10), timeline.Skew);

            Assert.True(timeline.Accept(Answer(Noon.AddSeconds(30), 15, Showing("c", 3, Noon, 60)), Noon.AddSeconds(30)));
            Assert.Equal("c", timeline.Locate(Noon.AddSeconds(31), out _).videoId);

            // an answer the server gave before the one held: neither its programme nor its clock
            Assert.False(timeline.Accept(Answer(Noon.AddSeconds(25), 15, first), Noon.AddSeconds(40)));
            Assert.Equal("c", timeline.Locate(Noon.AddSeconds(41), out _).videoId);
            Assert.Equal(TimeSpan.Zero, timeline.Skew);

            // off the air
            Assert.True(timeline.Accept(Answer(Noon.AddSeconds(50), 15), Noon.AddSeconds(50)));
            Assert.False(timeline.HasProgramme);
        }

        [Fact]
        public void FailedPollsBackOffUpToTwoMinutesAndAnyAnswerGoesBackToTheServersInterval()
        {
            var timeline = new TheaterTimeline();
            Assert.True(timeline.Accept(Answer(Noon, 20, Showing("a", 1, Noon, 60)), Noon));
            Assert.Equal(20f, timeline.NextDelay);

            var delays = new float[4];
            for (int i = 0; i < delays.Length; i++)
            {
                timeline.Failed();
                delays[i] = timeline.NextDelay;
            }
            // Each failure doubles the delay from the server's 20 s, capped at 120 s.
            Assert.Equal(new[] { 40f, 80f, 120f, 120f }, delays);

            timeline.NotModified();
            Assert.Equal(20f, timeline.NextDelay);

            timeline.Failed();
            // Even an answer that is dropped as older resets the delay to the server's interval.
            Assert.False(timeline.Accept(Answer(Noon.AddSeconds(-5), 20, Showing("z", 9, Noon, 60)), Noon));
            Assert.Equal(20f, timeline.NextDelay);
        }
    }

    public class FilmScheduleTests
    {
        [Fact]
        public void TheProgrammeLoopsTheFilmsFromTheEpochBothWaysSkippingUnknownLengths()
        {
            var lengths = new[] { 30d, 0d, 20d, double.NaN, -5d };
            // Only positive, finite lengths count: 30 + 20 = 50.
            Assert.Equal(50d, FilmSchedule.TotalLength(lengths));

            Assert.Equal((0, 0d), FilmSchedule.Locate(lengths, 0));
            Assert.Equal((0, 29.5), FilmSchedule.Locate(lengths, 29.5));
            // Film 1 has length 0 and is skipped, so 30 s lands at the start of film 2.
            Assert.Equal((2, 0d), FilmSchedule.Locate(lengths, 30));
            // 105 mod 50 = 5, which is 5 s into film 0.
            Assert.Equal((0, 5d), FilmSchedule.Locate(lengths, 105));
            // -5 wraps to 45, which is 15 s past the 30 of film 0, in film 2.
            Assert.Equal((2, 15d), FilmSchedule.Locate(lengths, -5));
        }

        [Fact]
        public void AProgrammeWithoutLengthIsNowhere()
        {
            Assert.Equal((-1, 0d), FilmSchedule.Locate(new double[0], 12));
            // With no usable length, Locate gives index -1 and offset 0.
            Assert.Equal((-1, 0d), FilmSchedule.Locate(new[] { 0d, double.NaN }, 12));
        }
    }
}
