using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Eltedor.Characters;
using Eltedor.Multiplayer;
using Eltedor.Multiplayer.Core;
using Eltedor.Server;
using Eltedor.UI;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using static Eltedor.Tests.TestGame;

namespace Eltedor.Tests
{
    /// <summary>A program of this build in a process of its own (the room server, another player's game), its
    /// output kept and its standard input taking the Player's commands.</summary>
    public sealed class Child : IDisposable
    {
        readonly Process process;
        readonly StringBuilder output = new StringBuilder();

        public Child(params string[] programAndArgs)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, programAndArgs[0] + ".dll"));
            foreach (var arg in programAndArgs.Skip(1)) info.ArgumentList.Add(arg);
            process = Process.Start(info);
            process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
        }

        public string Output { get { lock (output) return output.ToString(); } }

        public void Send(params string[] commands)
        {
            foreach (var command in commands) process.StandardInput.WriteLine(command);
        }

        public int Exit()
        {
            Assert.True(process.WaitForExit(20000), "still running");
            return process.ExitCode;
        }

        public void Dispose()
        {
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
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "ws://localhost:" + port;
            process = new Child("GameServer", "--port", port.ToString());
            var clock = Stopwatch.StartNew();
            while (!Log.Contains("listening")) { Assert.True(clock.Elapsed.TotalSeconds < 30, "the room server did not start"); System.Threading.Thread.Sleep(50); }
        }

        public string Log => process.Output;

        public void Dispose() => process.Dispose();
    }

    public class MultiplayerJoinTests : IClassFixture<RoomServer>
    {
        readonly RoomServer rooms;

        public MultiplayerJoinTests(RoomServer rooms) => this.rooms = rooms;

        /// <summary>The game at the main menu, signed in already as a SyraNo player who has picked <paramref name="handle"/>.</summary>
        TestGame SignedIn(StandInServer server, string handle, out string token)
        {
            server.SyraNo.RoomServerUrl = rooms.Url;
            string saved = token = server.SyraNo.CreatePlayer(handle);
            var game = new TestGame(beforeBoot: () =>
            {
                Resources.Load<MultiplayerConfig>(MultiplayerConfig.ResourcePath).apiBaseUrl = server.BaseUrl;
                SyraNoCredentials.Save("localhost", saved);
            });
            game.ToMainMenu();
            game.Online(() => SyraNoAccount.Instance.IsReadyForOnline, 10f, "the profile");
            return game;
        }

        static MultiplayerSession.State Session => MultiplayerSession.Instance.Current;

        [Fact]
        public void ARoomSceneJoinsItsRoomWithTheTicketSyraNoSignsAndLeavesOnTravel()
        {
            using var server = StandInServer.Start(0, TextWriter.Null);
            using var game = SignedIn(server, "Kai", out _);
            game.Click("btn-start");
            game.Click("btn-select-confirm");
            game.InScene("LobbyScene");
            game.Online(() => Text("online-badge") == "● ONLINE · 1", 10f, "the room");

            var link = Assert.Single(NetworkPlayerLink.All);
            Assert.True(link.IsOwner);
            Assert.Equal("Kai", link.Handle.Value.ToString());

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
            server.SyraNo.TicketSecret = "another-secret";
            using var game = SignedIn(server, "Moe", out string token);
            TransitionController.TravelTo("LobbyScene");
            game.InScene("LobbyScene");
            game.Online(() => Text("toast-message") == "Couldn't join the room — retrying", 10f, "the refusal");
            Assert.Equal(MultiplayerSession.State.Offline, Session);
            Assert.Empty(NetworkPlayerLink.All);

            server.SyraNo.TicketSecret = secret;
            server.SyraNo.SetBanned(token, true);
            game.Online(() => Text("toast-message") == "This account can't play online.", 10f, "the retry");
            Assert.True(Visible<VisualElement>("toast").ClassListContains("cb-toast--danger"));
            Assert.Equal(MultiplayerSession.State.Offline, Session);
        }

        /// <summary>Kai, signed in, in the lobby's room.</summary>
        TestGame InTheLobby(StandInServer server)
        {
            var game = SignedIn(server, "Kai", out _);
            TransitionController.TravelTo("LobbyScene");
            game.InScene("LobbyScene");
            game.Online(() => Session == MultiplayerSession.State.Online, 10f, "the room");
            return game;
        }

        [Fact]
        public void TwoPlayersInARoomSeeEachOthersBoxerMoveAndOneWhoQuitsIsGone()
        {
            using var server = StandInServer.Start(0, TextWriter.Null);
            using var game = InTheLobby(server);
            using var lee = new Child("Player", "--data", Path.Combine(game.DataPath, "lee"), "-cbDevServer", rooms.Url, "-cbDevHandle", "Lee");
            lee.Send("wait 1.5", "click btn-start", "wait 0.5", "click btn-select-confirm");
            game.Online(() => Text("remote-name-tag") == "Lee", 20f, "Lee's name tag");
            lee.Send("wait 0.5", "ui");
            game.Online(() => lee.Output.Contains("remote-name-tag \"Kai\""), 10f, "Kai's name tag in Lee's game");
            var other = NetworkPlayerLink.All.Single(link => !link.IsOwner);
            Assert.Equal("Adam", other.BoxerId.Value.ToString());
            Assert.Equal("● ONLINE · 2", Text("online-badge"));

            var from = other.transform.position;
            var body = other.GetComponentInChildren<Animator>();
            lee.Send("hold w 1");
            game.Online(() => other.transform.position.z > from.z + 1f && body.GetFloat(Animator.StringToHash("Speed")) > 0.1f, 10f, "Lee walking");
            int walking = Animator.StringToHash("Base Layer.Locomotion");
            Assert.Equal(walking, other.Anim.Value.Hash);
            game.Online(() => body.GetCurrentAnimatorStateInfo(0).fullPathHash == walking, 2f, "the walk on Lee's boxer");
            lee.Send("key 1");
            int jab = Animator.StringToHash("Base Layer.Jab");
            game.Online(() => other.Anim.Value.Hash == jab && (body.IsInTransition(0) ? body.GetNextAnimatorStateInfo(0) : body.GetCurrentAnimatorStateInfo(0)).fullPathHash == jab, 3f, "Lee's jab on his boxer");

            lee.Send("quit");
            Assert.Equal(0, lee.Exit());
            game.Online(() => NetworkPlayerLink.Count == 1, 5f, "Lee gone");
            Assert.Null(Text("remote-name-tag"));
        }

        [Fact]
        public void ABotTravellingLeavesItsRoomForTheNextAndWritesWhatItMeasured()
        {
            using var server = StandInServer.Start(0, TextWriter.Null);
            using var game = InTheLobby(server);
            string result = Path.Combine(game.DataPath, "bot.json");
            using var bot = new Child("Player", "--data", Path.Combine(game.DataPath, "bot"), "--scene", "LobbyScene", "-cbBot", "-cbBotMode", "travel",
                "-cbBotTravel", "2", "-cbScene", "lobby", "-cbDevServer", rooms.Url, "-cbDevHandle", "Bot", "-cbBotSeconds", "4", "-cbBotResult", result);
            game.Online(() => NetworkPlayerLink.Count == 2, 20f, "the bot in the lobby");
            // A bot picks no boxer: its boxer is drawn as the roster's fallback.
            game.Online(() => NetworkPlayerLink.All.Single(link => !link.IsOwner).GetComponentInChildren<InstalledBoxer>()?.boxerId == "James", 2f, "the bot's boxer");
            game.Online(() => rooms.Log.Contains("Bot joined gym"), 10f, "the bot in the gym");
            var clock = Stopwatch.StartNew();
            game.Online(() => clock.Elapsed.TotalSeconds > 0.5);
            Assert.Equal(1, NetworkPlayerLink.Count);
            Assert.Equal(0, bot.Exit());
            var summary = JsonDocument.Parse(File.ReadAllText(result)).RootElement;
            Assert.Equal(("gym", 2), (summary.GetProperty("scene").GetString(), summary.GetProperty("joins").GetInt32()));
        }
    }

    public class MultiplayerRulesTests
    {
        static readonly byte[] Secret = Encoding.UTF8.GetBytes("room-secret");

        [Fact]
        public void ATicketIsGoodOnlyUnalteredUnderItsOwnSecretUntilItExpires()
        {
            string ticket = JoinTicket.Mint(new TicketClaims { sub = "player-1", handle = "Kai", scene = "gym", exp = 1000 }, Secret);
            var claims = JoinTicket.Verify(ticket, Secret, 1000);
            Assert.Equal(("player-1", "Kai", "gym"), (claims.sub, claims.handle, claims.scene));
            Assert.Null(JoinTicket.Verify(ticket, Secret, 1001));
            Assert.Null(JoinTicket.Verify(ticket, Encoding.UTF8.GetBytes("other-secret"), 0));

            string other = JoinTicket.Mint(new TicketClaims { sub = "player-1", handle = "Admin", scene = "gym", exp = 1000 }, Secret);
            Assert.Null(JoinTicket.Verify(other.Split('.')[0] + "." + ticket.Split('.')[1], Secret, 0));
            Assert.Null(JoinTicket.Verify(ticket.Split('.')[0] + ".!", Secret, 0));
            Assert.Null(JoinTicket.Verify("no-signature", Secret, 0));
        }

        [Fact]
        public void AClipPhaseCrossesTheWireInSixteenBitsAndIsFollowedTheShortWayRound()
        {
            Assert.Equal(-1f, ClipPhase.Decode(0));
            Assert.Equal(0f, ClipPhase.Decode(ClipPhase.Encode(0f)));
            Assert.Equal(0.25f, ClipPhase.Decode(ClipPhase.Encode(2.25f)), 4);
            Assert.NotEqual(0, ClipPhase.Encode(0.99999f));

            Assert.InRange(ClipPhase.Follow(0.95f, 0.05f, 1f / 60f, 18f), 0.95f, 1f);
            Assert.Equal(0.05f, ClipPhase.Follow(0.95f, 0.05f, 10f, 18f), 4);
            Assert.Equal(0.3f, ClipPhase.Follow(0.3f, 0.6f, 0f, 18f), 4);
        }

        [Fact]
        public void RetriesWaitTwiceAsLongEachTimeUpToAMinuteWithJitter()
        {
            var rng = new System.Random(7);
            Assert.InRange(Backoff.Delay(0, rng), 1.5f, 2.5f);
            Assert.InRange(Backoff.Delay(2, rng), 6f, 10f);
            var capped = Enumerable.Range(0, 20).Select(_ => Backoff.Delay(40, rng)).ToArray();
            Assert.All(capped, d => Assert.InRange(d, 45f, 75f));
            Assert.True(capped.Distinct().Count() > 1);
        }

        [Fact]
        public void EachLevelWithARoomHasItsKeyAndEachBuildItsProtocol()
        {
            foreach (var (scene, key) in new[] { ("LobbyScene", "lobby"), ("SampleScene", "gym"), ("StorefrontScene", "storefront"), ("TheaterScene", "theater"), ("PollingScene", "polling") })
            {
                Assert.Equal(key, SceneKeys.ForUnityScene(scene));
                Assert.Equal(scene, SceneKeys.UnitySceneFor(key));
            }
            Assert.Null(SceneKeys.ForUnityScene("MainMenuScene"));
            Assert.Null(SceneKeys.ForUnityScene("Boot"));

            Assert.Equal(BuildProtocol.VersionFor("1.4.2"), BuildProtocol.VersionFor("1.4.2"));
            Assert.NotEqual(BuildProtocol.VersionFor("1.4.2"), BuildProtocol.VersionFor("1.4.3"));
        }
    }
}
