/*
 * Inputs for drawing the map image, with water height, type and pools, plus the icons a marker can
 * use.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Minimap;

internal struct MapStyle
{
    internal float WaterHeight;
    internal OutOfBoundsHazard WaterType;
    internal IReadOnlyList<WaterPool> Pools;
    internal bool Hillshade;
    internal bool Boundary;
    internal bool Night;
}

internal enum Icon { You, Player, Flag, Tee, Crate, JumpPad, JumpPadUp, WindDisc, WindArrow, WindArrowOutline }
