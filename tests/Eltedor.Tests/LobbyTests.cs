/*
 * End-to-end checks of the lobby scene: a TestGame is booted to the lobby and driven with held
 * keys, taps, mouse moves and clicks on named UI elements. The player transform, camera, animator
 * and UI texts are then read back. Waits use game.Seconds and game.Frames, or game.Until, which
 * polls a condition up to a time limit and is named by its last argument. Tests that need the
 * server use OnlineGame, whose server records suggestion notes and takes announcements over HTTP,
 * and which waits through game.Online.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using Eltedor.Characters;
using Eltedor.Feedback;
using Eltedor.Server.SyraNo;
using Eltedor.Tour;
using Eltedor.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using UnityEngine.UIElements;
using Xunit;
using static Eltedor.Tests.TestGame;

namespace Eltedor.Tests
{
    public class LobbyTests
    {
        /// <summary>
        /// Evaluated on each access, so it finds the boxer of whichever scene is loaded at the
        /// time.
        /// </summary>
        static Transform Player => Object.FindAnyObjectByType<BoxerMovement>().transform;

        /// <summary>
        /// Only x and z are compared, so height is ignored, and within bounds each axis separately
        /// rather than a distance.
        /// </summary>
        static void Near(float x, float z, Vector3 at, float within = 0.3f)
            => Assert.True(Mathf.Abs(at.x - x) < within && Mathf.Abs(at.z - z) < within, $"at {at}, not ({x}, {z})");

        [Fact]
        public void TheBoxerWalksWithWasdAndTheMouseTurnsTheViewAndTheWayItWalks()
        {
            using var game = new TestGame();
            game.ToLobby();
            game.Hold(1f, Key.W);
            Near(0f, -4.1f, Player.position);

            InputFeed.MoveMouse(750f, 0f);   // a quarter turn at the feel profile's 0.12 degrees a pixel
            game.Seconds(1f);
            Assert.Equal(90f, Camera.main.transform.eulerAngles.y, 0);
            Assert.Equal(90f, Player.eulerAngles.y, 0);
            game.Hold(1f, Key.W);
            // After the quarter turn, the same second of W moves the boxer 1.9 along x instead of
            // along z, so walking follows the view.
            Near(1.9f, -4.1f, Player.position);
        }

        [Fact]
        public void TheMouseButtonsThrowTheLeadAndRearPunchesWhoseClipsCarryTheirGloveForward()
        {
            using var game = new TestGame();
            game.ToLobby();
            var animator = Player.GetComponent<Animator>();
            foreach (var (button, state, glove) in new[] { ("left", "Jab", "LeftHandGlove"), ("right", "Cross", "RightHandGlove") })
            {
                // guard is the glove's forward offset in the boxer's own space while at rest;
                // reach starts there and is raised to the largest offset seen.
                float guard = Player.InverseTransformPoint(GameObject.Find(glove).transform.position).z, reach = guard;
                // The button is held down for a single frame, like a click.
                InputFeed.MouseButton(true, button);
                game.Frames(1);
                InputFeed.MouseButton(false, button);
                game.Until(() => animator.GetCurrentAnimatorStateInfo(0).IsName(state), 0.5f, state);
                // The predicate updates reach as it runs, so it passes once the glove has come
                // more than 0.5 forward of its guard.
                game.Until(() => (reach = Mathf.Max(reach, Player.InverseTransformPoint(GameObject.Find(glove).transform.position).z)) > guard + 0.5f, 0.5f, "the glove's reach");
                game.Until(() => animator.GetCurrentAnimatorStateInfo(0).IsName("Idle"), 1.5f, "the guard");
                // Back in Idle, the glove must have returned to its guard offset to two decimal
                // places.
                Assert.Equal(guard, Player.InverseTransformPoint(GameObject.Find(glove).transform.position).z, 2);
            }
        }

        [Fact]
        public void TheTourStartsByItselfAndTryingEachControlSendsThePlayerToTheGym()
        {
            using var game = new TestGame();
            game.ToLobby();
            // No tour tracker shows on arrival; the first step appears after 1.5 s.
            Assert.Null(Visible<VisualElement>("tour-tracker"));
            game.Seconds(1.5f);
            Assert.Equal("Try the controls", Text("tour-step-text"));
            Assert.Equal("1/5", Text("tour-count"));
            Assert.Equal("ESC > SKIP TOUR", Text("tour-hint"));
            Assert.StartsWith("Welcome to Syrano.", Text("pa-caption-text"));

            // Running with Shift, turning the mouse and pressing E each try one of the controls
            // the first step asks for.
            game.Hold(0.5f, Key.W, Key.LeftShift);
            InputFeed.MoveMouse(300f, 0f);
            game.Tap(Key.E);
            Assert.True(Visible<VisualElement>("tour-check-run").ClassListContains("tour-check--done"));
            game.Tap(Key.Escape);
            game.Tap(Key.Escape);
            // The second step may take up to 3 s to show.
            game.Until(() => Text("tour-count") == "2/5", 3f, "the second step");
            Assert.Equal("Land a punch on the punch machine", Text("tour-step-text"));
            Assert.StartsWith("Good. Now head through to the gym", Text("pa-caption-text"));
            game.Seconds(0.5f);
            // Only the door named after the distance is checked, not the number itself.
            Assert.EndsWith(" M · GYM DOOR", Text("tour-distance"));
            // The step reached is also held in the player's tutorial state, as "punch".
            Assert.Equal("punch", PlayerCharacterService.Instance.Tutorial.step);
        }

        [Fact]
        public void ThePauseMenuSkipsTheTourAndReplaysItFromTheControls()
        {
            using var game = new TestGame();
            game.ToLobby();
            game.Seconds(1.5f);
            game.Tap(Key.Escape);
            Assert.Equal("SKIP TOUR", Text("pause-tour-label"));
            // Skipping takes effect only after confirming in a modal.
            game.Click("pause-tour");
            Assert.Equal("SKIP THE TOUR?", Text("modal-title"));
            game.Click("modal-confirm");
            // Once the tour is skipped, the same button offers a replay instead.
            Assert.Equal("REPLAY TOUR", Text("pause-tour-label"));
            game.Tap(Key.Escape);
            Assert.Null(Visible<VisualElement>("tour-tracker"));
            Assert.True(PlayerCharacterService.Instance.Tutorial.skipped);

            game.Tap(Key.Escape);
            game.Click("pause-tour");
            game.Click("modal-confirm");
            // Confirming the replay closes the pause menu, restarts the tour at its first step
            // with its welcome caption, and clears skipped.
            Assert.Null(Visible<VisualElement>("pause-root"));
            Assert.Equal("1/5", Text("tour-count"));
            Assert.Equal("Try the controls", Text("tour-step-text"));
            Assert.StartsWith("Welcome to Syrano.", Text("pa-caption-text"));
            Assert.False(PlayerCharacterService.Instance.Tutorial.skipped);
        }

        [Fact]
        public void TheMarkerAndTheFloorTrailLeadToTheGymDoorUntilThePlayerStandsInIt()
        {
            using var game = new TestGame();
            game.ToLobby();
            game.Seconds(1.5f);
            TourDirector.Instance.SkipCurrentStep();   // the pause menu's SKIP THIS STEP
            game.Seconds(1.5f);

            var trail = GameObject.Find("FloorTrail").GetComponent<MeshRenderer>();
            var route = trail.GetComponent<MeshFilter>().sharedMesh.bounds;
            Assert.True(trail.enabled);
            // The trail mesh runs from about z = -6 to z = 11, a length of about 17 m, which
            // matches the 17 M the marker and the tracker show.
            Assert.InRange(route.min.z, -6.5f, -5.5f);
            Assert.InRange(route.max.z, 10.5f, 11.5f);
            Assert.Equal("17 M", Text("nav-marker-distance"));
            Assert.NotNull(Visible<VisualElement>("nav-marker-diamond"));
            Assert.Equal("17 M · GYM DOOR", Text("tour-distance"));

            // Ten seconds of W brings the boxer into the gym doorway, where the prompt to enter
            // shows.
            game.Hold(10f, Key.W);
            Assert.Equal("[E] ENTER", Text("tour-hint"));
            Assert.Equal("ENTER THE GYM FLOOR", Text("prompt-label"));
            // Half a second later both the marker and the floor trail are gone.
            game.Seconds(0.5f);
            Assert.Null(Visible<VisualElement>("nav-marker"));
            Assert.False(trail.enabled);
        }

        [Fact]
        public void EachDoorwayTakesThePlayerToItsSceneAndThePauseMenuBringsThemBackToThatDoorFacingIntoTheRoom()
        {
            using var game = new TestGame();
            game.ToLobby();
            // Each walk starts where the previous return left the boxer, so the entries depend on
            // their order; x, z and heading give the spot a return must put the boxer on and the
            // way it must face.
            var walks = new (string scene, float x, float z, float heading, (float seconds, Key key)[] walk)[]
            {
                ("SampleScene", 0f, 8.5f, 180f, new[] { (10f, Key.W) }),
                ("PollingScene", 0f, -8.5f, 0f, new[] { (12f, Key.W) }),
                ("StorefrontScene", 8.5f, 0f, 270f, new[] { (4.45f, Key.W), (7f, Key.D) }),
                ("TheaterScene", -8.5f, 0f, 90f, new[] { (12f, Key.W) }),
            };
            foreach (var (scene, x, z, heading, walk) in walks)
            {
                // At the 1.9 m a second seen in the first test, 4.45 s of W covers about 8.5 m,
                // from z = -8.5 to the middle, before D strafes toward +x.
                foreach (var (seconds, key) in walk) game.Hold(seconds, key);
                game.Tap(Key.E);
                game.InScene(scene);
                game.Tap(Key.Escape);
                // In a scene reached through a doorway, the pause menu's context button offers the
                // way back.
                Assert.Equal("RETURN TO LOBBY", Text("pause-context-label"));
                game.Click("pause-context");
                game.InScene("LobbyScene");
                // The return puts the boxer on the doorway's spot to within 0.01.
                Near(x, z, Player.position, 0.01f);
                game.Seconds(0.5f);
                // Adding 540, taking the remainder by 360 and subtracting 180 brings the angle
                // difference into -180 to 180; for example, 359.5 against a heading of 0 gives
                // 179.5 - 180 = -0.5, inside the 1 degree allowed.
                foreach (var facing in new[] { Player, Camera.main.transform })
                    Assert.True(Mathf.Abs((facing.eulerAngles.y - heading + 540f) % 360f - 180f) < 1f, $"{facing.name} faces {facing.eulerAngles.y}");
            }
        }

        [Fact]
        public void TheSuggestionBoxInTheCornerRefusesAnEmptyNoteAndSendsAWrittenOne()
        {
            using var online = new OnlineGame();
            var game = online.Game;
            game.ToLobby();
            game.Hold(10f, Key.W);
            // From the lobby start, W for 10 s and then A for 12 s reaches the box in the corner.
            game.Hold(12f, Key.A);
            Assert.Equal("LEAVE A SUGGESTION", Text("prompt-label"));
            // Opening the box signs the note anonymously and locks gameplay while it is open.
            game.Tap(Key.E);
            Assert.StartsWith("SENDING ANONYMOUSLY", Text("sbox-signed-as"));
            Assert.True(UIStateService.Instance.GameplayLocked);

            // A message of spaces only counts as no characters, and the send button stays hidden.
            game.Type("sbox-message", "   ");
            Assert.Equal("0 / 1000", Text("sbox-count"));
            Assert.Null(Visible<Button>("sbox-send"));
            game.Click("sbox-tab-bug");
            game.Type("sbox-message", "The speed bag squeaks.");
            game.Click("sbox-send");
            game.Online(() => Visible<VisualElement>("sbox-done") != null, 10f, "the note sent");

            // Exactly one note must have reached the server, tagged with the tab picked and the
            // scene it was sent from.
            var note = Assert.Single(online.Server.SyraNo.Feedback.Received);
            Assert.Equal(("bug", "The speed bag squeaks.", "LobbyScene"), (note.Category, note.Body, note.Scene));
            game.Click("sbox-done-close");
            Assert.Null(Visible<VisualElement>("sbox-root"));
            // Closing the done view closes the box and lifts the gameplay lock.
            Assert.False(UIStateService.Instance.GameplayLocked);
        }

        [Fact]
        public void AnAnnouncementPostedToTheServerIsCaptionedAndVoicedUntilItIsWithdrawn()
        {
            using var online = new OnlineGame();
            var game = online.Game;
            game.ToLobby();
            const string line = "The ring opens for sparring in ten minutes. Wraps and gloves on, mouthguards in, and please sign up at the front desk first.";
            using var admin = online.Server.CreateBrowserClient();   // the admin's curl
            // Any non-success status fails the test; otherwise the reply body is returned as text.
            string Send(HttpMethod method, string path, HttpContent body = null)
            {
                var reply = admin.Send(new HttpRequestMessage(method, path) { Content = body });
                reply.EnsureSuccessStatusCode();
                return new StreamReader(reply.Content.ReadAsStream()).ReadToEnd();
            }
            // The server replies with the new announcement's id, 1, which also appears in the
            // voice clip's name, pa_admin_1.
            Assert.Equal("{\"id\":1}", Send(HttpMethod.Post, "admin/pa", new FormUrlEncodedContent(new Dictionary<string, string> { ["text"] = line })));

            game.Seconds(5f);   // the feed polls every 5 s
            game.Online(() => Text("pa-caption-text") == line, 10f, "the announcement");
            // on marks when the caption first showed, in unscaled time.
            float on = Time.unscaledTime;
            game.Seconds(1.2f);   // after its chime
            Assert.True(PaAnnouncer.Instance.VoicePlaying);
            Assert.Equal("pa_admin_1", PaAnnouncer.Instance.LastVoice.name);
            Assert.True(PaAnnouncer.Instance.LastVoice.length > 9f);

            // Deleting by the id from the post withdraws the announcement.
            Send(HttpMethod.Delete, "admin/pa/1");
            game.Seconds(4f);
            game.Online(() => Text("pa-caption-text") != line, 10f, "the announcement withdrawn");
            // The 9 s bound is shorter than the clip alone, which plays after the chime, so the
            // caption must change before that voice could have played out.
            Assert.True(Time.unscaledTime - on < 9f, "withdrawn only when its voice had ended");
        }

        [Fact]
        public void ANoteTheServerRefusesStaysInTheBoxWithTheReasonAndEscapeClosesTheBox()
        {
            using var online = new OnlineGame();
            var game = online.Game;
            game.ToLobby();
            // The box is opened directly instead of walked to, and two frames pass before typing.
            Object.FindAnyObjectByType<SuggestionBoxStation>().Open();
            game.Frames(2);
            // Sends exactly the number of notes allowed per minute, each accepted, with sbox-again
            // starting the next one.
            for (int i = 0; i < SyraNoFeedback.NotesPerMinute; i++)
            {
                game.Type("sbox-message", "Note number " + i);
                game.Click("sbox-send");
                game.Online(() => Visible<VisualElement>("sbox-done") != null, 10f, "the note sent");
                game.Click("sbox-again");
            }
            game.Type("sbox-message", "One note too many.");
            game.Click("sbox-send");
            // The wait ends once sbox-status is no longer empty, which the refusal sets.
            game.Online(() => Text("sbox-status") != "", 10f, "the refusal");
            Assert.Equal("THAT'S A LOT OF NOTES - TRY AGAIN IN A FEW MINUTES.", Text("sbox-status"));
            // The refused text stays in the field, so the note is not lost.
            Assert.Equal("One note too many.", Visible<TextField>("sbox-message").value);

            // Escape here closes only the box and does not open the pause menu.
            game.Tap(Key.Escape);
            Assert.Null(Visible<VisualElement>("sbox-root"));
            Assert.Null(Visible<VisualElement>("pause-root"));
            Assert.False(UIStateService.Instance.GameplayLocked);
        }

        [Fact]
        public void ThePosterWallTurnsItsPicturesCardByCardAndTheAmbienceFadesIn()
        {
            using var game = new TestGame();
            game.ToLobby();
            var wall = GameObject.Find("NFTWall");
            // Joins the text of every label on the wall, in child order.
            string Names() => string.Join(" ", wall.GetComponentsInChildren<TextMesh>().Select(t => t.text));
            Assert.Equal("ADA BRUNO CLEO", Names());
            game.Seconds(2.5f);
            // After 2.5 s only the first card has turned, and its picture's material has changed
            // with it.
            Assert.Equal("DARIO BRUNO CLEO", Names());
            Assert.Equal("Dario Pike", wall.GetComponentsInChildren<MeshRenderer>()[0].sharedMaterial.name);
            game.Seconds(5f);
            // Five seconds later the other two cards have turned as well; the third is back to the
            // first name shown.
            Assert.Equal("DARIO ESME ADA", Names());

            var ambience = Object.FindAnyObjectByType<AmbienceAudio>().GetComponent<AudioSource>();
            Assert.True(ambience.isPlaying && ambience.loop);
            // The ambience loops at volume 0.22.
            Assert.Equal(0.22f, ambience.volume, 3);
        }
    }
}
