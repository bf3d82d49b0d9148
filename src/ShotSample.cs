/*
 * A compact value for one estimate point: where it ends in world space, its distance, and
 * byte-coded layer and hazard, built by FromGame from the game's integer codes.
 */
namespace Minimap;

using UnityEngine;

// One point of the shot estimate: where it ends up and what it lands on. A plain value,
// copied out of the game's estimate.
internal struct ShotSample
{
    internal Vector2 PosWorld;
    internal float Distance;

    // Layer is a terrain layer index, or 255 for no layer at all.
    // Hazard: 0 = none, 1 + type for an out-of-bounds hazard,
    // LevelHazardBase + i = the level's i-th hazard object.
    internal byte Layer;
    internal byte Hazard;
    internal bool OutOfLevel;
    internal bool PotentialHazard;

    internal const byte LevelHazardBase = 100;

    internal static byte HazardFor(OutOfBoundsHazard type) => (byte)(1 + (int)type);

    internal static ShotSample FromGame(int layer, int levelHazard, int outOfBoundsHazard,
        bool outOfLevel, bool potentialHazard)
    {
        byte hazard = 0;
        // An out-of-bounds hazard wins over a level hazard. Type 2 gives 3, level hazard 4 gives
        // 104, and both negative give 0.
        if (outOfBoundsHazard >= 0) hazard = HazardFor((OutOfBoundsHazard)outOfBoundsHazard);
        else if (levelHazard >= 0) hazard = (byte)(LevelHazardBase + levelHazard);
        // Negative layers and any layer of 255 or more all become 255.
        return new ShotSample
        {
            Layer = layer < 0 || layer >= 255 ? (byte)255 : (byte)layer,
            Hazard = hazard, OutOfLevel = outOfLevel, PotentialHazard = potentialHazard
        };
    }
}
