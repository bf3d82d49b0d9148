/*
 * Converts between horizontal world X/Z positions and pixel offsets from the map's centre, using
 * the map's centre, yaw, vertical span and pixel size. WorldToMap and MapToWorld undo each other
 * step by step, in reverse order. FitMetres separately picks a span large enough to hold a ribbon
 * when the focus sits off centre.
 */
using UnityEngine;

namespace Minimap
{
    /// <summary>
    /// The pure arithmetic of the map's placement and its facing - no Unity scene access
    /// beyond the Vector2 and Mathf value helpers - so placing a marker and sizing a map
    /// can be checked on their own.
    /// </summary>
    internal struct MapFrame
    {
        // Both coordinates are horizontal world X/Z.
        internal Vector2 CentreWorld;
        internal float YawDeg;
        /// <summary>
        /// The span in metres that SizePx.y pixels cover; it also fixes the horizontal scale, since
        /// one PixelsPerMetre is used for both axes.
        /// </summary>
        internal float MetresAcross;      // along the map's height
        internal Vector2 SizePx;
        // Vertical offset, in pixels, subtracted from every mapped point.
        internal float CentreOffsetY;

        /// <summary>
        /// Zero for a non-positive span, which makes WorldToMap collapse every point to (0,
        /// -CentreOffsetY).
        /// </summary>
        internal float PixelsPerMetre => MetresAcross > 0f ? SizePx.y / MetresAcross : 0f;

        // World X/Z to map pixels relative to the map's centre: offset from the centre,
        // rotated by the map's yaw, scaled, then shifted by the centre offset.
        internal Vector2 WorldToMap(Vector2 worldXZ)
        {
            Vector2 d = worldXZ - CentreWorld;
            float yaw = YawDeg * Mathf.Deg2Rad, sn = Mathf.Sin(yaw), cs = Mathf.Cos(yaw);
            // A 2D rotation by the yaw. At yaw 0, rightM is the X offset and upM the Z offset;
            // at yaw 90, rightM = -d.y and upM = d.x.
            float rightM = d.x * cs - d.y * sn, upM = d.x * sn + d.y * cs;
            float s = PixelsPerMetre;
            return new Vector2(rightM * s, upM * s - CentreOffsetY);
        }

        // The inverse of WorldToMap, for the edit mode's dragged handles: a point on the map goes back to
        // where it describes, so a zone can be drawn by dragging rather than typing coordinates.
        internal Vector2 MapToWorld(Vector2 px)
        {
            float s = PixelsPerMetre;
            // Undoes the centre offset before unscaling, which is the reverse of WorldToMap's
            // order.
            float rightM = px.x / s, upM = (px.y + CentreOffsetY) / s;
            float yaw = YawDeg * Mathf.Deg2Rad, sn = Mathf.Sin(yaw), cs = Mathf.Cos(yaw);
            // Rotation by the transposed matrix, which inverts the rotation in WorldToMap, and
            // then the centre is added back.
            return CentreWorld + new Vector2(rightM * cs + upM * sn, -rightM * sn + upM * cs);
        }

        // 'metresAcross' is a diameter - the map spans [-L/2, L/2] around the centre. When the
        // point of interest sits off centre by 'offsetFraction' of that span, the farther end is
        // L * (0.5 + offsetFraction) away and must reach ribbonMaxMetres * headroom.
        internal static float FitMetres(float baseMetres, float ribbonMaxMetres,
            float offsetFraction, float headroom = 1.25f)
        {
            // Worked case: base 100, ribbon 60, offset 0.2 gives arm 0.7 and 60*1.25/0.7 = 107.1,
            // so 107.1 is returned; with offset -0.5 the arm is 0 and the base is returned.
            float arm = 0.5f + offsetFraction;
            // Degenerate geometry: the base size rather than a division by zero.
            if (arm <= 0f) return baseMetres;
            return Mathf.Max(baseMetres, ribbonMaxMetres * headroom / arm);
        }
    }
}
