/*
 * Filters for which other golfers and balls get markers.
 */
namespace Minimap;

internal struct OthersOptions
{
    internal Team LocalTeam;
    internal bool ShowOthers;
    internal bool TeammatesOnly;
    internal bool ShowOtherBalls;
    internal bool EdgePointers;
    internal int SpectatedId;
}
