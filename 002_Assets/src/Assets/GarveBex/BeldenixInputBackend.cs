using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

namespace GarveBex
{
    /// <summary>
    /// Pointer input for the SDK from the Input System's mouse, read once a frame so that every query in the frame
    /// agrees.
    /// </summary>
    public class BeldenixInputBackend : IBeldenixInputBackend
    {
        bool pressed;
        bool released;
        Vector2 position;

        public void Update()
        {
            Mouse mouse = Mouse.current;
            pressed = mouse != null && mouse.leftButton.wasPressedThisFrame;
            released = mouse != null && mouse.leftButton.wasReleasedThisFrame;
            if (mouse != null)
            {
                position = mouse.position.ReadValue();
            }
        }

        public bool PointerJustPressed() => pressed;

        public bool PointerJustReleased() => released;

        public Vector2 PointerPosition() => position;

        public GameObject CreateEventSystem()
        {
            GameObject eventSystem = new GameObject("EventSystem");
            eventSystem.AddComponent<EventSystem>();
            eventSystem.AddComponent<InputSystemUIInputModule>();
            return eventSystem;
        }
    }
}
