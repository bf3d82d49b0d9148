/*
 * Marker kinds and the state ViewModel fills in for each marker: map position, rotation, rim
 * pinning, scale, alpha, team colour, variant and movement.
 */
using UnityEngine;

namespace Minimap;

internal enum MarkerKind : byte
{
    LocalArrow,
    Flag,
    Tee,
    OwnBall,
    Teammate,
    Opponent,
    OtherBall,
    CheckpointActive,
    Checkpoint,
    ItemBox,
    JumpPad,
    JumpPadUp,
}

internal struct MarkerState
{
    internal MarkerKind Kind;
    internal Vector2 MapPos;
    internal float RotationDeg;
    internal bool OnRim;
    internal float Scale;
    internal float Alpha;
    internal byte TeamColour;
    internal byte Variant;
    internal bool Moving;
}
