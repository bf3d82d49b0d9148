/*
 * Holds the two team colours as static properties, which start at the defaults and are replaced by
 * Apply. Resolve handles one setting: blank text means the default with no warning, bad text means
 * the default plus a warning, and good text means the parsed colour. TryParse does the hex parsing
 * itself. Apply sets both colours first and logs any warnings afterwards.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace Minimap
{
    /// <summary>
    /// The two team colours, resolved once from the settings - the markers read them at
    /// draw time rather than carrying hardcoded colours.
    /// </summary>
    // The config values are hex strings like "#E8483E".
    internal static class TeamColours
    {
        // The default colours when a setting is unset or unreadable. Declared before
        // Red and Blue so their initialisers see these values.
        internal static readonly Color32 DefaultRed = new Color32(232, 72, 62, 255);
        internal static readonly Color32 DefaultBlue = new Color32(62, 142, 236, 255);

        // What the player chose, resolved - read at draw time, so changing the setting
        // needs no rebuild.
        internal static Color32 Red { get; private set; } = DefaultRed;
        internal static Color32 Blue { get; private set; } = DefaultBlue;

        // Applies both settings. Bad strings fall back per colour and are logged as warnings.
        internal static void Apply(string redHex, string blueHex)
        {
            // Each colour falls back independently, so one bad setting doesn't reset the other.
            Red = Resolve(redHex, DefaultRed, "RedTeamColour", out string rw);
            Blue = Resolve(blueHex, DefaultBlue, "BlueTeamColour", out string bw);
            // The null-conditional means warnings are silently dropped if Apply runs before the
            // logger exists.
            if (rw != null) Plugin.Log?.LogWarning(rw);
            if (bw != null) Plugin.Log?.LogWarning(bw);
        }

        // One setting's string -> its colour, with the words that say the fallback happened.
        internal static Color32 Resolve(string hex, Color32 fallback, string settingName,
            out string warning)
        {
            warning = null;
            // Whitespace-only text counts as unset too, so it takes the fallback without a
            // warning.
            if (string.IsNullOrWhiteSpace(hex)) return fallback; // unset: an on-purpose state, not a mistake
            if (TryParse(hex, out var c)) return c;
            warning = $"{settingName} '{hex.Trim()}' is not a hex colour like #E8483E; using the default.";
            return fallback;
        }

        // "#rrggbb" or "rrggbb" (case and surrounding whitespace tolerated).
        internal static bool TryParse(string hex, out Color32 colour)
        {
            colour = default;
            if (hex == null) return false;
            string s = hex.Trim();
            // Only one leading '#' is removed, so "##E8483E" fails the length check.
            if (s.StartsWith("#")) s = s.Substring(1);
            // Exactly six digits are required, so the three-digit short form and eight-digit forms
            // with alpha are rejected; the hex specifier accepts both upper- and lower-case
            // letters.
            if (s.Length != 6 || !uint.TryParse(s, NumberStyles.AllowHexSpecifier,
                CultureInfo.InvariantCulture, out uint rgb)) return false;
            // The byte casts keep the low 8 bits of each shift: "#E8483E" gives 0xE8483E, which is
            // r=232, g=72, b=62 (the same as DefaultRed). Alpha is always 255.
            colour = new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);
            return true;
        }
    }
}
