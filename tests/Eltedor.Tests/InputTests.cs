/*
 * Drives the keyboard through InputFeed, advances a TestGame frame by frame, and reads the results
 * back through TrainingInput and ThrownPunchTracker. A tapped key reports a press on the frame
 * after the tap and not on the next one, and a held modifier changes what a key means. Tracked
 * presses are queued with the times they were polled at and are no longer returned once too old.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace Eltedor.Tests
{
    public class TrainingInputTests
    {
        [Fact]
        public void AKeyPressReadsThroughThePlayerActionsForOneFrameOnly()
        {
            using var game = new TestGame();
            // A tap only shows after game.Frames(1); the second Frames(1) further down shows the
            // press is cleared again on the following frame.
            InputFeed.Tap(Key.E);
            game.Frames(1);
            Assert.True(TrainingInput.InteractPressed());
            Assert.False(TrainingInput.DrillTogglePressed());
            game.Frames(1);
            Assert.False(TrainingInput.InteractPressed());

            InputFeed.Press(Key.LeftShift);
            InputFeed.Tap(Key.Tab);
            game.Frames(1);
            // Holding Shift flips the cycle direction: Tab alone steps +1 and Shift+Tab steps -1.
            Assert.Equal(-1, TrainingInput.DrillCyclePressed());
            InputFeed.Release(Key.LeftShift);
            InputFeed.Tap(Key.Tab);
            game.Frames(1);
            Assert.Equal(1, TrainingInput.DrillCyclePressed());

            InputFeed.Press(Key.W);
            game.Frames(1);
            Assert.True(TrainingInput.MoveHeld());
            Assert.Equal("E", TrainingInput.KeyLabel("Interact", "?"));
            Assert.Equal("LEFT SHIFT", TrainingInput.KeyLabel("Sprint", "?"));
            // An action name with no binding returns the fallback passed in instead of a key
            // label.
            Assert.Equal("?", TrainingInput.KeyLabel("NoSuchAction", "?"));
        }

        [Fact]
        public void NumberKeysThrowPunchesSlipsReadThroughTheirActionsAndTheModifierPicksThePunch()
        {
            using var game = new TestGame();
            InputFeed.Tap(Key.Digit3);
            game.Frames(1);
            Assert.Equal(PunchType.LeadHook, TrainingInput.ReadPunch());

            InputFeed.Tap(Key.Q);
            game.Frames(1);
            Assert.Equal(PunchType.SlipIn, TrainingInput.ReadPunch());

            InputFeed.Press(Key.LeftCtrl);
            game.Frames(1);
            // With LeftCtrl still held, the same digit and Q keys yield no punch, so the modifier
            // and not the key alone decides the punch.
            Assert.Null(TrainingInput.ReadPunch());

            // A scripted press is not seen until the next frame, and like a key it lasts a single
            // frame.
            TrainingInput.PressScripted(PunchType.RearBody);
            Assert.Null(TrainingInput.ReadPunch());
            game.Frames(1);
            Assert.Equal(PunchType.RearBody, TrainingInput.ReadPunch());
            game.Frames(1);
            Assert.Null(TrainingInput.ReadPunch());
        }

        [Fact]
        public void ThrownPressesQueueUpAndExpire()
        {
            using var game = new TestGame();
            // 0.6 is how long a queued press stays usable, in the same time units passed to Poll
            // and TryConsume.
            var thrown = new ThrownPunchTracker(0.6f);

            InputFeed.Tap(Key.Digit1);
            game.Frames(1);
            Assert.Equal(PunchType.Jab, thrown.Poll(0f));
            InputFeed.Tap(Key.Q);
            game.Frames(1);
            Assert.Equal(PunchType.SlipIn, thrown.Poll(0.1f));
            InputFeed.Tap(Key.Digit2);
            game.Frames(1);
            thrown.Poll(0.5f);

            // At 0.65 the jab polled at 0 is past the 0.6 lifetime and the slip is not returned
            // either, so the first press consumed is the cross with its poll time of 0.5; a second
            // call then finds nothing.
            Assert.True(thrown.TryConsume(0.65f, out PunchType first, out float at));
            Assert.Equal(PunchType.Cross, first);
            Assert.Equal(0.5f, at);
            Assert.False(thrown.TryConsume(0.65f, out _, out _));
        }
    }
}
