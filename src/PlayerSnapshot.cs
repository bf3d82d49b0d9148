/*
 * Id is matched against OthersOptions.SpectatedId to find the spectated golfer.
 */
using UnityEngine;

namespace Minimap;

// Plain data copied about a golfer, so a marker holds a snapshot and never the golfer itself.
internal struct PlayerSnapshot
{
    internal int Id;
    internal int InstanceId;
    internal Vector3 Pos;
    internal float YawDeg;
    internal Team Team;
    /// <summary>
    /// Shown needs Visible true and Invisible false.
    /// </summary>
    internal bool Visible;
    internal bool Invisible;
    internal bool HasBall;
    internal Vector3 Ball;
    internal bool BallMoving;
}
