using System.IO;
using System.Linq;
using System.Text;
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
    public class MultiplayerJoinTests
    {
        /// <summary>The game at the main menu, signed in already as a SyraNo player who has picked <paramref name="handle"/>.</summary>
        static TestGame SignedIn(StandInServer server, string handle, out string token)
        {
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
