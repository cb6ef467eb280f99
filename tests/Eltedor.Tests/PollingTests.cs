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
    }
}
