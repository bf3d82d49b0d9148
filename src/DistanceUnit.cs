/*
 * Setting choice for distance units.
 */
namespace Minimap;

public enum DistanceUnit { Metres, Yards }
