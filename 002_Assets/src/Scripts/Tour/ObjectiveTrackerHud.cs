using System;
using System.Collections;
using System.Collections.Generic;
using Eltedor.UI;
using Eltedor.UI.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace Eltedor.Tour
{
    /// <summary>The syrano tour's objective tracker — its own element, never the gameplay
    /// HUD's task panel. One number and one step at a time, each step ticking its controls
    /// as the player performs them; the tick holds a moment before the card slides up and
    /// the next one eases in. The completion beat fades its own
    /// card in over the park, holds, and fades back out.
    /// </summary>
    public sealed class ObjectiveTrackerHud : MonoBehaviour
    {
        /// <summary>Title over the first card. Spelled out, not the old "LEARN THE GROUND":
        ///    glyph trouble in this font stack is the reason that string dropped its
        ///    apostrophe, and the dedicated tracker has the room to say the full thing.</summary>
        private const string TourTitle = "SYRANO TOUR";
        /// <summary>Title over a pure wayfinding card (the arrival destination) — not part
        ///    of the tour, so it carries no step count.</summary>
        private const string DestinationTitle = "MAP DESTINATION";

        /// <summary>The checklist is a packed-card grid: keycap + label, in
        ///    display order. Bindings resolve through the profile first — sprint reads back
        ///    as its current key, not a stale KEY_LEFT_SHIFT.</summary>
        private static readonly Dictionary<string, (string key, string label)> ControlRows =
            new Dictionary<string, (string key, string label)>
        {
            { "move", ("WASD", "Move") },
            { "look", ("MOUSE", "Look around") },
            { "run", ("SHIFT", "Run") },
            { "interact", ("E", "Interact") },
            { "menu", ("ESC", "Open the menu") },
        };

        /// <summary>How long a ticked card holds before the slide — the deliberate pause
        ///    before the next objective arrives.</summary>
        private const float TickHoldSeconds = 0.7f;
        /// <summary>The slide itself (in 260 ms, out 220 ms, ease-out).</summary>
        private const float SlideSeconds = 0.26f;

        /// <summary>
        /// Filled only by BuildChecklist and keyed by control id. Before Bind, or with no checklist
        /// element, it stays empty and every tick does nothing.
        /// </summary>
        private readonly Dictionary<string, VisualElement> checkRows = new Dictionary<string, VisualElement>();

        private VisualElement tracker;
        private Label title;
        private VisualElement step;
        private VisualElement stepBox;
        private Label stepText;
        private Label count;
        private VisualElement checklist;
        private Label distance;
        private Label hint;
        private VisualElement completeCard;

        private string shownStep;
        private bool visible;
        private bool transitioning;
        private Coroutine completeRoutine;

        /// <summary>Which step's card is on screen right now — null while a destination
        ///    card (or nothing) is showing.</summary>
        public string ShownStep => shownStep;
        /// <summary>Whether the tracker is shown.</summary>
        public bool IsVisible => visible;
        /// <summary>
        /// True from the tick until the incoming card's slide settles. A restarted advance sets it
        /// again, so it stays true across the restart.
        /// </summary>
        public bool IsTransitioning => transitioning;

        /// <summary>
        /// Any element the HUD lacks stays null, and every method below checks for it. A partial
        /// layout or a null root turns into no-ops rather than throwing.
        /// </summary>
        internal void Bind(VisualElement hudRoot)
        {
            tracker = hudRoot?.Q<VisualElement>("tour-tracker");
            title = hudRoot?.Q<Label>("tour-title");
            step = hudRoot?.Q<VisualElement>("tour-step");
            stepBox = hudRoot?.Q<VisualElement>("tour-step-box");
            stepText = hudRoot?.Q<Label>("tour-step-text");
            count = hudRoot?.Q<Label>("tour-count");
            checklist = hudRoot?.Q<VisualElement>("tour-checklist");
            distance = hudRoot?.Q<Label>("tour-distance");
            hint = hudRoot?.Q<Label>("tour-hint");
            completeCard = hudRoot?.Q<VisualElement>("tour-complete");
            BuildChecklist();
        }

        /// <summary>The controls' grid, built once and re-ticked per step — same element
        ///    identity across steps, so "tick both rows of each pair" stays true.</summary>
        private void BuildChecklist()
        {
            if (checklist == null) return;
            checklist.Clear();
            checkRows.Clear();
            // TourProgress.Controls sets the grid order; ControlRows only supplies the text.
            foreach (string control in Eltedor.UI.Core.TourProgress.Controls)
            {
                // Every id in TourProgress.Controls needs an entry in ControlRows, or the indexer
                // throws KeyNotFoundException and the grid stops building.
                var row = ControlRows[control];
                string key = row.key;
                string label = row.label;
                // Only interact and run go through the binding lookup; the other keycaps show the
                // table's text as written.
                if (control == "interact") key = TrainingInput.KeyLabel("Interact", key);
                else if (control == "run") key = TrainingInput.KeyLabel("Sprint", key);

                // The cell is named per control, e.g. "tour-check-run", and ignores picking so the
                // grid never takes pointer events from the game.
                var cell = new VisualElement { name = $"tour-check-{control}", pickingMode = PickingMode.Ignore };
                cell.AddToClassList("tour-check");
                var box = new VisualElement { pickingMode = PickingMode.Ignore };
                box.AddToClassList("tour-box");
                var keyLabel = new Label(key) { pickingMode = PickingMode.Ignore };
                keyLabel.AddToClassList("tour-check__key");
                var labelText = new Label(label) { pickingMode = PickingMode.Ignore };
                labelText.AddToClassList("tour-check__label");
                cell.Add(box);
                cell.Add(keyLabel);
                cell.Add(labelText);
                checklist.Add(cell);
                // The cell is kept rather than its box, because SetRowDone finds the box again by
                // its "tour-box" class.
                checkRows[control] = cell;
            }
        }

        /// <summary>Cut visibility without the slide — how the tracker appears fresh when a
        ///    player's established, and how it hides through menus and the greeting.</summary>
        public void SetVisible(bool value)
        {
            // Repeating the current state returns early, so a second show does not reschedule the
            // out-class removal.
            if (tracker == null || visible == value) return;
            visible = value;
            if (value)
            {
                /// Show first, settle a frame later: the first real layout pass lands
                ///    between the hide and the schedule, and a blanket instant flag would
                ///    cut the movement the second resolver sample already started (this
                ///    codebase's UI tests sample the cut the same way).
                tracker.RemoveFromClassList("cb-hidden");
                tracker.schedule.Execute(() => tracker.RemoveFromClassList("tour-tracker--out"));
            }
            else
            {
                // Both classes go on in the same call, so hiding is a cut with no slide.
                tracker.AddToClassList("tour-tracker--out");
                tracker.AddToClassList("cb-hidden");
            }
        }

        /// <summary>Show a step's card outright. The wire (TourObjectiveChanged) carries
        ///    the new step only after the server's tick hold, so a card received here
        ///    appears without one — the hold was the server's job, not animation time.</summary>
        public void ShowStep(string stepId, int number, string objective, TutorialState state)
        {
            shownStep = stepId;
            if (title != null) title.text = TourTitle;
            // Step 2 with a TaskCount of 6 reads "2/6".
            if (count != null) count.text = $"{number}/{TourProgress.TaskCount}";
            if (stepText != null) stepText.text = objective;
            // Clear the done, out and in classes so a card shown outright starts at rest, even one
            // swapped in partway through an advance.
            stepBox?.RemoveFromClassList("tour-box--done");
            step?.RemoveFromClassList("tour-step--out");
            step?.RemoveFromClassList("tour-step--in");
            // Only the controls step shows the grid and restores its ticks from the state. Any
            // other step unticks every row, so ticks never carry over to a later controls card.
            bool controls = stepId == "controls";
            checklist?.EnableInClassList("cb-hidden", !controls);
            foreach (var pair in checkRows)
                SetRowDone(pair.Value, controls && TourProgress.IsTicked(state, pair.Key));
            /// Mid-step content belongs to the content card: a previous destination's
            ///    label and route availability must not survive into this step.
            SetFooter(null, null, false);
        }

        /// <summary>The step card turned into a wayfinding card — the arrival destination,
        ///    not a tour objective: its own title, no step count, the controls checklist
        ///    hidden while the marked tile is the card's reason to exist.</summary>
        public void ShowDestination(string label)
        {
            shownStep = null;
            if (title != null) title.text = DestinationTitle;
            if (count != null) count.text = string.Empty;
            if (stepText != null) stepText.text = label;
            stepBox?.RemoveFromClassList("tour-box--done");
            step?.RemoveFromClassList("tour-step--out");
            step?.RemoveFromClassList("tour-step--in");
            checklist?.AddToClassList("cb-hidden");
            /// No target was supplied if distance passed null — don't leave the previous
            ///    step's distance/hint/busy state on a card that isn't carrying it.
            SetFooter(null, null, false);
        }

        /// <summary>True while the step card belongs to a destination, not a tour step —
        ///    lets a redundant refreshStep wire (multiple marker doors, reopen resends)
        ///    keep the destination up instead of replacing it.</summary>
        public bool ShowingDestination => title != null && title.text == DestinationTitle;

        /// <summary>One control performed — the matching row ticks. The wire carries the
        ///    step, not the ticked flags, so the client reconstructs from what it has seen;
        ///    an unknown control (welcome always, an old server, anything future) ticks
        ///    nothing rather than guessing.</summary>
        public void TickControl(string control)
        {
            if (checkRows.TryGetValue(control, out var row))
                SetRowDone(row, true);
        }

        private static void SetRowDone(VisualElement row, bool done)
        {
            row.EnableInClassList("tour-check--done", done);
            row.Q<VisualElement>(className: "tour-box")?.EnableInClassList("tour-box--done", done);
        }

        /// <summary>The completion beat: tick, hold, slide away, the next arrives.</summary>
        public void AdvanceAnimated(Action swap)
        {
            // Restarting drops the earlier routine, including its swap if that swap had not run
            // yet; only the latest swap is invoked.
            if (completeRoutine != null) StopCoroutine(completeRoutine);
            completeRoutine = StartCoroutine(Advance(swap));
        }

        private IEnumerator Advance(Action swap)
        {
            // Real-time waits keep the beat running when Time.timeScale is zero. Timeline: tick at
            // 0, slide out at 0.7 s, swap at 0.96 s, settled about 1.22 s later plus two frames.
            transitioning = true;
            stepBox?.AddToClassList("tour-box--done");
            yield return new WaitForSecondsRealtime(TickHoldSeconds);
            step?.AddToClassList("tour-step--out");
            yield return new WaitForSecondsRealtime(SlideSeconds);
            // Advance never removes tour-step--out itself. ShowStep or ShowDestination inside the
            // swap clears it, so a swap that calls neither leaves the card in its out state.
            swap?.Invoke();
            step?.AddToClassList("tour-step--in");
            // Two frames let the in position apply before it is released, so the slide animates
            // from it instead of snapping.
            yield return null;
            yield return null;
            step?.RemoveFromClassList("tour-step--in");
            yield return new WaitForSecondsRealtime(SlideSeconds);
            transitioning = false;
            completeRoutine = null;
        }

        /// <summary>The content card — distance and the key hint live here now, not on the
        ///    old shared objective banner.</summary>
        public void SetFooter(string distanceText, string hintText, bool busy)
        {
            if (distance != null) distance.text = distanceText ?? string.Empty;
            if (hint != null)
            {
                hint.text = hintText ?? string.Empty;
                hint.EnableInClassList("tour-footer__hint--busy", busy);
            }
        }

        /// <summary>The completion beat's own card: the tour set aside, the ground being
        ///    there to cross — outside the tracker, because there is no tracker
        ///    left to hold it: its own fade-in, held, fade-out.</summary>
        public void ShowCompleteCard(float seconds)
        {
            if (completeCard == null) return;
            StartCoroutine(CompleteCard(seconds));
        }

        private IEnumerator CompleteCard(float seconds)
        {
            /// Uncut -> fade-out state -> settle a frame -> release: the same two-class
            ///    transition the banner uses.
            completeCard.RemoveFromClassList("cb-hidden");
            // Adding the fade-out class before the first frame makes the card start transparent;
            // releasing it a frame later is what animates the fade-in.
            completeCard.AddToClassList("hud-fade--out");
            yield return null;
            completeCard.RemoveFromClassList("hud-fade--out");
            // The hold counts from the release, so the fade-in runs inside it. Passing 3 s keeps
            // the card up for about 3.25 s plus a frame.
            yield return new WaitForSecondsRealtime(seconds);
            completeCard.AddToClassList("hud-fade--out");
            // The card is cut only after 0.25 s of fade-out, in real time.
            yield return new WaitForSecondsRealtime(0.25f);
            completeCard.AddToClassList("cb-hidden");
        }

        /// <summary>
        /// The card counts as visible until the cut, including the fade-out.
        /// </summary>
        public bool CompleteCardVisible => completeCard != null && !completeCard.ClassListContains("cb-hidden");
    }
}
