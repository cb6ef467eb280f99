/*
 * Runs the game against a real room server process and, for multiplayer, against further game
 * processes, all started through Child as separate dotnet programs. One RoomServer serves every
 * test in MultiplayerJoinTests. Each join test signs a new player into a StandInServer pointed at
 * that room server, boots to the main menu and travels to a scene. The second player is either a
 * scripted Player process fed commands on standard input, or a headless bot that writes a JSON
 * summary to a file. Assertions read networked player links, replicated station and animation
 * values, UI toasts, process exit codes and output, and the room server's log;
 * MultiplayerRulesTests checks the clip phase and backoff helpers without any process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Eltedor.Characters;
using Eltedor.Multiplayer;
using Eltedor.Multiplayer.Core;
using Eltedor.Polling;
using Eltedor.Server;
using Eltedor.Theater;
using Eltedor.UI;
using Unity.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;
using static Eltedor.Tests.TestGame;

namespace Eltedor.Tests
{
    /// <summary>A program of this build in a process of its own (the room server, another player's game), its
    /// output kept and its standard input taking the Player's commands.</summary>
    public sealed class Child : IDisposable
    {
        /// <summary>
        /// The running child, killed if needed and disposed with this object.
        /// </summary>
        readonly Process process;
        /// <summary>
        /// Every line the child writes; it is filled from the reader thread, so each access locks
        /// it.
        /// </summary>
        readonly StringBuilder output = new StringBuilder();

        public Child(params string[] programAndArgs)
        {
            // Runs dotnet on the named program's dll from the tests' own output folder, with the
            // rest of programAndArgs as its arguments and both standard streams redirected.
            var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, programAndArgs[0] + ".dll"));
            foreach (var arg in programAndArgs.Skip(1)) info.ArgumentList.Add(arg);
            process = Process.Start(info);
            // Lines arrive on another thread; the handler is attached before BeginOutputReadLine
            // so that reading starts with it in place.
            process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
        }

        /// <summary>
        /// Returns a copy of everything written so far.
        /// </summary>
        public string Output { get { lock (output) return output.ToString(); } }

        public void Send(params string[] commands)
        {
            // Each command is written as a line of its own.
            foreach (var command in commands) process.StandardInput.WriteLine(command);
        }

        public int Exit()
        {
            // Fails if the child has not exited within 20 s; the exit code is read only after it
            // has.
            Assert.True(process.WaitForExit(20000), "still running");
            return process.ExitCode;
        }

        public void Dispose()
        {
            // A child still running is killed so that no process outlives the test.
            if (!process.HasExited) process.Kill();
            process.Dispose();
        }
    }

    /// <summary>The room server (stubs/GameServer) on a free port of this machine.</summary>
    public sealed class RoomServer : IDisposable
    {
        public readonly string Url;
        readonly Child process;

        public RoomServer()
        {
            int port = StandInServer.FreePort();
            Url = "ws://localhost:" + port;
            process = new Child("GameServer", "--port", port.ToString());
            var clock = Stopwatch.StartNew();
            // Polls the server's output every 50 ms until it reports "listening", failing after 30
            // s.
            while (!Log.Contains("listening")) { Assert.True(clock.Elapsed.TotalSeconds < 30, "the room server did not start"); System.Threading.Thread.Sleep(50); }
        }

        public string Log => process.Output;

        public void Dispose() => process.Dispose();
    }

    /// <summary>
    /// As an xUnit class fixture, one RoomServer is created for all tests in this class and
    /// disposed after the last of them.
    /// </summary>
    public class MultiplayerJoinTests : IClassFixture<RoomServer>
    {
        readonly RoomServer rooms;

        public MultiplayerJoinTests(RoomServer rooms) => this.rooms = rooms;

        /// <summary>The game at the main menu, signed in already as a SyraNo player who has picked <paramref name="handle"/>.</summary>
        TestGame SignedIn(StandInServer server, string handle, out string token)
        {
            server.SyraNo.RoomServerUrl = rooms.Url;
            // The token is copied to a local because an out parameter cannot be used inside the
            // lambda below.
            string saved = token = server.SyraNo.CreatePlayer(handle);
            // beforeBoot runs before the game starts, so the API base URL and the saved
            // credentials are in place when it signs in.
            var game = new TestGame(beforeBoot: () =>
            {
                Resources.Load<MultiplayerConfig>(MultiplayerConfig.ResourcePath).apiBaseUrl = server.BaseUrl;
                SyraNoCredentials.Save("localhost", saved);
            });
            game.ToMainMenu();
            // Waits up to 10 s for the account to be ready for online play.
            game.Online(() => SyraNoAccount.Instance.IsReadyForOnline, 10f, "the profile");
            return game;
        }

        static MultiplayerSession.State Session => MultiplayerSession.Instance.Current;
        /// <summary>
        /// Single fails unless exactly one link matches, so Mine and Other each assume exactly one
        /// local and one remote link.
        /// </summary>
        static NetworkPlayerLink Mine => NetworkPlayerLink.All.Single(link => link.IsOwner);
        static NetworkPlayerLink Other => NetworkPlayerLink.All.Single(link => !link.IsOwner);

        [Fact]
        public void ARoomSceneJoinsItsRoomWithTheTicketSyraNoSignsAndLeavesOnTravel()
        {
            using var server = StandInServer.Start(0, TextWriter.Null);
            using var game = SignedIn(server, "Kai", out _);
            game.Click("btn-start");
            game.Click("btn-select-confirm");
            game.InScene("LobbyScene");
            // The badge shows the room's player count, 1 with only this player in it.
            game.Online(() => Text("online-badge") == "● ONLINE · 1", 10f, "the room");

            var link = Assert.Single(NetworkPlayerLink.All);
            Assert.True(link.IsOwner);
            Assert.Equal("Kai", link.Handle.Value.ToString());

            // Travelling to the main menu leaves the room: the session goes offline and every link
            // is gone.
            TransitionController.TravelTo("MainMenuScene");
            game.ToMainMenu();
            Assert.Equal(MultiplayerSession.State.Offline, Session);
            Assert.Empty(NetworkPlayerLink.All);
        }

        [Fact]
        public void ATicketTheRoomCannotVerifyIsRetriedAndABanStopsTheSession()
        {
            using var server = StandInServer.Start(0, TextWriter.Null);
            string secret = server.SyraNo.TicketSecret;
            // With the signing secret changed before sign-in, the room cannot verify the ticket
            // the player receives, and the join is retried.
            server.SyraNo.TicketSecret = "another-secret";
            using var game = SignedIn(server, "Moe", out string token);
            TransitionController.TravelTo("LobbyScene");
            game.InScene("LobbyScene");
            game.Online(() => Text("toast-message") == "Couldn't join the room — retrying", 10f, "the refusal");
            Assert.Equal(MultiplayerSession.State.Offline, Session);
            Assert.Empty(NetworkPlayerLink.All);

            // Restoring the secret lets the next ticket through, but the player is now banned, so
            // the retry ends with the danger toast and the session stays offline.
            server.SyraNo.TicketSecret = secret;
            server.SyraNo.SetBanned(token, true);
            game.Online(() => Text("toast-message") == "This account can't play online.", 10f, "the retry");
            Assert.True(Visible<VisualElement>("toast").ClassListContains("cb-toast--danger"));
            Assert.Equal(MultiplayerSession.State.Offline, Session);
        }

        /// <summary>Kai, signed in, in the room of <paramref name="scene"/>.</summary>
        TestGame InRoom(StandInServer server, string scene = "LobbyScene")
        {
            var game = SignedIn(server, "Kai", out _);
            TransitionController.TravelTo(scene);
            game.InScene(scene);
            game.Online(() => Session == MultiplayerSession.State.Online, 10f, "the room");
            return game;
        }

        [Fact]
        public void TwoPlayersInARoomSeeEachOthersBoxerMoveAndOneWhoQuitsIsGone()
        {
            using var server = StandInServer.Start(0, TextWriter.Null);
            using var game = InRoom(server);
            // The second player is a separate game process with its own data folder, pointed at
            // the room server under a dev handle.
            using var lee = new Child("Player", "--data", Path.Combine(game.DataPath, "lee"), "-cbDevServer", rooms.Url, "-cbDevHandle", "Lee");
            // The commands wait, then start and confirm a boxer from the main menu, as this game's
            // player did.
            lee.Send("wait 1.5", "click btn-start", "wait 0.5", "click btn-select-confirm");
            game.Online(() => Text("remote-name-tag") == "Lee", 20f, "Lee's name tag");
            // "ui" makes the other game print its UI, which is then searched for this player's
            // name tag.
            lee.Send("wait 0.5", "ui");
            game.Online(() => lee.Output.Contains("remote-name-tag \"Kai\""), 10f, "Kai's name tag in Lee's game");
            var other = Other;
            Assert.Equal("Adam", other.BoxerId.Value.ToString());
            Assert.Equal("● ONLINE · 2", Text("online-badge"));

            // The start position and the animator are taken before the walk, so movement is
            // measured from here.
            var from = other.transform.position;
            var body = other.GetComponentInChildren<Animator>();
            lee.Send("hold w 1");
            // The remote boxer must move more than 1 along z and its animator's Speed must rise
            // above 0.1.
            game.Online(() => other.transform.position.z > from.z + 1f && body.GetFloat(Animator.StringToHash("Speed")) > 0.1f, 10f, "Lee walking");
            int walking = Animator.StringToHash("Base Layer.Locomotion");
            // The replicated hash must name the locomotion state, and the local animator must
            // reach that state within 2 s.
            Assert.Equal(walking, other.Anim.Value.Hash);
            game.Online(() => body.GetCurrentAnimatorStateInfo(0).fullPathHash == walking, 2f, "the walk on Lee's boxer");
            lee.Send("key 1");
            int jab = Animator.StringToHash("Base Layer.Jab");
            // During a blend the state being entered is the next state, so that one is read while
            // in transition and the current one otherwise.
            game.Online(() => other.Anim.Value.Hash == jab && (body.IsInTransition(0) ? body.GetNextAnimatorStateInfo(0) : body.GetCurrentAnimatorStateInfo(0)).fullPathHash == jab, 3f, "Lee's jab on his boxer");

            lee.Send("quit");
            // quit must end the other game with exit code 0.
            Assert.Equal(0, lee.Exit());
            game.Online(() => NetworkPlayerLink.Count == 1, 5f, "Lee gone");
            // With the other player gone, the remote name tag is removed.
            Assert.Null(Text("remote-name-tag"));
        }

        /// <summary>A headless bot (-cbBot) in the room of level <paramref name="key"/>, quitting after
        /// <paramref name="seconds"/>; it writes what it measured to <c>Result(game, name)</c>.</summary>
        Child Bot(TestGame game, string name, string mode, string key, int seconds, params string[] more) => new Child(new[] { "Player",
            "--data", Path.Combine(game.DataPath, name), "--scene", SceneKeys.UnitySceneFor(key) ?? "LobbyScene", "-cbBot", "-cbBotMode", mode, "-cbScene", key,
            "-cbDevServer", rooms.Url, "-cbDevHandle", name, "-cbBotSeconds", seconds.ToString(), "-cbBotResult", Result(game, name) }.Concat(more).ToArray());

        /// <summary>
        /// Each bot's summary file sits in the game's data folder under the bot's name.
        /// </summary>
        static string Result(TestGame game, string name) => Path.Combine(game.DataPath, name + ".json");

        [Fact]
        public void ABotTravellingLeavesItsRoomForTheNextAndWritesWhatItMeasured()
        {
            using var server = StandInServer.Start(0, TextWriter.Null);
            using var game = InRoom(server);
            // -cbBotTravel 2 with 4 s to run: the bot joins the lobby room and then travels on,
            // and its summary must report the gym and two joins.
            using var bot = Bot(game, "Bot", "travel", "lobby", 4, "-cbBotTravel", "2");
            game.Online(() => NetworkPlayerLink.Count == 2, 20f, "the bot in the lobby");
            // A bot picks no boxer: its boxer is drawn as the roster's fallback.
            game.Online(() => Other.GetComponentInChildren<InstalledBoxer>()?.boxerId == "James", 2f, "the bot's boxer");
            game.Online(() => rooms.Log.Contains("Bot joined gym"), 10f, "the bot in the gym");
            var clock = Stopwatch.StartNew();
            // Lets half a second pass so this game sees the bot leave the lobby room.
            game.Online(() => clock.Elapsed.TotalSeconds > 0.5);
            Assert.Equal(1, NetworkPlayerLink.Count);
            Assert.Equal(0, bot.Exit());
            var summary = JsonDocument.Parse(File.ReadAllText(Result(game, "Bot"))).RootElement;
            Assert.Equal(("gym", 2), (summary.GetProperty("scene").GetString(), summary.GetProperty("joins").GetInt32()));
        }

        /// <summary>
        /// Compared against a link's replicated station; the default value means no station is
        /// held.
        /// </summary>
        static readonly FixedString128Bytes HeavyBag = new FixedString128Bytes("HeavyBagStation");

        /// <summary>A station bot in the gym, once it holds the heavy bag.</summary>
        Child BotOnTheHeavyBag(TestGame game, int seconds)
        {
            var bot = Bot(game, "Holder", "station", "gym", seconds);
            // Waits until the bot is the only other player and its replicated station is the heavy
            // bag.
            game.Online(() => NetworkPlayerLink.Count == 2 && Other.Station.Value == HeavyBag, 20f, "the bot on the heavy bag");
            return bot;
        }

        [Fact]
        public void AStationOnePlayerHoldsIsRefusedToTheOtherAndFreedWhenTheyLeaveIt()
        {
            using var server = StandInServer.Start(0, TextWriter.Null);
            using var game = InRoom(server, "SampleScene");
            // W for 2 s and then A for 2 s reaches the heavy bag station.
            Gym.Walk(game, (Key.W, 2f), (Key.A, 2f));
            using var bot = BotOnTheHeavyBag(game, 3);
            var station = Gym.Find<BoxerPunchTrainingController>();
            // E at a station the room shows as held brings a refusal toast and does not start
            // training.
            game.Tap(Key.E);
            Assert.Equal("Someone's training here — try another station.", Text("toast-message"));
            Assert.False(station.TrainingActive);

            Assert.Equal(0, bot.Exit());
            game.Online(() => NetworkPlayerLink.Count == 1, 5f, "the bot gone");
            // With the holder gone, E starts training, and the room then grants the bag to this
            // player.
            game.Tap(Key.E);
            Assert.True(station.TrainingActive);
            game.Online(() => Mine.Station.Value == HeavyBag, 5f, "the room granting the bag");
            // A second E stops training, and the room resets the station to its default, empty
            // value.
            game.Tap(Key.E);
            game.Online(() => Mine.Station.Value == default, 5f, "the bag freed");
        }

        [Fact]
        public void APunchThatLandsOnAHeavyBagSwingsThatBagInTheOtherGame()
        {
            using var server = StandInServer.Start(0, TextWriter.Null);
            using var game = InRoom(server, "SampleScene");
            using var bot = BotOnTheHeavyBag(game, 4);
            var bag = Gym.Find<HeavyBagPhysics>();
            // The bag here starts with interaction off while another player holds it.
            Assert.False(bag.InteractionEnabled);
            bot.Send("wait 1", "key 2");
            game.Online(() => bag.Body.linearVelocity.magnitude > 0.05f, 5f, "the bot's cross swinging the bag");
            // The bag, idle here, takes the punch and is idle again once the swing has settled.
            Assert.True(bag.InteractionEnabled);
            game.Seconds(6.1f);
            Assert.False(bag.InteractionEnabled);
        }

        [Fact]
        public void EachBotModeWorksItsLevelAndOfTwoAimedAtOneSeatOrKioskOneGetsIt()
        {
            using var server = StandInServer.Start(0, TextWriter.Null);
            using var game = InRoom(server, "SampleScene");
            var modes = new[] { ("SpeedBag", "speedbag", "gym"), ("SitA", "sit", "theater"), ("SitB", "sit", "theater"), ("VoteA", "vote", "polling"), ("VoteB", "vote", "polling"), ("Lost", "idle", "nowhere") };
            // Six bots start at once, each quitting after 6 s; only the speed bag bot's level is
            // this game's gym, and "nowhere" has no scene, so Bot falls back to LobbyScene for it.
            var bots = modes.Select(bot => Bot(game, bot.Item1, bot.Item2, bot.Item3, 6)).ToArray();
            try
            {
                // The speed bag bot's boxer works the bag in this game too.
                game.Online(() => NetworkPlayerLink.Count == 2, 20f, "the speed bag bot");
                var body = Other.GetComponentInChildren<Animator>();
                game.Online(() => body.GetCurrentAnimatorStateInfo(0).fullPathHash == Animator.StringToHash("Base Layer.Speed Bag") && body.GetBool(Animator.StringToHash("IsSpeedBagging")), 10f, "the speed bag on the bot's boxer");

                // bots.Select is lazy, so Equal calls Exit on each bot in order; the five with a
                // known level must exit with 0 and the unknown one with 2.
                Assert.Equal(new[] { 0, 0, 0, 0, 0, 2 }, bots.Select(bot => bot.Exit()));
                // Only the first five wrote summaries; each reports its mode and level, one join
                // and a most of one peer.
                foreach (var (name, mode, key) in modes.Take(5))
                {
                    var summary = JsonDocument.Parse(File.ReadAllText(Result(game, name))).RootElement;
                    Assert.Equal((mode, key, 1, 1), (summary.GetProperty("mode").GetString(), summary.GetProperty("scene").GetString(),
                        summary.GetProperty("joins").GetInt32(), summary.GetProperty("maxPeers").GetInt32()));
                }
                Assert.Contains("[Bot] Speed bag SpeedBagStation: working it.", bots[0].Output);
                // bots[1..3] is indexes 1 and 2, the two sitters aimed at one seat, and bots[3..5]
                // the two voters at one kiosk; exactly one of each pair still holds it at the end.
                Assert.Single(bots[1..3], bot => bot.Output.Contains("stillSeated=True"));
                Assert.Single(bots[3..5], bot => bot.Output.Contains("stillOpen=True"));
                Assert.Contains("[Bot] Unknown -cbScene 'nowhere'.", bots[5].Output);
                // (?m) makes ^ match at each line start, so no line of the room log may begin with
                // "Error: " or "Exception: ".
                Assert.DoesNotMatch("(?m)^(Error|Exception): ", rooms.Log);
            }
            finally
            {
                // Disposing in finally means no bot outlives a failed assertion.
                foreach (var bot in bots) bot.Dispose();
            }
        }

        [Fact]
        public void ASeatOrAKioskClaimedFromOutOfReachIsRefused()
        {
            using var server = StandInServer.Start(0, TextWriter.Null);
            using var game = InRoom(server, "TheaterScene");
            // From the aisle by the door, the front row's end seat is beyond the room's 3 m.
            var clock = Stopwatch.StartNew();
            // Waits half a second in the room before claiming the seat.
            game.Online(() => clock.Elapsed.TotalSeconds > 0.5);
            var seating = UnityEngine.Object.FindAnyObjectByType<TheaterSeating>();
            // Sit returns true at once; the refusal comes from the room afterwards and unseats the
            // player.
            Assert.True(seating.Sit(5));
            game.Online(() => !seating.IsSeated, 5f, "the seat refused");
            Assert.Equal("That seat's taken.", Text("toast-message"));
            // -1 is the replicated value for no seat.
            Assert.Equal(-1, Mine.TheaterSeat.Value);

            // The kiosk from the polling room's door, beyond the room's 4 m.
            TransitionController.TravelTo("PollingScene");
            game.InScene("PollingScene");
            game.Online(() => NetworkPlayerLink.Count == 1, 10f, "the polling room");
            clock.Restart();
            game.Online(() => clock.Elapsed.TotalSeconds > 0.5);
            var kiosk = UnityEngine.Object.FindAnyObjectByType<PollingKioskStation>();
            // Open likewise succeeds at once and is closed again by the room's refusal.
            Assert.True(kiosk.Open());
            game.Online(() => !kiosk.IsOpen, 5f, "the kiosk refused");
            Assert.Equal("Someone's voting here - try another station.", Text("toast-message"));
        }
    }

    public class MultiplayerRulesTests
    {
        [Fact]
        public void AClipPhaseCrossesTheWireInSixteenBitsAndIsFollowedTheShortWayRound()
        {
            // A wire value of 0 decodes to -1, no phase; encoding 0 does not give 0, so a real
            // phase of 0 still comes through.
            Assert.Equal(-1f, ClipPhase.Decode(0));
            Assert.Equal(0f, ClipPhase.Decode(ClipPhase.Encode(0f)));
            // Phases wrap to their fractional part: 2.25 comes back as 0.25, within 16-bit
            // precision at 4 decimals.
            Assert.Equal(0.25f, ClipPhase.Decode(ClipPhase.Encode(2.25f)), 4);
            // A phase just under 1 must not round onto the reserved 0.
            Assert.NotEqual(0, ClipPhase.Encode(0.99999f));

            // From 0.95 toward 0.05 the short way is forward across 1, a distance of 0.1, so a
            // 60th of a second moves up toward 1 rather than back through 0.5.
            Assert.InRange(ClipPhase.Follow(0.95f, 0.05f, 1f / 60f, 18f), 0.95f, 1f);
            // A long step reaches the target exactly, and a zero step leaves the phase where it
            // was.
            Assert.Equal(0.05f, ClipPhase.Follow(0.95f, 0.05f, 10f, 18f), 4);
            Assert.Equal(0.3f, ClipPhase.Follow(0.3f, 0.6f, 0f, 18f), 4);
        }

        [Fact]
        public void RetriesWaitTwiceAsLongEachTimeUpToAMinuteWithJitter()
        {
            // Seed 7 makes the jitter draws repeat from run to run.
            var rng = new System.Random(7);
            // The ranges fit 2 s doubling per attempt with 25% jitter either way: attempt 0 is 2 ±
            // 0.5, attempt 2 is 8 ± 2, and attempt 40 is held at 60 ± 15, from 45 to 75.
            Assert.InRange(Backoff.Delay(0, rng), 1.5f, 2.5f);
            Assert.InRange(Backoff.Delay(2, rng), 6f, 10f);
            var capped = Enumerable.Range(0, 20).Select(_ => Backoff.Delay(40, rng)).ToArray();
            Assert.All(capped, d => Assert.InRange(d, 45f, 75f));
            // Even at the cap the delays differ, so the jitter still applies there.
            Assert.True(capped.Distinct().Count() > 1);
        }
    }
}
