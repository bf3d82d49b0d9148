/*
 * One frame's copy of a course feature, plus switches for which kinds AddPlaces draws.
 */
using UnityEngine;

namespace Minimap;

internal enum PlaceKind : byte { ItemBox, Checkpoint, JumpPad }

internal struct PlaceOptions
{
    internal bool ShowItemBoxes;
    internal bool ShowCheckpoints;
    internal bool ShowJumpPads;
}

internal struct PlaceSnapshot
{
    internal PlaceKind Kind;
    internal Vector3 Pos;
    internal byte Variant;
    internal bool Ready;
    /// <summary>
    /// Used only while Ready is false, and clamped to 0 to 1.
    /// </summary>
    internal float Fill;
    internal bool Active;
    internal float YawDeg;
    internal bool Vertical;
}
