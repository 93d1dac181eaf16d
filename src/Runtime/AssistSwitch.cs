/*
 * Decides once per frame whether aim assist may act, and lets a configured key flip a persistent
 * on/off toggle. PollToggleKey reads WasPressedThisFrame, so it only sees a press if it runs in
 * the frame the key went down. On an accepted press it flips toggledOn, clears the per-frame cache
 * and raises Toggled. Active runs Compute on its first read in a frame and returns the cached
 * answer for later reads. Compute combines the mod and aimbot settings, the toggle and a
 * hold-to-disable key. KeyInput turns legacy KeyCode values into Input System button controls for
 * both key checks.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Branedor.Sulfur.DeadeyeInstinct.Runtime
{
    internal static class AssistSwitch
    {
        /// <summary>
        /// Starts true, so assist is on at launch until the toggle key is first pressed; unlike
        /// active, it keeps its value across frames.
        /// </summary>
        private static bool toggledOn = true;
        /// <summary>
        /// Compute's result for the frame stored in resolvedFrame; it is only meaningful while
        /// resolvedFrame equals Time.frameCount.
        /// </summary>
        private static bool active;
        /// <summary>
        /// Time.frameCount is never negative, so -1 never matches it and forces the next Active
        /// read to recompute.
        /// </summary>
        private static int resolvedFrame = -1;

        // Fired with the new value each time the toggle changes, once per change rather than
        // on every frame the switch is re-read.
        public static event Action<bool> Toggled;

        public static bool ToggledOn
        {
            get { return toggledOn; }
        }

        /// <summary>
        /// Every read within one frame shares a single Compute call, so all callers in that frame
        /// get the same answer and the settings and key checks run at most once per frame.
        /// </summary>
        public static bool Active
        {
            get
            {
                int frame = Time.frameCount;
                if (frame != resolvedFrame)
                {
                    resolvedFrame = frame;
                    active = Compute();
                }

                return active;
            }
        }

        public static void PollToggleKey()
        {
            // A missing setting entry counts as disabled, so the toggle key does nothing until the
            // configuration is bound.
            if (Config.Settings.EnableMod == null || !Config.Settings.EnableMod.Value || Config.Settings.ToggleKey == null)
            {
                return;
            }

            if (!KeyInput.WasPressedThisFrame(Config.Settings.ToggleKey.Value))
            {
                return;
            }

            // Presses outside gameplay or while typing into a text field are ignored.
            if (!Game.GameAccess.IsPlaying(Game.GameAccess.Manager()) || IsTextFieldFocused())
            {
                return;
            }

            // Clearing resolvedFrame makes an Active read later in this same frame see the new
            // toggle rather than the value cached before the press.
            toggledOn = !toggledOn;
            resolvedFrame = -1;
            DeadeyeInstinctPlugin.Log.LogInfo("Aim assist toggled " + (toggledOn ? "on" : "off") + " with " + Config.Settings.ToggleKey.Value + ".");

            // Copying the delegate to a local means a subscriber removed between the null check
            // and the call cannot cause a null invocation.
            Action<bool> toggled = Toggled;
            if (toggled != null)
            {
                toggled(toggledOn);
            }
        }

        // The current EventSystem's selected object is its keyboard focus; both TextMeshPro
        // and classic input fields are checked.
        private static bool IsTextFieldFocused()
        {
            // EventSystem.current is null when the scene has no event system, and that case counts
            // as no focused field.
            EventSystem events = EventSystem.current;
            GameObject selected = events != null ? events.currentSelectedGameObject : null;
            if (selected == null)
            {
                return false;
            }

            TMP_InputField tmp = selected.GetComponent<TMP_InputField>();
            if (tmp != null && tmp.isFocused)
            {
                return true;
            }

            InputField classic = selected.GetComponent<InputField>();
            return classic != null && classic.isFocused;
        }

        /// <summary>
        /// The checks run in order: master switch, aimbot setting, toggle, then hold key. The first
        /// one that fails returns false.
        /// </summary>
        private static bool Compute()
        {
            if (Config.Settings.EnableMod == null || !Config.Settings.EnableMod.Value)
            {
                return false;
            }

            // Unlike EnableMod, a missing EnableAimbot entry does not block the assist; only an
            // explicit false does.
            if (Config.Settings.EnableAimbot != null && !Config.Settings.EnableAimbot.Value)
            {
                return false;
            }

            if (!toggledOn)
            {
                return false;
            }

            // The hold key suppresses assist only while it is held. A missing setting, or a key
            // that KeyInput cannot resolve, never suppresses it, because IsHeld returns false for
            // an unresolved button.
            return Config.Settings.HoldDisableKey == null || !KeyInput.IsHeld(Config.Settings.HoldDisableKey.Value);
        }
    }

    /// <summary>
    /// Maps legacy KeyCode values onto Input System controls. Any code it cannot map, or a missing
    /// device, reads as not pressed instead of throwing.
    /// </summary>
    internal static class KeyInput
    {
        public static bool IsHeld(KeyCode keyCode)
        {
            UnityEngine.InputSystem.Controls.ButtonControl button = Resolve(keyCode);
            return button != null && button.isPressed;
        }

        public static bool WasPressedThisFrame(KeyCode keyCode)
        {
            UnityEngine.InputSystem.Controls.ButtonControl button = Resolve(keyCode);
            return button != null && button.wasPressedThisFrame;
        }

        /// <summary>
        /// True for the three handled mouse buttons and for every keyboard code TryConvert maps;
        /// KeyCode.None is always unsupported.
        /// </summary>
        public static bool IsSupported(KeyCode keyCode)
        {
            UnityEngine.InputSystem.Key key;
            return keyCode != KeyCode.None && (IsMouseButton(keyCode) || TryConvert(keyCode, out key));
        }

        /// <summary>
        /// Returns null when the code is None, the needed device is absent or the code has no
        /// mapping; both public checks treat null as not pressed.
        /// </summary>
        private static UnityEngine.InputSystem.Controls.ButtonControl Resolve(KeyCode keyCode)
        {
            if (keyCode == KeyCode.None)
            {
                return null;
            }

            // Only the middle, back and forward buttons take this branch. Mouse0 and Mouse1 fall
            // through to TryConvert, which rejects them, so they always read as not pressed.
            if (IsMouseButton(keyCode))
            {
                UnityEngine.InputSystem.Mouse mouse = UnityEngine.InputSystem.Mouse.current;
                if (mouse == null)
                {
                    return null;
                }

                switch (keyCode)
                {
                    case KeyCode.Mouse2: return mouse.middleButton;
                    case KeyCode.Mouse3: return mouse.backButton;
                    case KeyCode.Mouse4: return mouse.forwardButton;
                    default: return null;
                }
            }

            UnityEngine.InputSystem.Keyboard keyboard = UnityEngine.InputSystem.Keyboard.current;
            UnityEngine.InputSystem.Key key;
            if (keyboard == null || !TryConvert(keyCode, out key))
            {
                return null;
            }

            // The keyboard indexer returns the KeyControl for that Key, which is a ButtonControl.
            return keyboard[key];
        }

        private static bool IsMouseButton(KeyCode keyCode)
        {
            return keyCode == KeyCode.Mouse2 || keyCode == KeyCode.Mouse3 || keyCode == KeyCode.Mouse4;
        }

        /// <summary>
        /// The range branches rely on both enums being contiguous over each range, so the offset
        /// carries across: KeyCode.C is A + 2 and maps to Key.A + 2, which is Key.C.
        /// </summary>
        private static bool TryConvert(KeyCode keyCode, out UnityEngine.InputSystem.Key key)
        {
            if (keyCode >= KeyCode.A && keyCode <= KeyCode.Z)
            {
                key = UnityEngine.InputSystem.Key.A + (keyCode - KeyCode.A);
                return true;
            }

            // Alpha0 is mapped separately because the Input System lists Digit1 through Digit9 and
            // then Digit0, while KeyCode runs Alpha0 through Alpha9; for example Alpha3 gives
            // Digit1 + 2 = Digit3.
            if (keyCode >= KeyCode.Alpha0 && keyCode <= KeyCode.Alpha9)
            {
                key = keyCode == KeyCode.Alpha0
                    ? UnityEngine.InputSystem.Key.Digit0
                    : UnityEngine.InputSystem.Key.Digit1 + (keyCode - KeyCode.Alpha1);
                return true;
            }

            if (keyCode >= KeyCode.Keypad0 && keyCode <= KeyCode.Keypad9)
            {
                key = UnityEngine.InputSystem.Key.Numpad0 + (keyCode - KeyCode.Keypad0);
                return true;
            }

            if (keyCode >= KeyCode.F1 && keyCode <= KeyCode.F12)
            {
                key = UnityEngine.InputSystem.Key.F1 + (keyCode - KeyCode.F1);
                return true;
            }

            switch (keyCode)
            {
                case KeyCode.LeftAlt: key = UnityEngine.InputSystem.Key.LeftAlt; return true;
                case KeyCode.RightAlt: key = UnityEngine.InputSystem.Key.RightAlt; return true;
                case KeyCode.LeftControl: key = UnityEngine.InputSystem.Key.LeftCtrl; return true;
                case KeyCode.RightControl: key = UnityEngine.InputSystem.Key.RightCtrl; return true;
                case KeyCode.LeftShift: key = UnityEngine.InputSystem.Key.LeftShift; return true;
                case KeyCode.RightShift: key = UnityEngine.InputSystem.Key.RightShift; return true;
                case KeyCode.Space: key = UnityEngine.InputSystem.Key.Space; return true;
                case KeyCode.Tab: key = UnityEngine.InputSystem.Key.Tab; return true;
                case KeyCode.Return: key = UnityEngine.InputSystem.Key.Enter; return true;
                case KeyCode.KeypadEnter: key = UnityEngine.InputSystem.Key.NumpadEnter; return true;
                case KeyCode.Escape: key = UnityEngine.InputSystem.Key.Escape; return true;
                case KeyCode.Backspace: key = UnityEngine.InputSystem.Key.Backspace; return true;
                case KeyCode.Delete: key = UnityEngine.InputSystem.Key.Delete; return true;
                case KeyCode.Insert: key = UnityEngine.InputSystem.Key.Insert; return true;
                case KeyCode.Home: key = UnityEngine.InputSystem.Key.Home; return true;
                case KeyCode.End: key = UnityEngine.InputSystem.Key.End; return true;
                case KeyCode.PageUp: key = UnityEngine.InputSystem.Key.PageUp; return true;
                case KeyCode.PageDown: key = UnityEngine.InputSystem.Key.PageDown; return true;
                case KeyCode.UpArrow: key = UnityEngine.InputSystem.Key.UpArrow; return true;
                case KeyCode.DownArrow: key = UnityEngine.InputSystem.Key.DownArrow; return true;
                case KeyCode.LeftArrow: key = UnityEngine.InputSystem.Key.LeftArrow; return true;
                case KeyCode.RightArrow: key = UnityEngine.InputSystem.Key.RightArrow; return true;
                case KeyCode.CapsLock: key = UnityEngine.InputSystem.Key.CapsLock; return true;
                case KeyCode.BackQuote: key = UnityEngine.InputSystem.Key.Backquote; return true;
                case KeyCode.Minus: key = UnityEngine.InputSystem.Key.Minus; return true;
                case KeyCode.Equals: key = UnityEngine.InputSystem.Key.Equals; return true;
                case KeyCode.LeftBracket: key = UnityEngine.InputSystem.Key.LeftBracket; return true;
                case KeyCode.RightBracket: key = UnityEngine.InputSystem.Key.RightBracket; return true;
                case KeyCode.Backslash: key = UnityEngine.InputSystem.Key.Backslash; return true;
                case KeyCode.Semicolon: key = UnityEngine.InputSystem.Key.Semicolon; return true;
                case KeyCode.Quote: key = UnityEngine.InputSystem.Key.Quote; return true;
                case KeyCode.Comma: key = UnityEngine.InputSystem.Key.Comma; return true;
                case KeyCode.Period: key = UnityEngine.InputSystem.Key.Period; return true;
                case KeyCode.Slash: key = UnityEngine.InputSystem.Key.Slash; return true;
                case KeyCode.KeypadPlus: key = UnityEngine.InputSystem.Key.NumpadPlus; return true;
                case KeyCode.KeypadMinus: key = UnityEngine.InputSystem.Key.NumpadMinus; return true;
                case KeyCode.KeypadMultiply: key = UnityEngine.InputSystem.Key.NumpadMultiply; return true;
                case KeyCode.KeypadDivide: key = UnityEngine.InputSystem.Key.NumpadDivide; return true;
                case KeyCode.KeypadPeriod: key = UnityEngine.InputSystem.Key.NumpadPeriod; return true;
                // Any other code reports Key.None and false, which makes Resolve return null.
                default:
                    key = UnityEngine.InputSystem.Key.None;
                    return false;
            }
        }
    }
}
