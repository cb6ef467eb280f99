using System.Collections.Generic;
using System.Linq;
using Eltedor.Training;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace Eltedor.Tests
{
    /// <summary>The heavy-bag corner of the gym as its scene holds it: a floor, the boxer (Animator whose Jab state
    /// carries PunchImpactWindowBehaviour, BoxerMovement, a glove with a FistHitDetector), a bag hung from its chain,
    /// and the station's trigger beside it. The glove is moved by hand, as the punch clip would move it.</summary>
    sealed class HeavyBagCorner
    {
        const string Controller = @"{ ""parameters"": [ { ""name"": ""Speed"", ""type"": ""Float"" }, { ""name"": ""PunchJab"", ""type"": ""Trigger"" } ],
            ""layers"": [ { ""name"": ""Base Layer"", ""defaultState"": ""Idle"",
              ""states"": [ { ""name"": ""Idle"", ""length"": 2, ""loop"": true },
                            { ""name"": ""Jab"", ""length"": 1.2, ""behaviours"": [ { ""type"": ""PunchImpactWindowBehaviour"" } ] } ],
              ""transitions"": [ { ""from"": ""Any State"", ""to"": ""Jab"", ""conditions"": [ { ""parameter"": ""PunchJab"", ""mode"": ""If"" } ], ""canTransitionToSelf"": false },
                                 { ""from"": ""Jab"", ""to"": ""Idle"", ""hasExitTime"": true, ""exitTime"": 1 } ] } ] }";

        public static readonly Vector3 Guard = new Vector3(0f, 1.3f, 0.3f);

        public readonly Animator Animator;
        public readonly FistHitDetector Glove;
        public readonly HeavyBagPhysics Bag;
        public readonly BoxerPunchTrainingController Station;
        public readonly List<(Component target, float impulse)> Landed = new List<(Component, float)>();

        public HeavyBagCorner()
        {
            var floor = new GameObject("Floor");
            floor.transform.position = new Vector3(0f, -0.5f, 0f);
            floor.AddComponent<BoxCollider>().size = new Vector3(10f, 1f, 10f);

            var boxer = new GameObject("Boxer");
            Animator = boxer.AddComponent<Animator>();
            Animator.runtimeAnimatorController = AnimationAssets.ControllerFromJson(Controller, "Boxer");
            boxer.AddComponent<BoxerMovement>();
            var hand = new GameObject("mixamorig:RightHand");
            hand.transform.SetParent(boxer.transform, false);
            hand.transform.localPosition = Guard;
            hand.AddComponent<SphereCollider>().radius = 0.06f;
            Glove = hand.AddComponent<FistHitDetector>();

            Bag = HangBag("HeavyBag", new Vector3(0f, 1.2f, 0.8f));

            var station = new GameObject("HeavyBagStation");
            station.SetActive(false);
            var zone = station.AddComponent<BoxCollider>();
            zone.size = new Vector3(2f, 2f, 2f);
            zone.center = Vector3.up;
            Station = station.AddComponent<BoxerPunchTrainingController>();
            TestGame.SetField(Station, "comboLibrary", Resources.Load<ComboLibrary>("Training/HeavyBagCombos"));
            station.SetActive(true);

            FistHitDetector.PunchLanded += (target, point, direction, impulse) => Landed.Add((target, impulse));
        }

        /// <summary>A bag 1 m long hanging from a chain at its top.</summary>
        public static HeavyBagPhysics HangBag(string name, Vector3 centre)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            go.transform.position = centre;
            var bag = go.AddComponent<HeavyBagPhysics>();
            var capsule = go.GetComponent<CapsuleCollider>();
            capsule.direction = 1;
            capsule.radius = 0.18f;
            capsule.height = 1f;
            var chain = new GameObject(name + "Chain").transform;
            chain.position = centre + Vector3.up * 0.5f;
            TestGame.SetField(bag, "suspensionAnchor", chain);
            // Captured by the component's Reset when it was added in the editor.
            TestGame.SetField(bag, "hasSerializedRestPose", true);
            TestGame.SetField(bag, "restLocalPosition", centre);
            go.SetActive(true);
            return bag;
        }

        public TrainingTotals Totals => Station.Drill.Session.Totals;

        /// <summary>The player steps up to the bag (E) and settles on the mark.</summary>
        public void Enter(TestGame game)
        {
            game.Frames(2);
            game.Tap(Key.E);
            Assert.True(Station.TrainingActive);
            game.Seconds(0.4f);
        }

        /// <summary>Throws a jab (key 1) and waits until its clip reaches the first impact window.</summary>
        public void ThrowJab(TestGame game)
        {
            InputFeed.Tap(Key.Digit1);
            game.Until(() => Animator.GetCurrentAnimatorStateInfo(0).IsName("Jab") && Animator.GetCurrentAnimatorStateInfo(0).normalizedTime >= 0.19f, 1f, "the jab's impact window");
        }

        /// <summary>Drives the glove straight ahead at 6 m/s (0.1 m a frame) for 0.6 m: from the guard, through the bag's face.</summary>
        public void Drive(TestGame game, Vector3? from = null)
        {
            Vector3 at = from ?? Guard;
            for (int i = 0; i < 6; i++)
            {
                at.z += 0.1f;
                Glove.transform.localPosition = at;
                game.Frames(1);
            }
        }

        public void Retract(TestGame game)
        {
            Glove.transform.localPosition = Guard;
            game.Frames(2);
        }
    }

    public class FistHitTests
    {
        [Fact]
        public void AJabLandedOnTheBagInItsImpactWindowScoresThroughTheStationAndIsAnnounced()
        {
            using var game = new TestGame("SampleScene");
            var gym = new HeavyBagCorner();
            gym.Enter(game);

            gym.ThrowJab(game);
            gym.Drive(game);

            var landed = Assert.Single(gym.Landed);
            Assert.Same(gym.Bag, landed.target);
            Assert.Equal(6f * 1.8f, landed.impulse, 1);
            Assert.Equal(1, gym.Station.PunchCount);
            Assert.Equal(1, gym.Totals.Landed);
            Assert.Equal(gym.Bag.Power01ForImpulse(landed.impulse), gym.Totals.PeakPower, 3);
            game.Seconds(0.25f);
            Assert.True(gym.Bag.transform.position.z > 0.82f, "the bag swings away from the punch");
        }

        [Fact]
        public void AGloveLandsOnlyInAnOpenWindowOnTheActiveStationsOwnBagAndOncePerPunch()
        {
            using var game = new TestGame("SampleScene");
            var gym = new HeavyBagCorner();
            var otherBag = HeavyBagCorner.HangBag("OtherBag", new Vector3(-0.6f, 1.2f, 0.8f));
            otherBag.SetInteractionEnabled(true);
            gym.Enter(game);

            // No punch thrown: the window is shut, so the glove only touches the bag.
            gym.Drive(game);
            gym.Retract(game);
            Assert.Empty(gym.Landed);

            // A punch into a bag that is not the station's own.
            gym.ThrowJab(game);
            gym.Drive(game, HeavyBagCorner.Guard + new Vector3(-0.6f, 0f, 0f));
            Assert.Empty(gym.Landed);
            Assert.Equal(0f, otherBag.Body.linearVelocity.magnitude, 3);
            game.Until(() => !gym.Animator.GetCurrentAnimatorStateInfo(0).IsName("Jab"), 2f, "the jab to end");

            // One punch lands once, however often the glove goes back in; the next punch lands again.
            gym.ThrowJab(game);
            gym.Drive(game);
            gym.Retract(game);
            gym.Drive(game);
            Assert.Single(gym.Landed);
            game.Until(() => !gym.Animator.GetCurrentAnimatorStateInfo(0).IsName("Jab"), 2f, "the jab to end");
            gym.Retract(game);
            gym.ThrowJab(game);
            gym.Drive(game);
            Assert.Equal(2, gym.Landed.Count);
            Assert.Equal(2, gym.Station.PunchCount);
            Assert.Equal(2, gym.Totals.Landed);

            // Away from the station no sink takes the punch, even with a window left open on the glove.
            gym.Retract(game);
            game.Tap(Key.E);
            Assert.False(gym.Station.TrainingActive);
            gym.Glove.SetImpactWindow(true, 1);
            gym.Bag.SetInteractionEnabled(true);
            gym.Drive(game);
            Assert.Equal(2, gym.Landed.Count);
            Assert.Equal(0f, gym.Bag.Body.linearVelocity.magnitude, 3);
        }

        [Fact]
        public void AReflexRoundLightsItsZoneOnTheBagsFaceShrinksItAndFlashesItOutWhenMissedOrHit()
        {
            using var game = new TestGame("SampleScene");
            var gym = new HeavyBagCorner();
            gym.Enter(game);
            var display = gym.Bag.GetComponent<HeavyBagTargetDisplay>();
            Assert.Equal(-1, display.Zone);
            for (int i = 0; i < 5 && !gym.Station.Drill.SelectedCombo.reflex; i++) game.Tap(Key.Tab);
            game.Tap(Key.R);
            var caller = (ReflexCaller)gym.Station.Drill.Caller;

            game.Until(() => display.Zone >= 0, 10f, "a lit zone");
            Assert.Equal(caller.LitZone, display.Zone);
            Transform disc = gym.Bag.transform.Find("ReflexTarget");
            Assert.True(disc.gameObject.activeSelf);
            Vector3 fromAxis = disc.position - gym.Bag.transform.position;
            Assert.InRange(new Vector2(fromAxis.x, fromAxis.z).magnitude, 0.18f, 0.19f);
            Assert.True(fromAxis.z < 0f, "the disc faces the boxer");
            float size = disc.localScale.x;
            game.Seconds(0.5f);
            Assert.True(disc.localScale.x < size, "the disc shrinks as its time runs out");

            // Unanswered, it goes out as a miss: it flashes red, then goes dark.
            game.Until(() => caller.LitZone < 0, 3f, "the zone's time to run out");
            Assert.True(display.Zone >= 0);
            Color missed = disc.GetComponent<Renderer>().material.color;
            Assert.True(missed.r > missed.g);
            game.Seconds(0.3f);
            Assert.Equal(-1, display.Zone);
            Assert.False(disc.gameObject.activeSelf);

            // The next one, struck where it is lit, flashes green.
            game.Until(() => display.Zone >= 0, 3f, "the next zone");
            int lit = display.Zone;
            Vector3 target = gym.Glove.transform.parent.InverseTransformPoint(disc.position);
            gym.ThrowJab(game);
            gym.Drive(game, target - new Vector3(0f, 0f, 0.45f));
            Assert.Equal(lit, gym.Station.LastLandedZone);
            Assert.Equal(1, gym.Totals.Perfects + gym.Totals.Goods);
            Color hit = disc.GetComponent<Renderer>().material.color;
            Assert.True(hit.g > hit.r);
            game.Seconds(0.3f);
            Assert.Equal(-1, display.Zone);

            // Stopping the round puts a lit zone out at once.
            game.Until(() => display.Zone >= 0, 3f, "another zone");
            game.Tap(Key.R);
            Assert.Equal(-1, display.Zone);
            Assert.False(disc.gameObject.activeSelf);
        }
    }

    public class StationClipStepperTests
    {
        const string Controller = @"{ ""parameters"": [ { ""name"": ""SpeedBagRate"", ""type"": ""Float"" } ],
            ""layers"": [ { ""name"": ""Base Layer"", ""defaultState"": ""Idle"",
              ""states"": [ { ""name"": ""Idle"", ""loop"": true }, { ""name"": ""Speed Bag"", ""length"": 2, ""loop"": true, ""speedParameter"": ""SpeedBagRate"" } ] } ] }";

        [Fact]
        public void EachStepCoversOnePartOfTheLoopInTheTimeAskedCatchesUpWrapsAndHoldsTheClipThere()
        {
            using var game = new TestGame("SampleScene");
            var animator = new GameObject("Boxer").AddComponent<Animator>();
            animator.runtimeAnimatorController = AnimationAssets.ControllerFromJson(Controller, "Boxer");
            var stepper = new StationClipStepper(Animator.StringToHash("Speed Bag"), 4);

            stepper.Step(0.5f);
            stepper.Tick(animator, 0.25f);
            Assert.Equal(0.125f, stepper.StepPhase01, 4);
            game.Frames(1);
            Assert.True(animator.GetCurrentAnimatorStateInfo(0).IsName("Speed Bag"));
            Assert.Equal(0.125f, animator.GetCurrentAnimatorStateInfo(0).normalizedTime, 4);

            // A step asked for mid-step brings the rest of the first along in the new time.
            stepper.Step(0.5f);
            stepper.Tick(animator, 0.25f);
            Assert.Equal(1.25f / 4f, stepper.StepPhase01, 4);
            stepper.Tick(animator, 1f);
            Assert.Equal(0.5f, stepper.StepPhase01, 4);

            stepper.Step(0.1f);
            stepper.Tick(animator, 0.1f);
            stepper.Step(0.1f);
            stepper.Tick(animator, 0.1f);
            Assert.Equal(0f, stepper.StepPhase01, 4);
            stepper.Step(0.1f);
            stepper.Tick(animator, 0.1f);
            Assert.Equal(0.25f, stepper.StepPhase01, 4);

            // A cancelled step stays where it stopped; a reset goes back to the loop's start.
            stepper.Step(1f);
            stepper.Tick(animator, 0.5f);
            stepper.Cancel();
            stepper.Tick(animator, 1f);
            Assert.Equal(1.5f / 4f, stepper.StepPhase01, 4);
            game.Frames(1);
            Assert.Equal(1.5f / 4f, animator.GetCurrentAnimatorStateInfo(0).normalizedTime, 4);
            stepper.Reset();
            stepper.Tick(animator, 1f);
            Assert.Equal(0f, stepper.StepPhase01);
        }
    }

    public class ResultsScreenTests
    {
        [Fact]
        public void ARoundStoppedAtTheBagShowsItsGradeTimingBestsAndPlaceOnTheBoard()
        {
            using var game = new TestGame();
            game.ToMainMenu();
            Eltedor.UI.TransitionController.TravelTo("SampleScene");
            game.InScene("SampleScene");
            var gym = new HeavyBagCorner();
            gym.Enter(game);
            var results = new List<TrainingRunResult>();
            TrainingEvents.RunCompleted += results.Add;

            // A round of One-Two with its first four beats hit on time, then stopped.
            game.Tap(Key.R);
            var pending = new List<ScheduledBeat>();
            int hit = 0;
            game.Until(() =>
            {
                gym.Station.Drill.Caller.CopyPendingTo(pending);
                foreach (ScheduledBeat beat in pending)
                    if (hit < 4 && TrainingClock.Now >= beat.TargetTime && gym.Station.Drill.Round.IsWorking)
                    {
                        gym.Station.Drill.Submit(beat.Call, TrainingClock.Now, 0.8f);
                        hit++;
                    }
                return hit == 4;
            }, 10f, "four beats");
            game.Seconds(1f);
            game.Tap(Key.R);

            TrainingRunResult first = Assert.Single(results);
            Assert.Equal("HEAVY BAG", TestGame.Text("results-station"));
            Assert.Equal("ST-01", TestGame.Text("results-code"));
            Assert.Equal("One-Two   ROOKIE", TestGame.Text("results-combo"));
            Assert.Equal(first.Medal.ToString(), TestGame.Text("results-grade"));
            Assert.Equal("#1 ON THIS BOARD", TestGame.Text("results-note"));
            Assert.Equal(first.Totals.Score.ToString(), TestGame.Text("results-score"));
            Assert.Equal("PAR " + first.Par, TestGame.Text("results-par"));
            Assert.Equal(Mathf.RoundToInt(first.Totals.Accuracy01 * 100f) + "%", TestGame.Text("results-accuracy"));
            Assert.Equal("4", TestGame.Text("results-streak"));
            Assert.StartsWith("PERSONAL BEST · SCORE", TestGame.Text("results-pb"));
            var breakdown = TestGame.Visible<UnityEngine.UIElements.VisualElement>("results-breakdown");
            Assert.Equal(6, breakdown.Children().Count());
            var board = TestGame.Visible<UnityEngine.UIElements.VisualElement>("results-board");
            Assert.True(Assert.Single(board.Children()).ClassListContains("res-row--new"));

            // A scoreless run makes no board and sets no best.
            game.Click("results-continue");
            game.Tap(Key.R);
            game.Until(() => gym.Station.Drill.Session.Totals.Misses >= 2, 10f, "two missed beats");
            game.Tap(Key.R);
            Assert.Equal(2, results.Count);
            Assert.Equal("ROUNDS STOPPED", TestGame.Text("results-note"));
            Assert.Equal("0", TestGame.Text("results-score"));
            Assert.Null(TestGame.Visible<UnityEngine.UIElements.Label>("results-pb"));
            Assert.False(Assert.Single(board.Children()).ClassListContains("res-row--new"));
        }
    }
}
