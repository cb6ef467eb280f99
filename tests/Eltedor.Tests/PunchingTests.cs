using UnityEngine;
using Xunit;

namespace Eltedor.Tests
{
    public class StationClipStepperTests
    {
        [Fact]
        public void EachStepCoversOnePartOfTheLoopInTheTimeAskedCatchesUpWrapsAndHoldsTheClipThere()
        {
            using var game = new TestGame("SampleScene");
            // The gym's boxer, its speed-bag clip held where the stepper puts it, as the station does.
            var animator = Object.FindAnyObjectByType<BoxerMovement>().GetComponent<Animator>();
            // A rate of 0 keeps the animator from playing the clip on its own, so only the stepper
            // moves it.
            animator.SetFloat("SpeedBagRate", 0f);
            // 4 splits the loop into four steps, each a quarter of the clip.
            var stepper = new StationClipStepper(Animator.StringToHash("Speed Bag"), 4);

            stepper.Step(0.5f);
            // A 0.5 s step ticked for 0.25 s is half done: 0.5 × 1/4 = 0.125 of the loop.
            stepper.Tick(animator, 0.25f);
            Assert.Equal(0.125f, stepper.StepPhase01, 4);
            game.Frames(1);
            Assert.True(animator.GetCurrentAnimatorStateInfo(0).IsName("Speed Bag"));
            Assert.Equal(0.125f, animator.GetCurrentAnimatorStateInfo(0).normalizedTime, 4);

            // A step asked for mid-step brings the rest of the first along in the new time.
            stepper.Step(0.5f);
            stepper.Tick(animator, 0.25f);
            // The half step left plus a new full step make 1.5 steps due in 0.5 s. After 0.25 s
            // that is 0.75 more, 1.25 steps in all.
            Assert.Equal(1.25f / 4f, stepper.StepPhase01, 4);
            stepper.Tick(animator, 1f);
            // A long tick stops at the end of the asked steps (2 of 4) rather than running on.
            Assert.Equal(0.5f, stepper.StepPhase01, 4);

            stepper.Step(0.1f);
            stepper.Tick(animator, 0.1f);
            stepper.Step(0.1f);
            stepper.Tick(animator, 0.1f);
            // The fourth step lands on 4/4 and wraps back to 0.
            Assert.Equal(0f, stepper.StepPhase01, 4);
            stepper.Step(0.1f);
            stepper.Tick(animator, 0.1f);
            Assert.Equal(0.25f, stepper.StepPhase01, 4);

            // A cancelled step stays where it stopped; a reset goes back to the loop's start.
            stepper.Step(1f);
            stepper.Tick(animator, 0.5f);
            stepper.Cancel();
            stepper.Tick(animator, 1f);
            // After Cancel, further ticks leave the phase where it stopped, and the animator is
            // held there too.
            Assert.Equal(1.5f / 4f, stepper.StepPhase01, 4);
            game.Frames(1);
            Assert.Equal(1.5f / 4f, animator.GetCurrentAnimatorStateInfo(0).normalizedTime, 4);
            stepper.Reset();
            stepper.Tick(animator, 1f);
            Assert.Equal(0f, stepper.StepPhase01);
        }
    }
}
