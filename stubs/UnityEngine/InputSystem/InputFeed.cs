// Not a Unity API: how the stand-in Player (and tests) give the game keyboard and mouse input, as a
// person at the keyboard would. Input queued here becomes the devices' state at the start of the next frame.
using UnityEngine.InputSystem;

namespace UnityEngine.StandIn
{
    public static class InputFeed
    {
        /// <summary>Press and release: down for one frame.</summary>
        public static void Tap(Key key) => Devices.Queue(() =>
        {
            var k = Keyboard.current[key];
            k.Set(true);
            Devices.Queue(() => k.Set(false));
        });

        public static void Press(Key key) => Devices.Queue(() => Keyboard.current[key].Set(true));

        public static void Release(Key key) => Devices.Queue(() => Keyboard.current[key].Set(false));

        /// <summary>Moves the mouse by (dx, dy) pixels over the next frame.</summary>
        public static void MoveMouse(float dx, float dy) => Devices.Queue(() =>
        {
            var m = Mouse.current;
            m.delta.value += new Vector2(dx, dy);
            m.position.value += new Vector2(dx, dy);
        });

        /// <summary>Puts the pointer on screen pixel (x, y) without a move of the mouse (no delta).</summary>
        public static void PointMouse(float x, float y) => Devices.Queue(() => Mouse.current.position.value = new Vector2(x, y));

        /// <summary>Turns the mouse wheel by <paramref name="dy"/> over the next frame (up: positive).</summary>
        public static void Scroll(float dy) => Devices.Queue(() => Mouse.current.scroll.value += new Vector2(0f, dy));

        /// <summary>Presses (down) or releases a mouse button: "left", "right" or "middle".</summary>
        public static void MouseButton(bool down, string button = "left") => Devices.Queue(() => ((ButtonControl)Mouse.current.Control(button + "Button")).Set(down));

        /// <summary>The key a name stands for: "e", "E", "space", "1", "leftShift", "tab", "escape".</summary>
        public static bool TryParseKey(string name, out Key key)
        {
            foreach (var c in Keyboard.current.All)
                if (string.Equals(c.name, name, System.StringComparison.OrdinalIgnoreCase) || string.Equals(c.keyCode.ToString(), name, System.StringComparison.OrdinalIgnoreCase))
                {
                    key = c.keyCode;
                    return true;
                }
            key = Key.None;
            return false;
        }
    }
}
