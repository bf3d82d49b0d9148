/*
 * Turns a launch pad's forward vector and pitch into a compass-style bearing for a map marker, or
 * a vertical flag when no useful heading exists.
 */
using UnityEngine;

namespace Minimap
{
    /// <summary>
    /// Which way a launch pad sends a ball, as the map needs it: a heading a marker can
    /// point with, or "straight up" once the pad's aim is close enough to vertical.
    /// </summary>
    internal readonly struct JumpPadInfo
    {
        // At or beyond this pitch the pad counts as launching straight up: its heading
        // can't say where the ball lands.
        private const float VerticalPitchDeg = 80f;

        // Bearing of the launch's horizontal component, measured from north (+Z) toward
        // east (+X) - meaningful only when 'Vertical' is false.
        internal readonly float YawDeg;

        // True when the pad launches (nearly) straight up.
        internal readonly bool Vertical;

        private JumpPadInfo(float yawDeg, bool vertical) { YawDeg = yawDeg; Vertical = vertical; }

        internal static JumpPadInfo From(Vector3 forward, float pitchDeg)
        {
            // Only the horizontal X and Z components of forward are used for the heading.
            var h = new Vector2(forward.x, forward.z);
            // A near-vertical aim leaves a tiny horizontal remainder with an arbitrary
            // direction, so that counts as vertical too.
            if (h.sqrMagnitude < 0.0001f || Mathf.Abs(pitchDeg) >= VerticalPitchDeg)
                return new JumpPadInfo(0f, true);
            // Atan2(x, z) measures from +Z toward +X. For example, forward (1,0,0) gives 90 and
            // (0,0,-1) gives 180, and results fall in (-180, 180].
            return new JumpPadInfo(Mathf.Atan2(h.x, h.y) * Mathf.Rad2Deg, false);
        }
    }
}
