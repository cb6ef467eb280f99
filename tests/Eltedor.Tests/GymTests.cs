/*
 * Plays the gym scene end to end through a TestGame. The game goes from the main menu to
 * SampleScene, the boxer is walked with held keys to a station's prompt, and E takes the station.
 * At most stations R starts or stops a round. The Gym helpers share these steps. Gym.Answer
 * presses keys against the drill's pending beats as the TrainingClock reaches them, so the tests
 * depend on each station's drill and caller. Static events such as TrainingEvents and
 * FistHitDetector.PunchLanded, together with HUD labels read by element name, supply what is
 * checked. Some tests restart the game and re-enter the gym to show that scores and bests persist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eltedor.Training;
using Eltedor.Training.PunchMachine;
using Eltedor.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UIElements;
using Xunit;
using static Eltedor.Tests.TestGame;

namespace Eltedor.Tests
{
    /// <summary>The gym (SampleScene) from the Player's table, travelled to from the main menu, and what a player does
    /// there with the keys: walk up to a station and answer the beats it calls.</summary>
    static class Gym
    {
        /// <summary>
        /// Builds a fresh game and goes through the menu into the gym.
        /// </summary>
        public static TestGame Start()
        {
            var game = new TestGame();
            Enter(game);
            return game;
        }

        /// <summary>
        /// Also used after Restart, which starts the game again outside the gym. It goes to the
        /// main menu first so the travel starts from there, then waits until SampleScene is the
        /// loaded scene.
        /// </summary>
        public static void Enter(TestGame game)
        {
            game.ToMainMenu();
            TransitionController.TravelTo("SampleScene");
            game.InScene("SampleScene");
            // A second to look round before setting off (and for a scripted punch another test left due on one
            // of the first frames, which TrainingInput's reset keeps, to play out).
            game.Seconds(1f);
        }

        /// <summary>Holds each key for its time, as the Player's <c>hold</c> does: w, a, s, d walk the boxer.</summary>
        public static void Walk(TestGame game, params (Key key, float seconds)[] legs)
        {
            // The legs run in order, each hold ending before the next starts. Routes are timed, so
            // W for 2 s then A for 2 s is what brings the boxer to the heavy bag.
            foreach (var (key, seconds) in legs) game.Hold(seconds, key);
        }

        /// <summary>
        /// Returns whichever instance Unity finds first, so it is used for types the gym has one
        /// of.
        /// </summary>
        public static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindAnyObjectByType<T>();

        /// <summary>Runs until <paramref name="done"/>, pressing for each beat the drill calls the key
        /// <paramref name="answer"/> gives, that many seconds before the beat is due (Key.None lets it go).</summary>
        public static void Answer(TestGame game, TrainingDrill drill, Func<ScheduledBeat, (Key key, float lead)> answer, Func<bool> done, float seconds = 20f)
        {
            // Holds the highest beat index already handled. Starting at −1 lets beat 0 be
            // answered.
            var pending = new List<ScheduledBeat>();
            int answered = -1;
            game.Until(() =>
            {
                drill.Caller.CopyPendingTo(pending);
                // Pending beats are looked at in order. One is skipped if its index is not above
                // the last answered, or if the clock has not reached its target minus the lead.
                // With a 0.19 s lead, a beat due at 5.00 s becomes eligible at 4.81 s. At most one
                // beat is taken per frame. A Key.None answer still marks the beat handled, so it
                // is let go and never pressed later.
                foreach (ScheduledBeat beat in pending)
                {
                    var (key, lead) = answer(beat);
                    if (beat.Index <= answered || TrainingClock.Now < beat.TargetTime - lead) continue;
                    answered = beat.Index;
                    if (key != Key.None) InputFeed.Tap(key);
                    break;
                }
                return done();
            }, seconds, "the drill");
            // One further frame passes after done() returns true before control goes back to the
            // test.
            game.Frames(1);
        }

        /// <summary>A punch's key (1 to 8), pressed as long before the beat as its glove takes to reach the bag.</summary>
        public static (Key, float) Punch(string token) => (Key.Digit1 + (token[0] - '1'), 0.19f);
    }

    public class HeavyBagTests
    {
        [Fact]
        public void EveryPunchThatLandsOnTheBagIsCountedOnceWithItsPowerAndSwingsIt()
        {
            using var game = Gym.Start();
            // W for 2 s then A for 2 s brings the boxer to the heavy bag's prompt.
            Gym.Walk(game, (Key.W, 2f), (Key.A, 2f));
            Assert.Equal("HEAVY BAG", Text("prompt-label"));
            // Taking the station starts training, locks ordinary gameplay and hides the prompt.
            game.Tap(Key.E);
            var station = Gym.Find<BoxerPunchTrainingController>();
            HeavyBagPhysics bag = station.ActiveHeavyBag;
            Assert.True(station.TrainingActive);
            Assert.True(UIStateService.Instance.GameplayLocked);
            Assert.Null(Visible<VisualElement>("prompt"));
            var landed = new List<float>();
            // Only hits on this station's bag are recorded, each with its impulse.
            FistHitDetector.PunchLanded += (target, point, direction, impulse) => { if (target == bag) landed.Add(impulse); };
            game.Seconds(0.4f);

            // A jab with the left mouse button, then a cross on its key: the clips carry the gloves into the bag.
            InputFeed.MouseButton(true);
            game.Frames(2);
            InputFeed.MouseButton(false);
            game.Seconds(0.3f);
            Assert.True(bag.Body.linearVelocity.x < -0.05f, "the bag swings away from the punch");
            game.Seconds(0.5f);
            // The cross lands as the second hit. The free-power label is the mean of
            // Power01ForImpulse over both impulses as a rounded percentage, so 0.62 and 0.80 show
            // "71%". Free punching adds nothing to the drill's score.
            game.Tap(Key.Digit2);
            game.Seconds(0.8f);
            Assert.Equal(2, landed.Count);
            Assert.Equal("2", Text("punch-count"));
            Assert.Equal(Mathf.RoundToInt(landed.Average(bag.Power01ForImpulse) * 100f) + "%", Text("free-power"));
            Assert.Equal(0, station.Drill.Session.Totals.Score);

            // Escape leaves the station and gives gameplay back.
            game.Tap(Key.Escape);
            Assert.False(station.TrainingActive);
            Assert.False(UIStateService.Instance.GameplayLocked);
        }

        [Fact]
        public void ARoundCallsItsComboJudgesEachBeatAndItsResultIsTheBestAfterARestart()
        {
            using var game = Gym.Start();
            Gym.Walk(game, (Key.W, 2f), (Key.A, 2f));
            game.Tap(Key.E);
            var station = Gym.Find<BoxerPunchTrainingController>();
            // Five Tab presses land on Slip and Counter at Champion.
            for (int i = 0; i < 5; i++) game.Tap(Key.Tab);
            Assert.Equal("Slip and Counter   CHAMPION", Text("combo-name"));
            var judged = new List<BeatJudgement>();
            TrainingEvents.BeatJudged += judged.Add;

            // One pass of slip, cross, hook, cross on the beat; the next slip early, its cross let go.
            game.Tap(Key.R);
            game.Tap(Key.Tab);
            Assert.Equal("slip-counter", station.Drill.SelectedCombo.id);
            game.Until(() => Visible<VisualElement>("combo-strip")?.Children().Count() == 4, 5f, "the called combo");
            Assert.Equal(new[] { "SL", "2", "3", "2" }, Visible<VisualElement>("combo-strip").Children().Select(c => ((Label)c).text));
            // Beats 0 to 3 are answered on time: a slip on Q with no lead, punches through
            // Gym.Punch. Beat 4, the next slip, comes 0.17 s early and grades Early. Beat 5, its
            // cross, gets Key.None and grades Miss. The answers stop once six judgements are in.
            Gym.Answer(game, station.Drill, beat => beat.Index < 4 ? (beat.Call.Token == "SL" ? (Key.Q, 0f) : Gym.Punch(beat.Call.Token))
                : beat.Index == 4 ? (Key.Q, 0.17f) : (Key.None, 0f), () => judged.Count == 6);
            Assert.Equal(new[] { BeatGrade.Perfect, BeatGrade.Perfect, BeatGrade.Perfect, BeatGrade.Perfect, BeatGrade.Early, BeatGrade.Miss },
                judged.Select(j => j.Grade));
            // No chip still shown keeps a hit or missed class.
            Assert.DoesNotContain(Visible<VisualElement>("combo-strip").Children(), c => c.style.display == DisplayStyle.Flex
                && (c.ClassListContains("hud-chip--hit") || c.ClassListContains("hud-chip--missed")));
            TrainingTotals totals = station.Drill.Session.Totals;
            Assert.Equal(totals.Score.ToString(), Text("drill-score"));
            // The miss resets the streak, shown as "—", and is the last grade flashed. The punches
            // have used up stamina, and the stamina bar is below full width.
            Assert.Equal("—", Text("drill-streak"));
            Assert.Equal("MISS", Text("grade-flash"));
            Assert.True(station.Drill.Stamina.Current01 < 1f);
            Assert.True(Visible<VisualElement>("stamina-fill").style.width.value.value < 100f);

            // R during the round stops it and opens the results. Best streak 4 comes from the four
            // perfect beats, and the score is a personal best.
            game.Tap(Key.R);
            Assert.Equal("ST-01", Text("results-code"));
            Assert.Equal("Slip and Counter   CHAMPION", Text("results-combo"));
            Assert.Equal(RunGrade.For(totals).ToString(), Text("results-grade"));
            Assert.Equal(totals.Score.ToString(), Text("results-score"));
            Assert.Equal("4", Text("results-streak"));
            Assert.StartsWith("PERSONAL BEST · SCORE", Text("results-pb"));

            // A run with nothing landed sets no best.
            game.Click("results-continue");
            game.Tap(Key.R);
            game.Until(() => station.Drill.Session.Totals.Misses >= 2, 10f, "two missed beats");
            game.Tap(Key.R);
            Assert.Equal("ROUNDS STOPPED", Text("results-note"));
            Assert.Null(Visible<Label>("results-pb"));
            Assert.Equal(totals.Score, station.Snapshot.BestScore);

            // After a restart the same route, five Tabs and R show the earlier score as the
            // drill's best, read back from saved records.
            game.Restart();
            Gym.Enter(game);
            Gym.Walk(game, (Key.W, 2f), (Key.A, 2f));
            game.Tap(Key.E);
            for (int i = 0; i < 5; i++) game.Tap(Key.Tab);
            game.Tap(Key.R);
            Assert.Equal(totals.Score.ToString(), Text("drill-best"));
        }

        [Fact]
        public void AReflexRoundLightsAZoneOnTheBagsFaceThatGoesOutRedWhenMissedAndGreenWhenHitThere()
        {
            using var game = Gym.Start();
            Gym.Walk(game, (Key.W, 2f), (Key.A, 2f));
            game.Tap(Key.E);
            var station = Gym.Find<BoxerPunchTrainingController>();
            var display = station.ActiveHeavyBag.GetComponent<HeavyBagTargetDisplay>();
            // Two Tab presses select Reflex Targets at Champion.
            game.Tap(Key.Tab);
            game.Tap(Key.Tab);
            Assert.Equal("Reflex Targets   CHAMPION", Text("combo-name"));
            game.Tap(Key.R);
            // The cast needs the running round's caller to be a ReflexCaller.
            var caller = (ReflexCaller)station.Drill.Caller;

            // The bag's display shows the caller's lit zone on a "ReflexTarget" disc, and the disc
            // shrinks while the zone's time runs.
            game.Until(() => display.Zone >= 0, 10f, "a lit zone");
            Assert.Equal(caller.LitZone, display.Zone);
            Transform disc = station.ActiveHeavyBag.transform.Find("ReflexTarget");
            Assert.True(disc.gameObject.activeSelf);
            float size = disc.localScale.x;
            game.Seconds(0.5f);
            Assert.True(disc.localScale.x < size, "the disc shrinks as its time runs out");

            // Left unanswered, the zone goes out and the disc turns red-dominant before it is
            // hidden.
            game.Until(() => caller.LitZone < 0, 3f, "the zone's time to run out");
            Color missed = disc.GetComponent<Renderer>().material.color;
            Assert.True(missed.r > missed.g);
            game.Until(() => !disc.gameObject.activeSelf, 1f, "the disc to go dark");

            // The next one, struck with a punch that lands in its zone.
            game.Until(() => display.Zone >= 0, 3f, "the next zone");
            int lit = display.Zone;
            // The key is Digit1 plus the numeric value of the first punch type listed as reaching
            // the lit zone. A value of 2 is pressed on Digit3.
            game.Tap(Key.Digit1 + (int)BagTargetZones.ReachedBy[lit][0]);
            // One Perfect or Good shows the hit was judged. The landing zone then matches the lit
            // one and the disc turns green-dominant.
            game.Until(() => station.Drill.Session.Totals.Perfects + station.Drill.Session.Totals.Goods == 1, 1f, "the hit");
            Assert.Equal(lit, station.LastLandedZone);
            Color hit = disc.GetComponent<Renderer>().material.color;
            Assert.True(hit.g > hit.r);

            game.Until(() => display.Zone >= 0, 3f, "another zone");
            // Stopping the round while a zone is lit hides the disc at once.
            game.Tap(Key.R);
            Assert.False(disc.gameObject.activeSelf);
        }
    }

    public class GymStationTests
    {
        [Fact]
        public void TheSpeedBagClimbsAGearEveryFiveCleanTapsDropsOneOnAWrongHandAndEndsTheRoundWhenItsLivesAreGone()
        {
            using var game = Gym.Start();
            // W for 6 s then A for 2 s reaches the speed bag.
            Gym.Walk(game, (Key.W, 6f), (Key.A, 2f));
            Assert.Equal("SPEED BAG", Text("prompt-label"));
            game.Tap(Key.E);
            var station = Gym.Find<SpeedBagTrainingController>();
            game.Tap(Key.R);
            // The correct hand is Digit1 plus the beat's code: code 0 on Digit1, code 1 on Digit2.
            // Ten clean taps lift the gear from 0 to 2, five per gear. The label shows the gear as
            // 3/5 and three lives as dots.
            Gym.Answer(game, station.Drill, beat => (Key.Digit1 + beat.Call.Code, 0f), () => station.Gear == 2);
            Assert.Equal(10, station.Drill.Session.Totals.Perfects + station.Drill.Session.Totals.Goods);
            Assert.EndsWith("GEAR 3/5   ●●●", Text("combo-name"));
            // Digit2 minus the code presses the other hand. One wrong hand drops a gear, from 2 to
            // 1, but costs no life.
            Gym.Answer(game, station.Drill, beat => (Key.Digit2 - beat.Call.Code, 0f), () => station.Gear == 1, 3f);
            Assert.Equal(3, station.LivesLeft);

            // Left alone, each dropped beat costs a gear and a life; the third ends the round.
            game.Until(() => station.Drill.Mode == DrillMode.Freestyle, 10f, "the round's end");
            Assert.Equal(0, station.LivesLeft);
            Assert.Equal(0, station.Gear);
            Assert.Equal("SPEED BAG", Text("results-station"));
        }

        [Fact]
        public void AtTheJumpRopeEachBeatOnSpaceTurnsTheRopeAndAMissTripsIt()
        {
            using var game = Gym.Start();
            // W for 4 s reaches the jump rope. The rope is searched for including inactive
            // objects, and its line is drawn once the station is taken.
            Gym.Walk(game, (Key.W, 4f));
            Assert.Equal("JUMP ROPE", Text("prompt-label"));
            game.Tap(Key.E);
            var station = Gym.Find<JumpRopeTrainingController>();
            var rope = UnityEngine.Object.FindAnyObjectByType<JumpRopeVisual>(FindObjectsInactive.Include);
            Assert.True(rope.GetComponent<LineRenderer>().enabled);

            game.Tap(Key.R);
            // Space on each beat until four land. The rope is then driven and not tripped. The
            // answers stop after that, so the next beat is missed and trips the rope.
            Gym.Answer(game, station.Drill, beat => (Key.Space, 0f), () => station.Snapshot.Landed == 4);
            Assert.Equal("4", Text("punch-count"));
            Assert.True(rope.IsDriven && !rope.Tripped);
            game.Until(() => rope.Tripped, 3f, "a trip on the missed beat");

            // Leaving the station deactivates the rope object.
            game.Tap(Key.Escape);
            Assert.False(rope.gameObject.activeSelf);
        }

        [Fact]
        public void PushUpsAreCountedOnEachBeatToTheEndOfTheRound()
        {
            using var game = Gym.Start();
            // W for 6 s then D for 2 s reaches the push-ups.
            Gym.Walk(game, (Key.W, 6f), (Key.D, 2f));
            Assert.Equal("PUSH-UPS", Text("prompt-label"));
            game.Tap(Key.E);
            var station = Gym.Find<PushUpTrainingController>();
            var bells = new List<BellKind>();
            TrainingEvents.Bell += (kind, round) => bells.Add(kind);

            game.Tap(Key.R);
            // Space is pressed on every beat until the first RoundEnd bell, within 70 s. The phase
            // then shows REST and the reps equal the beats called.
            Gym.Answer(game, station.Drill, beat => (Key.Space, 0f), () => bells.Contains(BellKind.RoundEnd), 70f);
            Assert.Equal("REST", Text("round-phase"));
            Assert.Equal(station.Drill.Session.Totals.Beats, station.Reps);
            Assert.True(station.Reps > 30);
            Assert.Equal(station.Reps.ToString(), Text("punch-count"));
        }

        [Fact]
        public void ThePunchMachineScoresThreeTriesOnItsScreenAndKeepsTheBestAcrossARestart()
        {
            using var game = Gym.Start();
            // Before any play the cabinet shows the stored high score, 999, with its fourth line
            // inviting a challenge.
            Assert.Equal(new[] { "HIGH SCORE", "999" }, MachineScreen().Take(2));
            Assert.Equal("BEAT THE MACHINE", MachineScreen()[3]);
            Gym.Walk(game, (Key.W, 2f), (Key.D, 2f));
            Assert.Equal("POWER PUNCH", Text("prompt-label"));
            game.Tap(Key.E);
            var machine = Gym.Find<PunchMachineStation>();
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                // Each try waits for the sweeping bar to enter the zone's rows, strikes on Digit2
                // and waits for the result. The screen then shows the try number, the score and
                // "PERFECT".
                game.Until(() => machine.Sweeping && machine.Zone.Contains(machine.CurrentRow), 10f, "the bar in the green");
                game.Tap(Key.Digit2);
                game.Until(() => machine.ShowingResult, 3f, "the strike");
                game.Seconds(1f);
                Assert.InRange(machine.LastScore, 1, 999);
                Assert.Equal(new[] { "TRY " + attempt + " / 3", machine.LastScore.ToString(), "PERFECT" }, MachineScreen().Take(3));
            }
            // After the third try the screen shows GAME OVER and the best of the three. After 1.2
            // s, Digit2 starts a new game at its "GET READY" screen.
            game.Until(() => machine.GameOver, 5f, "the game's end");
            string best = machine.BestScore.ToString();
            Assert.Equal(new[] { "GAME OVER", best }, MachineScreen().Take(2));
            game.Seconds(1.2f);
            game.Tap(Key.Digit2);
            Assert.Equal(new[] { "POWER PUNCH", "", "GET READY" }, MachineScreen().Take(3));
            game.Tap(Key.Escape);

            // After a restart the cabinet shows the best from this run in place of 999, and the
            // fourth line has changed.
            game.Restart();
            Gym.Enter(game);
            Assert.Equal(new[] { "HIGH SCORE", best }, MachineScreen().Take(2));
            Assert.Equal("ADAM", MachineScreen()[3]);
        }

        /// <summary>The lines on the cabinet's score screen.</summary>
        static string[] MachineScreen()
            => GameObject.Find("PunchMachine Score Panel").GetComponent<UIDocument>().rootVisualElement.Query<Label>().ToList().Select(l => l.text).ToArray();
    }

    public class GymFloorTests
    {
        [Fact]
        public void ARoundKeepsEscapeUntilItsStationIsLeftThenTheGymPausesAndReturnsToTheLobby()
        {
            using var game = Gym.Start();
            Gym.Walk(game, (Key.W, 2f), (Key.A, 2f));
            game.Tap(Key.E);
            var station = Gym.Find<BoxerPunchTrainingController>();
            var runs = new List<TrainingRunResult>();
            TrainingEvents.RunCompleted += runs.Add;
            game.Tap(Key.R);
            // The round runs until at least one beat has been missed.
            game.Until(() => station.Drill.Session.Totals.Misses > 0, 10f, "a missed beat");

            // Escape goes to the station first: the round is kept and the boxer steps off the bag.
            game.Tap(Key.Escape);
            Assert.False(station.TrainingActive);
            // Leaving the station hands in the run, so exactly one completed run is reported and
            // no pause menu opens.
            Assert.Single(runs);
            Assert.Null(Visible<VisualElement>("pause-root"));

            // With the station left, Escape opens the pause menu for the gym floor.
            game.Tap(Key.Escape);
            Assert.Equal(new[] { "GYM FLOOR", "G-02", "RETURN TO LOBBY" }, new[] { Text("pause-scene-name"), Text("pause-scene-code"), Text("pause-context-label") });
            game.Click("pause-settings");
            Assert.NotNull(Visible<VisualElement>("settings-root"));
            // Escape closes the settings and the store in turn. The later clicks need the pause
            // menu on screen.
            game.Tap(Key.Escape);
            game.Click("pause-store");
            Assert.True(StoreOverlay.Instance.IsOpen);
            game.Tap(Key.Escape);
            Assert.False(StoreOverlay.Instance.IsOpen);
            game.Tap(Key.Escape);
            game.Click("pause-context");
            game.InScene("LobbyScene");
        }

        [Fact]
        public void UnderThePauseMenuTheBagAndTheBoxerWaitAndPlayGoesOnOnceItCloses()
        {
            using var game = Gym.Start();
            Gym.Walk(game, (Key.W, 2f), (Key.A, 2f));
            var station = Gym.Find<BoxerPunchTrainingController>();
            var boxer = Gym.Find<BoxerMovement>();
            Vector3 standing = boxer.transform.position;

            // With the pause menu open, E, R, a punch key and walking do nothing: the station
            // stays inactive and the boxer's position is exactly unchanged.
            game.Tap(Key.Escape);
            game.Tap(Key.E);
            game.Tap(Key.R);
            game.Tap(Key.Digit2);
            game.Hold(0.5f, Key.W);
            Assert.False(station.TrainingActive);
            Assert.Equal(standing, boxer.transform.position);

            // Once the menu closes, the boxer settles into Idle within 0.3 s, and E and R take the
            // station and start a round at its countdown.
            game.Tap(Key.Escape);
            game.Seconds(0.3f);
            Assert.True(boxer.GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).IsName("Idle"));
            game.Tap(Key.E);
            game.Tap(Key.R);
            Assert.True(station.TrainingActive);
            Assert.Equal("GET READY", Text("round-phase"));
        }

        [Fact]
        public void TheDoorBehindTheStartLeadsBackToTheLobby()
        {
            using var game = Gym.Start();
            // One second of S walks back to the gym's exit door.
            Gym.Walk(game, (Key.S, 1f));
            Assert.Equal("BACK TO THE LOBBY", Text("prompt-label"));
            game.Tap(Key.E);
            game.InScene("LobbyScene");
        }

        [Fact]
        public void TheLeaderboardBoardTurnsItsPagesOnItsScreen()
        {
            // The scene is loaded directly without the menu. The board's labels are looked up once
            // and then reread as their text changes.
            using var game = new TestGame("SampleScene");
            game.Frames(1);
            var board = GameObject.Find("LeaderboardBoard Screen Panel").GetComponent<UIDocument>().rootVisualElement.Query<Label>().ToList();
            Assert.Equal("POWER PUNCH", board[1].text);
            // Nine seconds later the board has turned to its heavy bag page.
            game.Seconds(9f);
            Assert.Equal("HEAVY BAG", board[1].text);
        }
    }
}
