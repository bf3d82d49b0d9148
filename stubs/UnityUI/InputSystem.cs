// Stand-in for Unity's Input System package (UnityEngine.InputSystem, .Controls, .LowLevel): the
// keyboard, mouse and gamepad with the controls src/ reads, and InputHost, the host's calls that set
// their state between frames. A button was pressed (released) this frame when it is down (up) now
// and was up (down) at the last EndFrame.
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, AltGr = RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta,
        LeftWindows = LeftMeta, RightWindows = RightMeta, LeftApple = LeftMeta, RightApple = RightMeta,
        LeftCommand = LeftMeta, RightCommand = RightMeta,
        ContextMenu, Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        OEM1, OEM2, OEM3, OEM4, OEM5,
    }

    public class Keyboard
    {
        readonly KeyControl[] _keys = new KeyControl[(int)Key.OEM5 + 1];

        internal Keyboard() { for (int i = 0; i < _keys.Length; i++) _keys[i] = new KeyControl(); }

        /// <summary>
        /// Never null in this stub, unlike the Input System, where Keyboard.current is null while
        /// no keyboard is connected; InputHost.Reset swaps in a fresh one instead.
        /// </summary>
        public static Keyboard current { get; internal set; } = new Keyboard();
        public KeyControl this[Key key] => _keys[(int)key];
        internal KeyControl[] Keys => _keys;
    }

    public class Mouse
    {
        internal Mouse() { }

        /// <summary>
        /// Also never null here, unlike the Input System, where Mouse.current is null while no
        /// mouse is connected.
        /// </summary>
        public static Mouse current { get; internal set; } = new Mouse();
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();
    }

    public class Gamepad
    {
        readonly ButtonControl[] _buttons = new ButtonControl[(int)GamepadButton.RightTrigger + 1];

        internal Gamepad() { for (int i = 0; i < _buttons.Length; i++) _buttons[i] = new ButtonControl(); }

        // Null until the host connects a pad.
        public static Gamepad current { get; internal set; }
        public StickControl leftStick { get; } = new StickControl();
        public StickControl rightStick { get; } = new StickControl();
        public ButtonControl this[GamepadButton button] => _buttons[(int)button];
        internal ButtonControl[] Buttons => _buttons;
    }

    // Host-side: input state for the next frame. UnityHost.Step calls EndFrame at the end of each frame.
    public static class InputHost
    {
        static Gamepad _pad = new Gamepad();
        static Vector2 _lastPosition;

        public static void SetKey(Key key, bool down) => Keyboard.current[key].Down = down;

        public static void SetMousePosition(Vector2 position)
        {
            Mouse.current.position.Value = position;
            // In this stub, delta is the change of the set position since the last EndFrame. The
            // Input System instead takes it from the motion the device reports.
            Mouse.current.delta.Value = position - _lastPosition;
        }

        // 0 left, 1 right, 2 middle.
        public static void SetMouseButton(int button, bool down)
        {
            var m = Mouse.current;
            (button == 0 ? m.leftButton : button == 1 ? m.rightButton : m.middleButton).Down = down;
        }

        // One frame's scroll; EndFrame clears it.
        public static void SetScroll(Vector2 scroll) => Mouse.current.scroll.Value = scroll;

        public static void SetStick(bool left, Vector2 value) => (left ? _pad.leftStick : _pad.rightStick).Value = value;

        public static void SetGamepadButton(GamepadButton button, bool down) => _pad[button].Down = down;

        public static void SetGamepadConnected(bool connected) => Gamepad.current = connected ? _pad : null;

        public static void EndFrame()
        {
            foreach (var k in Keyboard.current.Keys) k.WasDown = k.Down;
            foreach (var b in _pad.Buttons) b.WasDown = b.Down;
            var m = Mouse.current;
            m.leftButton.WasDown = m.leftButton.Down;
            m.rightButton.WasDown = m.rightButton.Down;
            m.middleButton.WasDown = m.middleButton.Down;
            m.scroll.Value = Vector2.zero;
            m.delta.Value = Vector2.zero;
            _lastPosition = m.position.Value;
        }

        public static void Reset()
        {
            Keyboard.current = new Keyboard();
            Mouse.current = new Mouse();
            _pad = new Gamepad();
            Gamepad.current = null;
            _lastPosition = Vector2.zero;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        internal bool Down, WasDown;
        public bool isPressed => Down;
        public bool wasPressedThisFrame => Down && !WasDown;
        public bool wasReleasedThisFrame => !Down && WasDown;
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control
    {
        internal Vector2 Value;
        public Vector2 ReadValue() => Value;
    }

    public class StickControl : Vector2Control { }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public enum GamepadButton
    {
        DpadUp = 0, DpadDown = 1, DpadLeft = 2, DpadRight = 3, North = 4, East = 5, South = 6, West = 7,
        LeftStick = 8, RightStick = 9, LeftShoulder = 10, RightShoulder = 11, Start = 12, Select = 13,
        LeftTrigger = 32, RightTrigger = 33,
        X = West, Y = North, A = South, B = East, Cross = South, Square = West, Triangle = North, Circle = East,
    }
}
