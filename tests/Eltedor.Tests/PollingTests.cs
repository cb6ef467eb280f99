/*
 * Drives the polling room end to end and checks the pieces under it. The kiosk tests boot the game
 * with the multiplayer API pointed at a local server and travel main menu, lobby, polling scene.
 * They walk the player to the kiosk, press keys and click named elements, then read back label
 * texts, the clipboard and the big screens. The unit tests work directly on the shared
 * PollingConfig asset and the static PollingVoteStore: authored versus live polls, a player's
 * saved vote over seed or live tallies, and percentages that add up to a hundred.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Eltedor.Multiplayer;
using Eltedor.Polling;
using Eltedor.Server;
using Eltedor.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;
using static Eltedor.Tests.TestGame;

namespace Eltedor.Tests
{
    public class PollingTests
    {
        /// <summary>
        /// Resources path of the polling config; the tests load the asset the game itself reads, so
        /// SetLive calls here affect the running game.
        /// </summary>
        const string ConfigPath = "Polling/PollingConfig";

        /// <summary>The game, its API at <paramref name="api"/>, from the lobby through its door into the polling
        /// room, where the player lands at the door back and walks up to the kiosk.</summary>
        static TestGame AtKiosk(string api)
        {
            // The API base URL is written into the multiplayer config in beforeBoot, so the game's
            // services come up with it and not the asset's own value.
            var game = new TestGame(beforeBoot: () => Resources.Load<MultiplayerConfig>(MultiplayerConfig.ResourcePath).apiBaseUrl = api);
            game.ToMainMenu();
            TransitionController.TravelTo("LobbyScene");
            game.InScene("LobbyScene");
            TransitionController.TravelTo("PollingScene");
            game.InScene("PollingScene");
            var player = Object.FindAnyObjectByType<BoxerMovement>().transform.position;
            // The player spawns at the room's door back, 4.5 units behind the origin; height is
            // zeroed so only the floor position is compared.
            Assert.Equal(new Vector3(0f, 0f, -4.5f), new Vector3(player.x, 0f, player.z));
            // Holds W until the kiosk station reports the player in range, so callers can open it
            // with the interact key.
            game.Walk(Key.W, () => Object.FindAnyObjectByType<PollingKioskStation>().PlayerInRange);
            return game;
        }

        /// <summary>The texts on one of the room's big screens.</summary>
        static string[] Screen(string name) => Object.FindAnyObjectByType<PollingDisplays>().transform.Find(name + " Panel")
            .GetComponent<UIDocument>().rootVisualElement.Query<Label>().ToList().Select(l => l.text).ToArray();

        /// <summary>
        /// Runs with the survey unreachable, so the kiosk falls back to its authored polls: three
        /// community questions and a local events poll.
        /// </summary>
        [Fact]
        public void AtTheKioskThePlayerSwitchesCategoriesStepsVotesAndSharesAndTheBigScreensShowTheVote()
        {
            string down;
            // Starting a server and disposing it at once leaves a base URL that nothing answers
            // on, so every survey call fails.
            using (var server = StandInServer.Start(0, TextWriter.Null)) down = server.BaseUrl;
            using var game = AtKiosk(down);
            Assert.Equal("VOTE AT THIS KIOSK", Text("prompt-label"));
            Assert.Contains("Which station should the gym add next?", Screen("Idle Screen"));
            game.Tap(Key.E);
            // E opens the kiosk on the first of three community questions.
            Assert.Equal(("COMMUNITY", "1 / 3", "TAP AN ANSWER TO VOTE"), (Text("poll-category"), Text("poll-index"), Text("poll-hint")));
            // Previous from 1 / 3 wraps round to 3 / 3.
            game.Click("poll-prev");
            Assert.Equal(("3 / 3", "What gets you in the ring?"), (Text("poll-index"), Text("poll-question")));
            game.Click("option-0"); // a survey question while the survey is down: kept here, not sent
            game.Online(() => Text("toast-message") == "Couldn't send your vote. Try again in a moment.", 10f, "the failed send");
            // The vote is still kept locally, so the hint shows it as cast, while the sent-vote
            // counter stays at 0.
            Assert.Equal(("YOU VOTED - TAP ANOTHER ANSWER TO CHANGE IT", 0), (Text("poll-hint"), PollingSurveyFeed.VotesSent));

            game.Click("tab-events");
            // The events poll hides its results until the player has voted.
            Assert.Equal(("EVENTS", "BY SYRANO EVENTS", "RESULTS SHOW AFTER YOU VOTE"), (Text("poll-category"), Text("poll-sponsor"), Text("poll-total")));
            game.Click("option-1");
            // Its seeds are 42, 17 and 9, 68 in all; the vote on option 1 makes 42, 18, 9, which
            // is 69 votes.
            Assert.Equal(("69 VOTES", "VOTE COUNTED - A LEAGUE BADGE WHEN REWARDS LAUNCH"), (Text("poll-total"), Text("kiosk-toast")));
            // Option 1 now has 18 of 69, 26.09%, shown as 26%.
            Assert.Equal(new[] { "Maybe", "YOUR VOTE", "26%" }, Visible<Button>("option-1").Query<Label>().ToList().Select(l => l.text));
            game.Click("poll-share");
            Assert.Equal("Vote with me at SyraNo: \"Would you join a Friday sparring league?\" https://vote-hub.example/polls/friday-league", GUIUtility.systemCopyBuffer);
            Assert.Contains("JUST ANSWERED - QUESTION 4 OF 5", Screen("Results Wall"));
            // The first two labels are skipped; the leading answer is option 0 with 42 of 69,
            // 60.87%, shown as 61%.
            Assert.Equal(new[] { "1", "Would you join a Friday sparring league?", "LEADING: Sign me up  61%", "69 ANSWERS" }, Screen("Rewards Board").Skip(2).Take(4));

            // The first Escape closes the kiosk and only the second opens the pause menu, whose
            // context button here leads back to the lobby.
            game.Tap(Key.Escape);
            Assert.Null(Visible<VisualElement>("kiosk-root"));
            game.Tap(Key.Escape);
            Assert.Equal(("VOTING & EVENTS", "RETURN TO LOBBY"), (Text("pause-scene-name"), Text("pause-context-label")));
            game.Click("pause-context");
            game.InScene("LobbyScene");
        }

        /// <summary>
        /// With the server up, the config swaps to the live survey, and the events tab is gone
        /// because no live poll is in the events category.
        /// </summary>
        [Fact]
        public void WithTheSurveyRunningTheKioskShowsItsQuestionsAndSendsTheVote()
        {
            using var server = StandInServer.Start(0, TextWriter.Null);
            using var game = AtKiosk(server.BaseUrl);
            var config = Resources.Load<PollingConfig>(ConfigPath);
            game.Online(() => config.HasLive, 15f, "the survey");
            game.Tap(Key.E);
            Assert.Null(Visible<Button>("tab-events"));
            game.Click("option-2");
            // The vote is counted only once the server's tally for the option's key reaches 1; the
            // kiosk then shows a total of 1.
            game.Online(() => PollingSurveyFeed.VotesSent == 1, 15f, "the vote");
            Assert.Equal(1, server.SyraNo.Survey.Tallies("next-station")["sparring-dummy"]);
            Assert.Equal("1 VOTES", Text("poll-total"));
            Assert.Contains("1 ANSWER", Screen("Results Wall"));
        }

        /// <summary>
        /// Uses the config asset directly: five authored polls until SetLive supplies a list, which
        /// then replaces them wholesale.
        /// </summary>
        [Fact]
        public void TheConfigShowsItsAuthoredPollsByCategoryUntilLiveOnesStandInForThem()
        {
            using var game = new TestGame();
            var config = Resources.Load<PollingConfig>(ConfigPath);
            int changes = 0;
            config.LiveChanged += () => changes++;

            Assert.False(config.HasLive);
            // The authored community polls report IsLive, while the single events poll does not
            // and carries its own seed votes.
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
            // SetLive keeps the very list it is given, and no authored poll is left in any
            // category.
            Assert.Same(live, config.Polls);
            Assert.Equal("q1", Assert.Single(config.InCategory(PollCategory.Community)).id);
            Assert.Empty(config.InCategory(PollCategory.Events));

            // Passing null returns to the five authored polls; LiveChanged fired twice over the
            // two SetLive calls.
            config.SetLive(null);
            Assert.False(config.HasLive);
            Assert.Equal(5, config.Polls.Count);
            Assert.Equal(2, changes);
        }

        /// <summary>
        /// A three-option community poll with seeds 5, 3, 0 and no option keys, created fresh for
        /// each store test under its own id.
        /// </summary>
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
            // Option 7 is outside the three options, so it is ignored: nothing is saved and
            // LocalVoteCast is not raised for it.
            PollingVoteStore.Cast(poll, 7);
            PollingVoteStore.Cast(poll, 2);
            // The vote is kept in PlayerPrefs under a key built from the poll id.
            Assert.Equal(2, PlayerPrefs.GetInt("cb.poll.vote.own", -1));
            // The player's own vote is added on top of the seeds: 5, 3, 0 plus option 2 gives 5,
            // 3, 1.
            Assert.Equal(new[] { 5, 3, 1 }, PollingVoteStore.Tally(poll));
            PollingVoteStore.Cast(poll, 0);
            // Changing to option 0 moves that single vote: 6, 3, 0.
            Assert.Equal(new[] { 6, 3, 0 }, PollingVoteStore.Tally(poll));
            Assert.Equal(new[] { ("own", 2), ("own", 0) }, cast);

            // After a restart the saved vote is read back; SyncMyVote returns false when the value
            // already matches and true when it changes it, with -1 clearing it.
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
            // SetLiveTally returns true only when it changes the stored tally; sending the same
            // counts again returns false.
            Assert.True(PollingVoteStore.SetLiveTally("live", new[] { 10, 20, 30 }));
            Assert.False(PollingVoteStore.SetLiveTally("live", new[] { 10, 20, 30 }));
            Assert.True(PollingVoteStore.HasLiveTally("live"));
            // A live tally of the right length replaces the seeds entirely.
            Assert.Equal(new[] { 10, 20, 30 }, PollingVoteStore.Tally(poll));

            // A vote is counted onto the live tally: option 1 goes from 20 to 21, and changing to
            // option 2 takes it back off option 1 and raises 30 to 31.
            PollingVoteStore.Cast(poll, 1);
            Assert.Equal(new[] { 10, 21, 30 }, PollingVoteStore.Tally(poll));
            PollingVoteStore.Cast(poll, 2);
            Assert.Equal(new[] { 10, 20, 31 }, PollingVoteStore.Tally(poll));
            // Changed was raised four times over these calls, each time with the poll id.
            Assert.Equal(new[] { "live", "live", "live", "live" }, changed);
        }

        [Fact]
        public void PercentagesAreWholeNumbersThatAlwaysAddUpToAHundred()
        {
            // At 1, 1, 1 each share is 33.33%; whole 33s would sum to 99, so one share, here the
            // first, is raised to 34.
            Assert.Equal(new[] { 34, 33, 33 }, PollingVoteStore.Percentages(new[] { 1, 1, 1 }));
            Assert.Equal(new[] { 67, 33 }, PollingVoteStore.Percentages(new[] { 2, 1 }));
            // With no votes every share is 0, the one case where the sum is not 100.
            Assert.Equal(new[] { 0, 0 }, PollingVoteStore.Percentages(new[] { 0, 0 }));
            // 7, 13, 29 and 1 total 50, so the shares come out exactly as 14, 26, 58 and 2.
            Assert.Equal(100, PollingVoteStore.Percentages(new[] { 7, 13, 29, 1 }).Sum());
            Assert.Equal(50, PollingVoteStore.Total(new[] { 7, 13, 29, 1 }));
        }
    }
}
