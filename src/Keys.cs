/*
 * Answers whether a configured keyboard key or gamepad button was pressed this frame or is held,
 * using the input system's current keyboard and gamepad. Names become Key and GamepadButton values
 * once and stay in case-ignoring caches, bad names included. A wrong name is therefore warned
 * about a single time, and later checks cost a dictionary lookup and a control read. A missing
 * keyboard or gamepad reads as not pressed.
 */
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace Minimap
{
    // Key presses and gamepad buttons from the new input system, by
    // the names written in config. Each name is parsed once and
    // cached, after which a check is the lookup and a control read.
    internal static class Keys
    {
        /// <summary>
        /// Case-ignoring, so F7 and f7 share one entry; a name that failed is stored as Key.None
        /// and never parsed again.
        /// </summary>
        private static readonly Dictionary<string, Key> Parsed =
            new Dictionary<string, Key>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Null marks a name that isn't a button, kept so its warning is logged once.
        /// </summary>
        private static readonly Dictionary<string, GamepadButton?> ParsedButtons =
            new Dictionary<string, GamepadButton?>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// TryKey runs first and confirms Keyboard.current is non-null before the indexer is used.
        /// </summary>
        internal static bool Pressed(string name) =>
            TryKey(name, out Key key) && Keyboard.current[key].wasPressedThisFrame;

        internal static bool Held(string name) =>
            TryKey(name, out Key key) && Keyboard.current[key].isPressed;

        internal static bool ButtonPressed(string name) =>
            TryButton(name, out Gamepad pad, out GamepadButton button) && pad[button].wasPressedThisFrame;

        internal static bool ButtonHeld(string name) =>
            TryButton(name, out Gamepad pad, out GamepadButton button) && pad[button].isPressed;

        // A key name a person wrote into the config: the key's own name,
        // case-ignored. Enum parsing also takes numbers, so a name
        // starting with a digit or a sign is turned away, and so is
        // anything that isn't a defined key.
        internal static bool ParseKey(string name, out Key key)
        {
            key = Key.None;
            if (string.IsNullOrWhiteSpace(name))
                return false;
            string asked = name.Trim();
            // For example 7 or -3 would otherwise parse as a numeric Key value, while Digit7
            // passes this check.
            if (char.IsDigit(asked[0]) || asked[0] == '-' || asked[0] == '+')
                return false;

            if (!Enum.TryParse(asked, true, out key) || key == Key.None || !Enum.IsDefined(typeof(Key), key))
            {
                key = Key.None;
                return false;
            }
            return true;
        }

        private static bool TryKey(string name, out Key key)
        {
            key = Key.None;
            if (string.IsNullOrEmpty(name))
                return false;
            // The untrimmed name is the cache key; ParseKey trims only for its own parsing.
            if (!Parsed.TryGetValue(name, out key))
            {
                if (!ParseKey(name, out key))
                    Plugin.Log.LogWarning($"'{name}' is not a key name; use names like F7, M or Digit1.");
                Parsed[name] = key;
            }
            return key != Key.None && Keyboard.current != null;
        }

        // A gamepad button's name as the input system names it,
        // case-ignored; `LeftStickPress` and `RightStickPress` read
        // as the stick buttons.
        internal static bool ParseButton(string name, out GamepadButton button)
        {
            button = GamepadButton.DpadUp;
            if (string.IsNullOrWhiteSpace(name))
                return false;
            string asked = name.Trim();
            // LeftStickPress becomes LeftStick, the enum's name for pressing that stick.
            if (asked.EndsWith("StickPress", StringComparison.OrdinalIgnoreCase))
                asked = asked.Substring(0, asked.Length - "Press".Length);

            if (!Enum.TryParse(asked, true, out button) || !Enum.IsDefined(typeof(GamepadButton), button)
                || char.IsDigit(asked[0]))
                return false;
            return true;
        }

        private static bool TryButton(string name, out Gamepad pad, out GamepadButton button)
        {
            pad = Gamepad.current;
            button = GamepadButton.DpadUp;
            // With no gamepad the name is neither parsed nor cached, so a bad name's warning waits
            // until a pad is present.
            if (pad == null || string.IsNullOrEmpty(name))
                return false;
            if (!ParsedButtons.TryGetValue(name, out GamepadButton? parsed))
            {
                parsed = ParseButton(name, out GamepadButton asked) ? asked : (GamepadButton?) null;
                if (parsed == null)
                    Plugin.Log.LogWarning(
                        $"'{name}' is not a gamepad button name; use names like LeftStickPress, Select or DpadUp.");
                ParsedButtons[name] = parsed;
            }
            if (parsed == null)
                return false;
            button = parsed.Value;
            return true;
        }
    }
}
