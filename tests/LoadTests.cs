/*
 * Starts the plug-in on a default level, checks every game member was found, both ready flags are
 * set and loading was logged, then stops.
 */
using Xunit;

namespace Minimap.Tests;

public class LoadTests
{
    [Fact]
    public void LoadFindsEveryGamePieceAndLogsLoaded()
    {
        Host.Start(Host.Level());
        Assert.Empty(GameAccess.Missing);
        Assert.True(GameAccess.ShotEstimateReady && GameAccess.ReachFanReady);
        Assert.True(Host.Logged("Minimap 0.1.0 loaded."));
        Assert.DoesNotContain(Host.Log(), l => l.Contains("Not found"));
        Host.Stop();
    }
}
