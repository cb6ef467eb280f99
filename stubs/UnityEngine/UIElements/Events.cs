// Stand-in for UI Toolkit's events: callbacks registered on an element by event type, and dispatch as
// Unity documents it for the bubble-up phase: the target's callbacks run, then, for events that bubble,
// its ancestors' callbacks from the parent up, until a callback calls StopPropagation. Events are sent
// only to elements in a panel. The stand-in sends ClickEvent (the Player's click), FocusIn/FocusOut
// (focus changes), ChangeEvent<T> (field values) and GeometryChangedEvent (a document root's size); the
// pointer and key event types are there for the game's callbacks, with no pointer or key routing here.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public abstract class EventBase
    {
        protected EventBase(bool bubbles) { this.bubbles = bubbles; }

        internal readonly bool bubbles;
        internal bool propagationStopped;

        /// <summary>The element the event was sent to (before it bubbled up).</summary>
        internal CallbackEventHandler target;

        public void StopPropagation() => propagationStopped = true;
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        protected EventBase(bool bubbles) : base(bubbles) { }
    }

    public sealed class ClickEvent : EventBase<ClickEvent>
    {
        public ClickEvent() : base(true) { }
    }

    public sealed class PointerDownEvent : EventBase<PointerDownEvent>
    {
        public PointerDownEvent() : base(true) { }
    }

    public sealed class PointerUpEvent : EventBase<PointerUpEvent>
    {
        public PointerUpEvent() : base(true) { }
    }

    public sealed class PointerEnterEvent : EventBase<PointerEnterEvent>
    {
        public PointerEnterEvent() : base(false) { }
    }

    public sealed class PointerLeaveEvent : EventBase<PointerLeaveEvent>
    {
        public PointerLeaveEvent() : base(false) { }
    }

    public sealed class KeyDownEvent : EventBase<KeyDownEvent>
    {
        public KeyDownEvent() : base(true) { }

        public KeyCode keyCode { get; internal set; }
    }

    public sealed class FocusInEvent : EventBase<FocusInEvent>
    {
        public FocusInEvent() : base(true) { }
    }

    public sealed class FocusOutEvent : EventBase<FocusOutEvent>
    {
        public FocusOutEvent() : base(true) { }
    }

    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public ChangeEvent() : base(true) { }

        public T newValue { get; internal set; }
    }

    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public GeometryChangedEvent() : base(false) { }

        public Rect newRect { get; internal set; }
    }

    /// <summary>What can receive events: the callbacks registered on it, by event type.</summary>
    public abstract class CallbackEventHandler
    {
        List<(Type type, Delegate callback, Action<EventBase> invoke)> callbacks;

        /// <summary>Registering the same callback twice for one event type keeps one registration.</summary>
        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback) where TEventType : EventBase<TEventType>, new()
        {
            if (callback == null) return;
            callbacks ??= new List<(Type, Delegate, Action<EventBase>)>();
            if (callbacks.Exists(c => c.type == typeof(TEventType) && c.callback.Equals(callback))) return;
            callbacks.Add((typeof(TEventType), callback, e => callback((TEventType)e)));
        }

        /// <summary>Sends the event to this handler, as Unity's event dispatcher does.</summary>
        internal abstract void SendEvent(EventBase e);

        /// <summary>Runs this handler's callbacks for the event's type, in registration order.</summary>
        internal void Invoke(EventBase e)
        {
            if (callbacks == null) return;
            Type type = e.GetType();
            foreach (var c in callbacks.ToArray())
            {
                if (c.type != type) continue;
                try { c.invoke(e); }
                catch (Exception x) { Debug.LogException(x); }
            }
        }
    }
}
