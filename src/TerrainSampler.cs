/*
 * Reads one point's dominant ground layer and height from TerrainManager, choosing between two
 * height queries and replacing results that are not finite.
 */
using System;
using UnityEngine;

namespace Minimap
{
    // The bridge to the game's terrain queries. The height is read from the terrain alone
    // until HazardSkipReady allows the fuller query; a failed read falls back to the terrain
    // alone, and a point off the terrain reads as layer 255 at NoHeight.
    internal static class TerrainSampler
    {
        internal const float NoHeight = -10000f;     // Drawn as not ground, below any world

        // Whether a ground query in progress is the mod's own. Thread-static, so each
        // thread that samples has its own.
        [ThreadStatic] internal static bool Sampling;

        // Whether the fuller height query may be used.
        internal static bool HazardSkipReady;

        // The height from the terrain alone, or NoHeight when that is not a number.
        private static float TerrainOnly(Vector3 p)
        {
            float y = TerrainManager.GetWorldHeightAtPoint(p, true, true);
            return !float.IsNaN(y) && !float.IsInfinity(y) ? y : NoHeight;
        }

        // The dominant layer and the ground height at a world position.
        internal static (byte Layer, float Height) Sample(float x, float z)
        {
            // The query point sits 1000 m up; only x and z come from the caller.
            var p = new Vector3(x, 1000f, z);
            if (TerrainManager.GetTerrainAtPoint(p) == null)
                return (255, NoHeight);
            byte layer = (byte)TerrainManager.GetDominantGlobalLayerAtPoint(p);
            if (!HazardSkipReady)
                return (layer, TerrainOnly(p));
            // Sampling is true only around the fuller query, and finally resets it even if the
            // query throws.
            Sampling = true;
            float h;
            try { h = TerrainManager.GetWorldHeightAtPoint(p, false, true); }
            finally { Sampling = false; }
            // A NaN or infinite result falls back to the terrain-only height, which can itself be
            // NoHeight.
            if (float.IsNaN(h) || float.IsInfinity(h)) h = TerrainOnly(p);
            return (layer, h);
        }
    }
}
