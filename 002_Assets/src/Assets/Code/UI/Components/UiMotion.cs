/*
 * Provides UI Toolkit helpers that stagger the entrance of a container's children and tick a
 * displayed number toward a target. Both jump straight to the end state when the reduce-motion
 * setting is on.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Eltedor.UI
{
    public static class UiMotion
    {
        public const float StaggerStepSeconds = 0.04f;

        /// <summary>
        /// This is false when no UIStateService instance exists, so motion stays enabled.
        /// </summary>
        static bool ReduceMotion => UIStateService.Instance != null &&
                                    UIStateService.Instance.Settings.reduceMotion;

        public static void StaggerIn(VisualElement container, float stepSeconds = StaggerStepSeconds)
        {
            if (container == null) return;

            // Clearing the inline styles lets the stylesheet values apply at once, with no
            // animation.
            if (ReduceMotion)
            {
                foreach (VisualElement child in container.Children())
                {
                    child.style.opacity = StyleKeyword.Null;
                    child.style.translate = StyleKeyword.Null;
                    child.style.transitionDelay = StyleKeyword.Null;
                }
                return;
            }

            int index = 0;
            foreach (VisualElement child in container.Children())
            {
                // Each child's delay grows with its index, so with 0.04 s steps the fifth child
                // waits 0.16 s.
                child.style.transitionDelay = new StyleList<TimeValue>(
                    new System.Collections.Generic.List<TimeValue> { new TimeValue(index * stepSeconds) });
                child.style.opacity = 0f;
                child.style.translate = new Translate(new Length(-16f), new Length(0f));

                VisualElement captured = child;
                // The final values are set on a later scheduler tick, so any transition on these
                // properties has the faded, 16-pixel-left start state to animate from.
                captured.schedule.Execute(delegate ()
                {
                    captured.style.opacity = 1f;
                    captured.style.translate = new Translate(new Length(0f), new Length(0f));
                }).StartingIn(0);

                index++;
            }
        }

        public static void ClearStagger(VisualElement container)
        {
            if (container == null) return;

            foreach (VisualElement child in container.Children())
            {
                child.style.opacity = StyleKeyword.Null;
                child.style.translate = StyleKeyword.Null;
                child.style.transitionDelay = StyleKeyword.Null;
            }
        }

        public static int CountTowards(int shown, int target, float perSecond = 24f)
        {
            if (ReduceMotion || shown == target) return target;

            // The step is proportional to the remaining gap and the frame time. For example, a gap
            // of 100 at a frame time of 0.016 and 24 per second gives ceil(3.84) = 4. The minimum
            // step of 1 guarantees progress.
            int step = Mathf.Max(1, Mathf.CeilToInt(
                Mathf.Abs(target - shown) * Time.unscaledDeltaTime * perSecond * 0.1f));

            // Clamping to the target prevents overshoot in either direction.
            if (shown >= target) return Mathf.Max(target, shown - step);
            return Mathf.Min(target, shown + step);
        }
    }
}
