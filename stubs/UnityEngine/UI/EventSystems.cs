// Stand-in for uGUI's UnityEngine.EventSystems: the scene's EventSystem (the last one enabled is current),
// the pointer data a raycaster reads and the results it gives. Nothing is dispatched.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        static readonly List<EventSystem> enabledSystems = new List<EventSystem>();

        public static EventSystem current => enabledSystems.Count > 0 ? enabledSystems[enabledSystems.Count - 1] : null;

        void OnEnable() => enabledSystems.Add(this);

        void OnDisable() => enabledSystems.Remove(this);
    }

    public class PointerEventData
    {
        public PointerEventData(EventSystem eventSystem) { }

        /// <summary>The pointer's screen position in pixels.</summary>
        public Vector2 position { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
    }
}
