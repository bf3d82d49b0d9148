/*
 * Formats metre distances and km/h wind speeds for display, converting to yards and mph when the
 * player's unit is Yards. Output always uses the invariant culture, so the decimal point is always
 * '.'.
 */
using System.Globalization;
using UnityEngine;

namespace Minimap
{
    /// <summary>
    /// The game's physics is metres; distances and wind are shown in the unit the player chose.
    /// </summary>
    internal static class Units
    {
        internal const float MetresPerYard = 0.9144f; // exact by definition
        internal const float KmPerMile = 1.609344f;   // exact by definition

        // Wind in km/h, or in whole mph when the player uses yards.
        internal static string FormatWind(int kmh, DistanceUnit unit)
            => unit == DistanceUnit.Yards
                ? Mathf.RoundToInt(kmh / KmPerMile).ToString(CultureInfo.InvariantCulture) + " mph"
                : kmh.ToString(CultureInfo.InvariantCulture) + " km/h";

        // A distance in yards or metres: one decimal below 10, whole numbers above.
        internal static string Format(float metres, DistanceUnit unit)
        {
            float value = unit == DistanceUnit.Yards ? metres / MetresPerYard : metres;
            // The cutoff is 9.95, not 10, because values from 9.95 up would print as "10.0" in the
            // one-decimal format. So 9.94 gives "9.9" and 9.96 gives "10". Negative values always
            // get one decimal.
            return (value < 9.95f ? value.ToString("0.0", CultureInfo.InvariantCulture)
                                  : value.ToString("0", CultureInfo.InvariantCulture))
                + (unit == DistanceUnit.Yards ? " yd" : " m");
        }
    }
}
