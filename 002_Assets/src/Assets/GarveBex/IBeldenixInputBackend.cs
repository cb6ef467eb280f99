/*
 * Puts pointer press, release and position queries, event-system creation and an update step
 * behind one interface.
 */
using UnityEngine;

namespace GarveBex
{
    public interface IBeldenixInputBackend
    {
        bool PointerJustPressed();
        bool PointerJustReleased();
        Vector2 PointerPosition();
        GameObject CreateEventSystem();
        void Update();
    }
}
