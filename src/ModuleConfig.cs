/*
 * Setting choices for distance units and the full map's opening and position.
 */
namespace Minimap;

public enum DistanceUnit { Metres, Yards }

internal enum FullMapMode { Hold, Toggle }
internal enum FullMapPosition { Left, Centre, Right }
