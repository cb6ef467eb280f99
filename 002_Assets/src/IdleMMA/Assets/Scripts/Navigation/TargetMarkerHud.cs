using Eltedor.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Eltedor.Navigation
{
    /// <summary>
    /// Projects the active <see cref="WayGoal"/> into the 2D UI every frame. While the target is
    /// on screen a beacon sits over it. Otherwise an arrow clamped to the screen edge points
    /// toward it.
    ///
    /// This is the half of wayfinding the minimap can't do. The map abstracts space away, so a
    /// minimap dot means "the door is down that corridor" and never means "the door is in front
    /// of you, under that light". A pulsing beacon above the actual widget and an arrow that
    /// points across the room are the same information delivered where the player is *looking*.
    /// </summary>
    public sealed class TargetMarkerHud : MonoBehaviour
    {
        const float EdgeInset = 56f;
        const float FadeSeconds = 0.2f;

        VisualElement root;
        VisualElement marker;
        VisualElement diamond;
        VisualElement arrow;
        Label distance;

        /// <summary>
        /// Hide everything while a modal panel owns the screen. Otherwise the beacon sits over
        /// menus it has nothing to do with.
        /// </summary>
        public bool Suppressed { get; set; }

        float shown;

        public bool IsShowing => marker != null && !marker.ClassListContains("cb-hidden");
        public bool IsClampedToEdge { get; private set; }
        public Vector2 PanelPosition { get; private set; }

        /// <summary>The distance readout, so a test reads the formatting the player reads.</summary>
        public Label DistanceLabel => distance;

        internal void Bind(VisualElement hudRoot)
        {
            root = hudRoot;
            marker = hudRoot?.Q<VisualElement>("nav-marker");
            diamond = hudRoot?.Q<VisualElement>("nav-marker-diamond");
            arrow = hudRoot?.Q<VisualElement>("nav-marker-arrow");
            distance = hudRoot?.Q<Label>("nav-marker-distance");
        }

        void LateUpdate()
        {
            if (marker == null)
            {
                return;
            }

            WayfindingService service = WayfindingService.Instance;
            Camera cam = Camera.main;
            bool wanted = !Suppressed && service != null && service.HasGoal && cam != null
                          && root.layout.width > 0f;
            bool arrived = wanted && service.Arrived;

            // Arrival fades the beacon out rather than snapping it off, which otherwise reads as
            // the highlight having bugged out at the exact moment the player has finished.
            shown = Mathf.MoveTowards(shown, wanted && !arrived ? 1f : 0f,
                                      Time.unscaledDeltaTime / FadeSeconds);

            TargetHighlight.Intensity = shown;

            if (!wanted || shown <= 0f)
            {
                marker.AddToClassList("cb-hidden");
                return;
            }

            marker.RemoveFromClassList("cb-hidden");
            marker.style.opacity = shown;

            Place(cam, service.Goal.MarkerPosition);

            if (distance != null)
            {
                distance.text = FormatDistance(service.DistanceRemaining);
            }
        }

        void Place(Camera cam, Vector3 world)
        {
            float w = root.layout.width;
            float h = root.layout.height;

            Vector3 viewport = cam.WorldToViewportPoint(world);

            // z < 0 means it is behind the camera, in which case the viewport projection mirrors
            // through the centre of the screen rather than telling us anything useful.
            bool behind = viewport.z < 0f;
            if (behind)
            {
                viewport.x = 1f - viewport.x;
                viewport.y = 1f - viewport.y;
            }

            Vector2 p = new(viewport.x * w, (1f - viewport.y) * h);

            bool onScreen = !behind
                && p.x >= EdgeInset && p.x <= w - EdgeInset
                && p.y >= EdgeInset && p.y <= h - EdgeInset;

            IsClampedToEdge = !onScreen;

            if (!onScreen)
            {
                Vector2 centre = new(w * 0.5f, h * 0.5f);
                Vector2 dir = p - centre;

                if (behind || dir.sqrMagnitude < 1f)
                {
                    dir = behind && dir.sqrMagnitude < 1f ? Vector2.up : dir;
                }

                // Push the pointer to the screen edge so it still says which way to turn.
                float scale = (w * 0.5f - EdgeInset) / Mathf.Max(0.001f, Mathf.Abs(dir.x));
                float scaleY = (h * 0.5f - EdgeInset) / Mathf.Max(0.001f, Mathf.Abs(dir.y));
                p = centre + dir * Mathf.Min(scale, scaleY);

                // Rotate about Z so the arrow points toward the target.
                float angle = Mathf.Atan2(dir.x, -dir.y) * Mathf.Rad2Deg;
                arrow.style.rotate = new Rotate(angle);
            }

            arrow.EnableInClassList("cb-hidden", onScreen);
            diamond.EnableInClassList("cb-hidden", !onScreen);

            marker.style.left = p.x;
            marker.style.top = p.y;

            PanelPosition = p;
        }

        /// <summary>
        /// Integer metres, because "11.374 m" is true and useless. <c>HERE</c> rather than
        /// <c>0 M</c> once the player is within a metre.
        /// </summary>
        public static string FormatDistance(float metres)
        {
            return metres < 1f ? "HERE" : $"{Mathf.RoundToInt(metres)} M";
        }
    }
}
