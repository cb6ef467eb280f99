/*
 * Drives the animation lab scene through a TestGame: typing into fields, clicking named elements,
 * tapping keys, dragging the mouse and letting frames or seconds pass, then reading UI text, the
 * AnimLabController's Animator and the main camera. Every test starts from Lab(), which first
 * removes the saved review file so no earlier verdict or note is read in. The two tests that write
 * the review file delete it again at their end.
 */
using System.IO;
using Eltedor.AnimLab;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace Eltedor.Tests
{
    public class AnimLabTests
    {
        /// <summary>
        /// The lab's saved verdict and note, resolved from Application.dataPath to an absolute
        /// path. The tests read it directly to check what was written.
        /// </summary>
        static readonly string Review = Path.GetFullPath(Path.Combine(Application.dataPath, "..", "Temp", "AnimLab", "review.json"));

        /// <summary>
        /// Deleting before the TestGame is built matters because the scene reads the review on its
        /// start. The two frames let start-up finish before anything is asserted.
        /// </summary>
        static TestGame Lab()
        {
            if (File.Exists(Review)) File.Delete(Review);
            var game = new TestGame("AnimLab");
            game.Frames(2);
            return game;
        }

        [Fact]
        public void TheLabListsTheLibraryPlaysTheChosenClipOnTheSubjectAndKeepsItsVerdictAndNoteForTheNextStart()
        {
            using var game = Lab();
            // The first count follows the pack filter: 4 with the starting filter and 1 once it
            // names a single pack. The second count stays at 5.
            Assert.Equal("ANIM LAB  ·  4 / 5 clips", TestGame.Text("title"));
            game.Type("pack-filter", "Stations · main");
            Assert.Equal("ANIM LAB  ·  1 / 5 clips", TestGame.Text("title"));
            // Widens the filter again so the Idle clip is listed before it is clicked.
            game.Type("pack-filter", "All packs");
            game.Click("Idle");
            game.Seconds(0.5f);
            // A 2.00 s clip with 60 frames runs at 30 frames a second, so 0.52 s gives 0.52 × 30 =
            // 15.6, which the label shows as frame 16.
            Assert.Equal("0.52 / 2.00s   frame 16 / 60", TestGame.Text("time-label"));
            // The chosen clip plays in the subject's "ClipIK" state, not in a state named after
            // the clip.
            Assert.True(Object.FindAnyObjectByType<AnimLabController>().Subject.GetCurrentAnimatorStateInfo(0).IsName("ClipIK"));

            game.Type("note-field", "guard drops");
            // Escape leaves the note field so the button click lands on the lab. The restart and
            // two frames then show that the verdict and the note come back from the saved review.
            game.Tap(Key.Escape);
            game.Click("btn-good");
            game.Restart();
            game.Frames(2);
            Assert.StartsWith("GOOD  ", TestGame.Text("review-label"));
            Assert.Equal("guard drops", TestGame.Visible<UnityEngine.UIElements.TextField>("note-field").value);
            File.Delete(Review);
        }

        [Fact]
        public void TheLabsKeysPlayStepChooseRestartBlendMirrorAndHideTheGhostAndLeaveTheNoteBox()
        {
            using var game = Lab();
            var lab = Object.FindAnyObjectByType<AnimLabController>();
            // Returns the text after "frame ", for example "16 / 60".
            string Frame() => TestGame.Text("time-label").Split("frame ")[1];

            // Space pauses, so the play button offers "PLAY".
            game.Tap(Key.Space);
            Assert.Equal("PLAY", TestGame.Text("btn-play"));
            string paused = Frame();
            // Two steps forward and one back leave the clip one frame on. Paused at "16 / 60", it
            // now reads "17 / 60".
            game.Tap(Key.Period);
            game.Tap(Key.Period);
            game.Tap(Key.Comma);
            Assert.Equal(int.Parse(paused.Split(' ')[0]) + 1 + " / 60", Frame());
            // R restarts the clip and sets it playing again, so the button goes back to "PAUSE".
            game.Tap(Key.R);
            Assert.Equal("PAUSE", TestGame.Text("btn-play"));

            game.Tap(Key.DownArrow);
            game.Tap(Key.DownArrow);
            Assert.Equal("Cross", lab.Current.name);
            game.Tap(Key.UpArrow);
            Assert.Equal("Jab", lab.Current.name);

            // B starts a blend that first holds the subject in a "From" state and hands over to
            // "ClipIK" within 1.3 s.
            game.Tap(Key.B);
            Assert.True(lab.Subject.GetCurrentAnimatorStateInfo(0).IsName("From"));
            game.Seconds(1.3f);
            Assert.True(lab.Subject.GetCurrentAnimatorStateInfo(0).IsName("ClipIK"));

            // M sets the Animator's "Mirror" bool and the mirror toggle. G hides the ghost object.
            game.Tap(Key.M);
            game.Tap(Key.G);
            Assert.True(lab.Subject.GetBool(Animator.StringToHash("Mirror")));
            Assert.True(TestGame.Visible<UnityEngine.UIElements.Toggle>("tog-mirror").value);
            Assert.False(lab.Ghost.gameObject.activeSelf);

            // Entering and leaving the note field without typing writes no review file.
            game.Click("note-field");
            game.Tap(Key.Escape);
            Assert.False(File.Exists(Review));
            game.Type("note-field", "late");
            // While the note field has focus, M is taken as typing, so Mirror stays on from the
            // earlier press. Once Escape leaves the field, M turns it off, and the typed note is
            // in the file.
            game.Tap(Key.M);
            Assert.True(lab.Mirror);
            game.Tap(Key.Escape);
            game.Tap(Key.M);
            Assert.False(lab.Mirror);
            Assert.Contains("\"note\": \"late\"", File.ReadAllText(Review));
            File.Delete(Review);
        }

        [Fact]
        public void AOneShotClipStartsAgainAtItsEndWhileLoopIsOnAndHoldsItsLastFrameWhenItIsOff()
        {
            using var game = Lab();
            // Jab is a 1.00 s, 30-frame clip. With loop on, 1.2 s of play wraps round to 0.20 s
            // and it keeps playing.
            game.Click("Jab");
            game.Seconds(1.2f);
            Assert.Equal("PAUSE", TestGame.Text("btn-play"));
            Assert.StartsWith("0.20 / 1.00s", TestGame.Text("time-label"));
            // With loop off, the clip stops on its last frame and the button falls back to "PLAY".
            game.Click("tog-loop");
            game.Seconds(1f);
            Assert.Equal("PLAY", TestGame.Text("btn-play"));
            Assert.Equal("1.00 / 1.00s   frame 30 / 30", TestGame.Text("time-label"));
        }

        [Fact]
        public void TheOrbitCameraTurnsWithARightDragZoomsWithTheWheelPansWithAMiddleDragAndFFramesTheSubjectAgain()
        {
            using var game = Lab();
            var hips = Object.FindAnyObjectByType<AnimLabController>().Subject.GetBoneTransform(HumanBodyBones.Hips);
            var eye = Camera.main.transform;
            // Depth of the orbit pivot (the hips' x and z at height 1) along the camera's forward
            // axis.
            float Distance() => Vector3.Dot(new Vector3(hips.position.x, 1f, hips.position.z) - eye.position, eye.forward);
            // Presses, moves, holds two frames, then releases and waits two frames so the release
            // is read before the next step.
            void Drag(string button, float dx, float dy)
            {
                InputFeed.MouseButton(true, button);
                InputFeed.MoveMouse(dx, dy);
                game.Frames(2);
                InputFeed.MouseButton(false, button);
                game.Frames(2);
            }
            Assert.Equal(205f, eye.eulerAngles.y, 3);
            Assert.Equal(4.2f, Distance(), 3);

            // A 100 px horizontal right drag turns the yaw from 205° to 230°, that is 0.25° per
            // pixel.
            Drag("right", 100f, -40f);
            Assert.Equal(20f, eye.eulerAngles.x, 3);
            Assert.Equal(230f, eye.eulerAngles.y, 3);
            // One 120 scroll step brings the camera 10% closer: 4.2 × 0.9 = 3.78.
            InputFeed.Scroll(120f);
            game.Frames(2);
            Assert.Equal(3.78f, Distance(), 3);
            float framed = eye.position.y;
            // Panning scales with distance. A 100 px middle drag at 3.78 moves the camera 100 ×
            // 3.78 × 0.0015 ≈ 0.567 lower.
            Drag("middle", 0f, 100f);
            Assert.Equal(framed - 100f * 3.78f * 0.0015f, eye.position.y, 3);

            // F undoes the zoom and the pan but keeps the current pitch. The camera sits 4.2 back
            // from a pivot at height 1, so its height is 1 − forward.y × 4.2.
            game.Tap(Key.F);
            Assert.Equal(4.2f, Distance(), 3);
            Assert.Equal(1f - eye.forward.y * 4.2f, eye.position.y, 3);
        }
    }
}
