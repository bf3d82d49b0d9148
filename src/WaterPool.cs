/*
 * An immutable bundle of one pool's precomputed transform, local extent, surface height and hazard
 * type.
 */
using UnityEngine;

namespace Minimap
{
    // One placed pool, prepared once: its world-to-local transform, its local extent,
    // its surface height and what kind of hazard it is.
    internal readonly struct WaterPool
    {
        internal readonly Matrix4x4 WorldToLocal;
        internal readonly Vector2 Min, Max;
        internal readonly float Height;
        internal readonly OutOfBoundsHazard Type;
        /// <summary>
        /// Stores the values exactly as given, with no checks on them.
        /// </summary>
        internal WaterPool(Matrix4x4 worldToLocal, Vector2 min, Vector2 max, float height, OutOfBoundsHazard type)
        {
            WorldToLocal = worldToLocal; Min = min; Max = max; Height = height; Type = type;
        }
    }
}
