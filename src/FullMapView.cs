/*
 * Centre, yaw, width in metres and panel size of the full map.
 */
using UnityEngine;

namespace Minimap;

internal struct FullMapView
{
    internal Vector2 CentreWorld;
    internal float YawDeg;
    internal float MetresAcross;
    internal Vector2 PanelSize;
}
