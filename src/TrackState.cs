/*
 * A tracked golfer with smoothed position and yaw, and an atlas position for an upload band.
 */
using UnityEngine;

namespace Minimap;

internal struct TrackedPlayer
{
    internal PlayerSnapshot Snapshot;
    internal Vector3 SmoothPos;
    internal float SmoothYaw;
    internal bool Seen;
}

internal struct UploadPiece
{
    internal UploadBand Band;
    internal int AtlasX;
    internal int AtlasY;
}
