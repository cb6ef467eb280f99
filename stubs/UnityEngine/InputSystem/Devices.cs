// Stand-in for the Input System package's devices (UnityEngine.InputSystem): the keyboard and mouse that
// the stand-in Player feeds, read as Unity does (isPressed, wasPressedThisFrame this frame). No gamepad is
// attached. Controls are named by their Input System paths ("<Keyboard>/e", "<Mouse>/leftButton").
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// This is a subset of Unity's Key enum in a different order, so the numeric values differ from
    /// Unity's and integers stored from one do not map to the other.
    /// </summary>
    public enum Key
    {
        None,
        Space, Enter, Tab, Escape, Backspace, Delete,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl,
        LeftArrow, RightArrow, UpArrow, DownArrow, Comma, Period,
    }

    public abstract class InputControl
    {
        internal InputControl(string name) { this.name = name; }

        public readonly string name;
    }

    public class ButtonControl : InputControl
    {
        internal bool down;
        internal int pressedFrame = -1, releasedFrame = -1;

        internal ButtonControl(string name) : base(name) { }

        public bool isPressed => down;
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
        public bool wasReleasedThisFrame => releasedFrame == Time.frameCount;

        internal void Set(bool value)
        {
            if (down == value) return;
            down = value;
            if (value) pressedFrame = Time.frameCount;
            else releasedFrame = Time.frameCount;
        }
    }

    public sealed class KeyControl : ButtonControl
    {
        internal KeyControl(Key key) : base(Keyboard.ControlName(key)) { keyCode = key; }
        public Key keyCode { get; }
    }

    public sealed class Vector2Control : InputControl
    {
        internal Vector2 value;
        internal Vector2Control(string name) : base(name) { }
        public Vector2 ReadValue() => value;
    }

    public sealed class Keyboard
    {
        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        internal Keyboard()
        {
            foreach (Key k in Enum.GetValues(typeof(Key)))
                if (k != Key.None) keys[k] = new KeyControl(k);
        }

        public static Keyboard current => Devices.Keyboard;

        /// <summary>
        /// A key not in the dictionary, such as Key.None, gives null here; Unity's keyboard indexer
        /// throws ArgumentOutOfRangeException for a key outside its range.
        /// </summary>
        public KeyControl this[Key key] => keys.TryGetValue(key, out var c) ? c : null;

        public KeyControl aKey => keys[Key.A];
        public KeyControl dKey => keys[Key.D];
        public KeyControl sKey => keys[Key.S];
        public KeyControl wKey => keys[Key.W];
        public KeyControl spaceKey => keys[Key.Space];
        public KeyControl leftShiftKey => keys[Key.LeftShift];
        public KeyControl rightShiftKey => keys[Key.RightShift];
        public KeyControl escapeKey => keys[Key.Escape];
        public KeyControl commaKey => keys[Key.Comma];
        public KeyControl periodKey => keys[Key.Period];
        public KeyControl upArrowKey => keys[Key.UpArrow];
        public KeyControl downArrowKey => keys[Key.DownArrow];
        public KeyControl bKey => keys[Key.B];
        public KeyControl fKey => keys[Key.F];
        public KeyControl gKey => keys[Key.G];
        public KeyControl mKey => keys[Key.M];
        public KeyControl rKey => keys[Key.R];

        internal IEnumerable<KeyControl> All => keys.Values;

        /// <summary>The control's name in a path: "e", "1", "space", "leftShift".</summary>
        internal static string ControlName(Key key)
        {
            string n = key.ToString();
            if (n.StartsWith("Digit")) return n.Substring(5);
            return char.ToLowerInvariant(n[0]) + n.Substring(1);
        }

        internal InputControl Control(string name)
        {
            foreach (var k in keys.Values) if (string.Equals(k.name, name, StringComparison.OrdinalIgnoreCase)) return k;
            return null;
        }
    }

    public sealed class Mouse
    {
        internal Mouse() { }

        public static Mouse current => Devices.Mouse;

        public ButtonControl leftButton { get; } = new ButtonControl("leftButton");
        public ButtonControl rightButton { get; } = new ButtonControl("rightButton");
        public ButtonControl middleButton { get; } = new ButtonControl("middleButton");
        public Vector2Control position { get; } = new Vector2Control("position");
        public Vector2Control delta { get; } = new Vector2Control("delta");
        public Vector2Control scroll { get; } = new Vector2Control("scroll");

        internal InputControl Control(string name)
        {
            foreach (InputControl c in new InputControl[] { leftButton, rightButton, middleButton, position, delta, scroll })
                if (string.Equals(c.name, name, StringComparison.OrdinalIgnoreCase)) return c;
            return null;
        }
    }

    /// <summary>No gamepad is attached to the stand-in player.</summary>
    public sealed class Gamepad
    {
        Gamepad() { }
        public static Gamepad current => null;
        public Vector2Control rightStick { get; } = new Vector2Control("rightStick");
    }

    /// <summary>The attached devices and the input the Player queued for the next frame.</summary>
    internal static class Devices
    {
        internal static Keyboard Keyboard = new Keyboard();
        internal static Mouse Mouse = new Mouse();
        static readonly List<Action> queued = new List<Action>();
        static readonly List<InputActionRebindingExtensions.RebindingOperation> listeners = new List<InputActionRebindingExtensions.RebindingOperation>();
        static readonly object gate = new object();

        internal static void Reset()
        {
            lock (gate) queued.Clear();
            listeners.Clear();
            Keyboard = new Keyboard();
            Mouse = new Mouse();
        }

        internal static void Queue(Action change)
        {
            lock (gate) queued.Add(change);
        }

        /// <summary>At the start of a frame: this frame's input becomes the device state.</summary>
        internal static void Update()
        {
            Mouse.delta.value = Vector2.zero;
            Mouse.scroll.value = Vector2.zero;
            Action[] batch;
            lock (gate)
            {
                batch = queued.ToArray();
                queued.Clear();
            }
            foreach (var change in batch) change();
            if (listeners.Count > 0) OfferPresses();
        }

        internal static void Listen(InputActionRebindingExtensions.RebindingOperation op) { if (!listeners.Contains(op)) listeners.Add(op); }

        internal static void StopListening(InputActionRebindingExtensions.RebindingOperation op) => listeners.Remove(op);

        // A control pressed this frame goes to the rebinds listening for one.
        static void OfferPresses()
        {
            var pressed = new List<string>();
            foreach (var k in Keyboard.All) if (k.wasPressedThisFrame) pressed.Add("<Keyboard>/" + k.name);
            foreach (var b in new[] { Mouse.leftButton, Mouse.rightButton, Mouse.middleButton })
                if (b.wasPressedThisFrame) pressed.Add("<Mouse>/" + b.name);
            foreach (var op in listeners.ToArray())
                foreach (var path in pressed)
                    if (op.Offer(path)) break;
        }

        internal static InputControl Resolve(string path)
        {
            if (!InputControlPath.TrySplit(path, out string device, out string control)) return null;
            // The device name must match exactly, so "<keyboard>/e" resolves to null here, while
            // Unity matches control paths case-insensitively.
            switch (device)
            {
                case "Keyboard": return Keyboard.Control(control);
                case "Mouse":
                case "Pointer": return Mouse.Control(control);
                default: return null;
            }
        }
    }
}
