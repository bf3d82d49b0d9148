/*
 * Projects a point lying outside the map's inset rectangle back onto that rectangle along the ray
 * from the centre, and reports the ray's angle whether or not any clamping happened.
 */
using UnityEngine;

namespace Minimap
{
    /// <summary>
    /// Pulls a point that's off the map back onto its rectangular rim, along the
    /// direction it runs from the centre - so a marker still points at where a player is.
    /// </summary>
    internal static class EdgeClamp
    {
        // Scales the point along its own direction until it reaches the rim: `halfSize`
        // is where the rim is, `inset` keeps a marker's tip inside it. Returns false (and
        // leaves 'onRim' where it was) if it's already inside. The direction is `angleDeg`
        // either way, so a caller painting a marker can use that instead of its own atan2.
        internal static bool Clamp(Vector2 p, Vector2 halfSize, float inset,
            out Vector2 onRim, out float angleDeg)
        {
            // 'max(0', not 'clamp(half - inset, 0,': an inset larger than the half size
            // would cross the two bounds, and Mathf.Clamp passes its first bound through
            // when it's greater than its second - putting the rim outside the map.
            float maxX = Mathf.Max(0f, halfSize.x - inset);
            float maxY = Mathf.Max(0f, halfSize.y - inset);
            // The angle is computed before the inside test so both return paths assign it; Atan2
            // measures from +x toward +y and returns 0 for the origin.
            angleDeg = Mathf.Atan2(p.y, p.x) * Mathf.Rad2Deg;

            if (Mathf.Abs(p.x) <= maxX && Mathf.Abs(p.y) <= maxY)
            {
                // Inside the rim, the point comes back unchanged.
                onRim = p;
                return false;
            }

            // Whichever axis is reached first.
            float kx = Mathf.Abs(p.x) > 1e-6f ? maxX / Mathf.Abs(p.x) : float.PositiveInfinity;
            float ky = Mathf.Abs(p.y) > 1e-6f ? maxY / Mathf.Abs(p.y) : float.PositiveInfinity;
            onRim = p * Mathf.Min(kx, ky);
            return true;
        }
    }
}
