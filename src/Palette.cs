/*
 * Maps each terrain layer and out-of-bounds hazard to a fixed RGB colour, with an optional night
 * variant that scales every colour channel down by the same factor. ForLayer and Water pick a
 * daytime colour and both pass it through Night. Boundary and OutOfBounds are plain fields and
 * never go through Night, so they keep their brightness at night. All colours are fully opaque.
 */
using UnityEngine;

namespace Minimap
{
    /// <summary>
    /// The minimap's colours: one per terrain layer, the out-of-bounds hazards, and the
    /// colours reserved for things that are not terrain.
    /// </summary>
    internal static class Palette
    {
        // At night every channel is darkened by this factor.
        private const float NightFactor = 0.65f;

        internal static Color32 ForLayer(TerrainLayer layer, bool night)
            => Night(Day(layer), night);

        // The daytime colours, one per terrain layer.
        private static Color32 Day(TerrainLayer layer)
        {
            // Any layer not named here falls to the default branch.
            switch (layer)
            {
                case TerrainLayer.Rough:
                    return new Color32(86, 128, 70, 255);
                case TerrainLayer.Fairway:
                    return new Color32(112, 172, 82, 255);
                case TerrainLayer.FirstCut:
                    return new Color32(58, 86, 56, 255);
                case TerrainLayer.Green:
                    return new Color32(30, 34, 32, 255);
                case TerrainLayer.Sand:
                    return new Color32(202, 184, 136, 255);
                // Each of the four PutterRough variants has a distinct colour.
                case TerrainLayer.PutterRough:
                    return new Color32(132, 112, 86, 255);
                case TerrainLayer.PutterRough2:
                    return new Color32(122, 128, 72, 255);
                case TerrainLayer.PutterRough3:
                    return new Color32(142, 162, 82, 255);
                case TerrainLayer.PutterRough4:
                    return new Color32(150, 140, 100, 255);
                case TerrainLayer.PutterGreen:
                    return new Color32(70, 64, 50, 255);
                case TerrainLayer.Tee:
                    return new Color32(206, 176, 122, 255);
                case TerrainLayer.Ice:
                    return new Color32(196, 202, 206, 255);
                case TerrainLayer.Snow:
                    return new Color32(232, 240, 244, 255);
                case TerrainLayer.Concrete:
                    return new Color32(152, 164, 174, 255);
                case TerrainLayer.TempDirt:
                    return new Color32(78, 84, 92, 255);
                // The two TempWater layers are the only terrain layers shaded in blue.
                case TerrainLayer.TempWater:
                    return new Color32(172, 214, 238, 255);
                case TerrainLayer.TempWaterShore:
                    return new Color32(120, 168, 208, 255);
                case TerrainLayer.Gap:
                    return new Color32(120, 120, 124, 255);
                case TerrainLayer.Rock:
                    return new Color32(152, 152, 154, 255);
                case TerrainLayer.Dirt:
                    return new Color32(126, 96, 66, 255);
                case TerrainLayer.CarpetGray:
                    return new Color32(76, 76, 82, 255);
                case TerrainLayer.Bridge:
                    return new Color32(106, 80, 66, 255);
                case TerrainLayer.BridgePier:
                    return new Color32(140, 104, 78, 255);
                case TerrainLayer.CastleMoat:
                    return new Color32(74, 56, 50, 255);
                case TerrainLayer.PitchMarks:
                    return new Color32(34, 22, 20, 255);
                case TerrainLayer.PavementCobbleA:
                    return new Color32(92, 92, 96, 255);
                case TerrainLayer.PavementCobbleB:
                    return new Color32(124, 118, 114, 255);
                case TerrainLayer.DirtBrown:
                    return new Color32(190, 166, 116, 255);
                case TerrainLayer.PavementFlagstone:
                    return new Color32(110, 116, 122, 255);
                case TerrainLayer.WoodPlanks:
                    return new Color32(140, 82, 66, 255);
                case TerrainLayer.RedBrickStack:
                    return new Color32(126, 74, 60, 255);
                case TerrainLayer.RedBrickRunning:
                    return new Color32(112, 66, 56, 255);
                case TerrainLayer.CeramicTiles:
                    return new Color32(52, 52, 66, 255);
                // Same value as CarpetGray, so an unlisted layer is drawn exactly like carpet.
                default:
                    return new Color32(76, 76, 82, 255);
            }
        }

        // Out-of-bounds hazard colours; anything not listed is drawn as water.
        internal static Color32 Water(OutOfBoundsHazard type, bool night)
        {
            // Only Lava and Tar get their own colours; every other hazard value shares the default
            // blue.
            Color32 c;
            switch (type)
            {
                case OutOfBoundsHazard.Lava: c = new Color32(220, 92, 32, 255); break;
                case OutOfBoundsHazard.Tar: c = new Color32(118, 120, 130, 255); break;
                default: c = new Color32(58, 108, 160, 255); break;
            }
            // Hazards darken at night by the same factor as terrain.
            return Night(c, night);
        }

        // Reserved for things that are not terrain; no terrain colour is it.
        internal static readonly Color32 Boundary = new Color32(235, 235, 228, 255);

        // The fill outside the playable area.
        internal static readonly Color32 OutOfBounds = new Color32(18, 20, 22, 255);

        /// <summary>
        /// The byte casts truncate, so 202 * 0.65 = 131.3 becomes 131; alpha is kept unchanged.
        /// </summary>
        private static Color32 Night(Color32 c, bool night)
            => night ? new Color32((byte)(c.r * NightFactor), (byte)(c.g * NightFactor),
                (byte)(c.b * NightFactor), c.a) : c;
    }
}
