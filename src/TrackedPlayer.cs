/*
 * A tracked golfer with smoothed position and yaw.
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
