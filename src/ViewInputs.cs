/*
 * One frame's positions, headings and settings, gathered so that ViewModel.Build reads no game
 * objects itself.
 */
using UnityEngine;

namespace Minimap;

// Everything ViewModel.Build reads once per built frame.
internal struct ViewInputs
{
    internal bool HasLocal;
    internal bool IsSpectating;
    internal Vector3 LocalPos;
    internal float CameraYawDeg;
    internal bool RotateWithCamera;
    internal bool HasCup;
    internal Vector3 Cup;
    /// <summary>
    /// Null when there is no tee; Build then adds no tee marker.
    /// </summary>
    internal Vector3? Tee;
    internal Vector3? OwnBall;
    internal bool BallMoving;
    internal Vector2 SizePx;
    internal float MetresAcross;
    internal float OffsetFraction;
    internal bool EdgePointers;
    internal bool ShowOwnBall;
    internal bool HasSpectated;
    internal Vector3 SpectatedPos;
    // The spectated golfer's own heading, never the free camera's.
    internal float SpectatedYawDeg;
    internal Vector2 FixedCentre;
    internal float FixedYawDeg;
    internal bool FixedView;
    /// <summary>
    /// Used in place of OwnBall while a spectated golfer is followed.
    /// </summary>
    internal Vector3? SpectatedBall;
    internal bool SpectatedBallMoving;
}
