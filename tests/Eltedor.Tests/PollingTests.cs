using System.Collections.Generic;
using System.Linq;
using Eltedor.Polling;
using UnityEngine;
using Xunit;

namespace Eltedor.Tests
{
    public class PollingTests
    {
        const string ConfigPath = "Polling/PollingConfig";

        [Fact]
        public void TheConfigShowsItsAuthoredPollsByCategoryUntilLiveOnesStandInForThem()
        {
            using var game = new TestGame();
            var config = Resources.Load<PollingConfig>(ConfigPath);
            int changes = 0;
            config.LiveChanged += () => changes++;

            Assert.False(config.HasLive);
            Assert.Equal(new[] { "next-station", "fight-night-film", "walkout-music" }, config.InCategory(PollCategory.Community).Select(p => p.id));
            Assert.All(config.InCategory(PollCategory.Community), p => Assert.True(p.IsLive));
            Poll local = Assert.Single(config.InCategory(PollCategory.Events));
            Assert.False(local.IsLive);
            Assert.Equal(new[] { 42, 17, 9 }, local.seedVotes);

            var live = new List<Poll>
            {
                new Poll { id = "q1", category = PollCategory.Community, question = "Gloves or wraps?",
                    options = new[] { "Gloves", "Wraps" }, optionKeys = new[] { "gloves", "wraps" }, seedVotes = new int[2] },
            };
            config.SetLive(live);
            Assert.True(config.HasLive);
            Assert.Same(live, config.Polls);
            Assert.Equal("q1", Assert.Single(config.InCategory(PollCategory.Community)).id);
            Assert.Empty(config.InCategory(PollCategory.Events));

            config.SetLive(null);
            Assert.False(config.HasLive);
            Assert.Equal(5, config.Polls.Count);
            Assert.Equal(2, changes);
        }

        static Poll Seeded(string id) => new Poll { id = id, category = PollCategory.Community, question = "Jab or hook?",
            options = new[] { "Jab", "Hook", "Uppercut" }, optionKeys = new string[0], seedVotes = new[] { 5, 3, 0 } };

        [Fact]
        public void APlayersOwnVoteIsSavedCountsOnceOnTheSeedsAndCanBeChangedOrCleared()
        {
            using var game = new TestGame();
            var poll = Seeded("own");
            var cast = new List<(string, int)>();
            PollingVoteStore.LocalVoteCast += (id, option) => cast.Add((id, option));

            Assert.Equal(-1, PollingVoteStore.MyVote(poll));
            Assert.Equal(new[] { 5, 3, 0 }, PollingVoteStore.Tally(poll));
            PollingVoteStore.Cast(poll, 7);
            PollingVoteStore.Cast(poll, 2);
            Assert.Equal(2, PlayerPrefs.GetInt("cb.poll.vote.own", -1));
            Assert.Equal(new[] { 5, 3, 1 }, PollingVoteStore.Tally(poll));
            PollingVoteStore.Cast(poll, 0);
            Assert.Equal(new[] { 6, 3, 0 }, PollingVoteStore.Tally(poll));
            Assert.Equal(new[] { ("own", 2), ("own", 0) }, cast);

            game.Restart();
            Assert.Equal(0, PollingVoteStore.MyVote(poll));
            Assert.False(PollingVoteStore.SyncMyVote(poll, 0));
            Assert.True(PollingVoteStore.SyncMyVote(poll, -1));
            Assert.Equal(-1, PollingVoteStore.MyVote(poll));
        }

        [Fact]
        public void ALiveTallyWinsOverTheSeedsAndAVoteMovesItAtOnce()
        {
            using var game = new TestGame();
            var poll = Seeded("live");
            var changed = new List<string>();
            PollingVoteStore.Changed += changed.Add;

            PollingVoteStore.SetLiveTally("live", new[] { 1, 2 }); // not this question's shape: not shown
            Assert.Equal(new[] { 5, 3, 0 }, PollingVoteStore.Tally(poll));
            Assert.True(PollingVoteStore.SetLiveTally("live", new[] { 10, 20, 30 }));
            Assert.False(PollingVoteStore.SetLiveTally("live", new[] { 10, 20, 30 }));
            Assert.True(PollingVoteStore.HasLiveTally("live"));
            Assert.Equal(new[] { 10, 20, 30 }, PollingVoteStore.Tally(poll));

            PollingVoteStore.Cast(poll, 1);
            Assert.Equal(new[] { 10, 21, 30 }, PollingVoteStore.Tally(poll));
            PollingVoteStore.Cast(poll, 2);
            Assert.Equal(new[] { 10, 20, 31 }, PollingVoteStore.Tally(poll));
            Assert.Equal(new[] { "live", "live", "live", "live" }, changed);
        }

        [Fact]
        public void PercentagesAreWholeNumbersThatAlwaysAddUpToAHundred()
        {
            Assert.Equal(new[] { 34, 33, 33 }, PollingVoteStore.Percentages(new[] { 1, 1, 1 }));
            Assert.Equal(new[] { 67, 33 }, PollingVoteStore.Percentages(new[] { 2, 1 }));
            Assert.Equal(new[] { 0, 0 }, PollingVoteStore.Percentages(new[] { 0, 0 }));
            Assert.Equal(100, PollingVoteStore.Percentages(new[] { 7, 13, 29, 1 }).Sum());
            Assert.Equal(50, PollingVoteStore.Total(new[] { 7, 13, 29, 1 }));
        }
    }
}
