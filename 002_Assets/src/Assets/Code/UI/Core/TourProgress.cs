using System;
using System.Collections.Generic;

namespace Eltedor.UI.Core
{
    /// <summary>The rules of the guided tour over a player's <see cref="TutorialState"/>: the steps in order
    /// (controls, punch, store, vote, seat, then done), the controls to try in the first one, and what starts,
    /// skips and completes it. A step completes only while it is the current one.</summary>
    public static class TourProgress
    {
        const string Done = "done";

        static readonly string[] Steps = { "controls", "punch", "store", "vote", "seat", Done };

        static readonly string[] ControlIds = { "move", "look", "run", "interact", "menu" };

        /// <summary>The controls the first step asks the player to try, in the tracker's order.</summary>
        public static IReadOnlyList<string> Controls => ControlIds;

        /// <summary>The tasks the tracker counts: every step before done.</summary>
        public static int TaskCount => Steps.Length - 1;

        /// <summary>Started, not skipped, and not yet done.</summary>
        public static bool IsActive(TutorialState state) =>
            state != null && !state.skipped && Array.IndexOf(Steps, state.step) >= 0 && state.step != Done;

        /// <summary>The current step's id; "" before the tour has ever started.</summary>
        public static string CurrentStepId(TutorialState state) => state?.step ?? "";

        /// <summary>A player who has never started the tour nor skipped it.</summary>
        public static bool ShouldAutoStart(TutorialState state) =>
            state != null && !state.skipped && string.IsNullOrEmpty(state.step);

        /// <summary>From the first step, nothing ticked (also a restart after a skip or the end).</summary>
        public static void Start(TutorialState state)
        {
            state.step = Steps[0];
            state.skipped = false;
            state.ticks = new List<string>();
        }

        public static void Skip(TutorialState state) => state.skipped = true;

        /// <summary>Moves past <paramref name="stepId"/> if it is the current step of an active tour.</summary>
        public static bool Complete(TutorialState state, string stepId)
        {
            if (!IsActive(state) || state.step != stepId) return false;
            state.step = Steps[Array.IndexOf(Steps, stepId) + 1];
            return true;
        }

        /// <summary>Ticks a control during the controls step; false if it was ticked already or is not one.</summary>
        public static bool TickControl(TutorialState state, string control)
        {
            if (!IsActive(state) || state.step != Steps[0] || Array.IndexOf(ControlIds, control) < 0) return false;
            state.ticks ??= new List<string>();
            if (state.ticks.Contains(control)) return false;
            state.ticks.Add(control);
            return true;
        }

        public static bool IsTicked(TutorialState state, string control) =>
            state?.ticks != null && state.ticks.Contains(control);

        public static bool AllControlsTicked(TutorialState state)
        {
            foreach (string control in ControlIds)
                if (!IsTicked(state, control)) return false;
            return true;
        }

        /// <summary>The current step's number, 1 to <see cref="TaskCount"/> (done counts as the last); 0 before
        /// the tour starts.</summary>
        public static int TaskNumber(TutorialState state)
        {
            int index = Array.IndexOf(Steps, CurrentStepId(state));
            return index < 0 ? 0 : Math.Min(index + 1, TaskCount);
        }
    }
}
