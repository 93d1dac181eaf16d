// Stand-in for the engine's (Unity's) key codes, Input System devices, event system and text
// fields, and for Unity.Collections and Unity.Mathematics. The host presses keys and focuses
// fields; only the members that the plugin and the host call.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Quote = 39, Comma = 44, Minus = 45,
        Period = 46, Slash = 47, Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279,
        PageUp = 280, PageDown = 281, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        CapsLock = 301, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape, LeftArrow, RightArrow, UpArrow, DownArrow,
        Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumpadEnter, NumpadDivide, NumpadMultiply,
        NumpadPlus, NumpadMinus, NumpadPeriod, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7,
        Numpad8, Numpad9, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    /// <summary>Held state the host sets; a press counts for the frame in which it starts.</summary>
    public static class InputState
    {
        private static readonly List<Controls.ButtonControl> Buttons = new List<Controls.ButtonControl>();

        internal static void Register(Controls.ButtonControl button) { Buttons.Add(button); }

        internal static void BeginFrame()
        {
            foreach (Controls.ButtonControl button in Buttons) button.Advance();
        }
    }

    public sealed class Keyboard
    {
        private readonly Dictionary<Key, Controls.ButtonControl> keys = new Dictionary<Key, Controls.ButtonControl>();
        /// <summary>
        /// This is never null here. In Unity, Keyboard.current is null when no keyboard is present.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        public Controls.ButtonControl this[Key key]
        {
            get
            {
                Controls.ButtonControl control;
                if (!keys.TryGetValue(key, out control)) keys[key] = control = new Controls.ButtonControl();
                return control;
            }
        }
    }

    public sealed class Mouse
    {
        /// <summary>
        /// This is never null here. In Unity, Mouse.current is null when no mouse is present.
        /// </summary>
        public static Mouse current { get; } = new Mouse();
        public Controls.ButtonControl middleButton { get; } = new Controls.ButtonControl();
        public Controls.ButtonControl backButton { get; } = new Controls.ButtonControl();
        public Controls.ButtonControl forwardButton { get; } = new Controls.ButtonControl();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public sealed class ButtonControl
    {
        private bool requested, pressedBefore, releaseAfterFrame;

        internal ButtonControl() { InputState.Register(this); }

        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get { return isPressed && !pressedBefore; } }

        /// <summary>Host: hold the button down from the next frame on, or let it go.</summary>
        public void Hold(bool down) { requested = down; releaseAfterFrame = false; }

        /// <summary>Host: the button is down for the next frame only.</summary>
        public void Press() { requested = true; releaseAfterFrame = true; }

        internal void Advance()
        {
            pressedBefore = isPressed;
            isPressed = requested;
            if (releaseAfterFrame) { requested = false; releaseAfterFrame = false; }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public sealed class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; set; }
    }
}

namespace UnityEngine.UI
{
    public sealed class InputField : MonoBehaviour
    {
        public bool isFocused { get; set; }
    }
}

namespace TMPro
{
    public sealed class TMP_InputField : UnityEngine.MonoBehaviour
    {
        public bool isFocused { get; set; }
    }
}

namespace Unity.Mathematics
{
    public struct float2
    {
        public float x, y;
        public float2(float x, float y) { this.x = x; this.y = y; }
    }
}

namespace Unity.Collections
{
    public struct NativeArray<T> where T : struct
    {
        private readonly T[] items;
        public NativeArray(T[] items) { this.items = items; }
        public bool IsCreated { get { return items != null; } }
        public int Length { get { return items.Length; } }
        public T this[int index] { get { return items[index]; } }
    }
}
