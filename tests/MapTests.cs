using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using UnityEngine;
using Xunit;

namespace Minimap.Tests;

// The hole map through the plug-in: built, cached, loaded again, recoloured by water, detail tiles
// and the dump key. The small hole's map covers x -65..65, z -45..125 at 1 m per pixel.
public class MapTests
{
    internal const string Fine = "Advanced.MapDetailOverride = 1";

    // A 1 m per pixel map, zoomed out far enough that no detail tiles are drawn.
    internal static void Start(Level level, params string[] more) =>
        Host.Start(level, new[] { Fine, "Map.ZoomMeters = 600" }.Concat(more).ToArray());

    // Workers and file writes share two cores with the rest of the machine: waits are generous.
    internal static void Wait(Func<bool> until) => Host.RunUntil(until, 3000);

    internal static void Built() => Wait(() => MapBuilder.Current != null && !MapBuilder.Building);

    // What the map shows now (the texture's base level).
    internal static Color32[] Shown() => (Color32[])MapBuilder.Current.Level(0).Clone();

    // The map pixel under a world point.
    internal static int At(float x, float z)
    {
        var r = MapBuilder.CurrentWorldRect;
        float mpp = r.width / MapBuilder.Current.width;
        return (int)((z - r.yMin) / mpp) * MapBuilder.Current.width + (int)((x - r.xMin) / mpp);
    }

    // The saved maps (or tiles/...), not the temporaries of writes under way.
    internal static string[] Files(string pattern) => Directory.Exists(MapCache.Folder)
        ? Directory.GetFiles(MapCache.Folder, pattern).Where(f => !f.EndsWith(".tmp")).ToArray() : [];

    // Starts again as a later session would: a new BepInEx folder holding the previous one's cache.
    internal static void StartWithCache(Level level, params string[] settings)
    {
        string cache = Paths.CachePath;
        Host.Start(level, settings);
        foreach (var f in Directory.GetFiles(cache, "*", SearchOption.AllDirectories))
        {
            var to = Path.Combine(Paths.CachePath, Path.GetRelativePath(cache, f));
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(f, to);
        }
    }

    static void Water(float height) => Host.Do("{\"do\":\"water\",\"height\":" + height.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}");

    [Fact]
    public void HoleMapIsBuiltSavedLoadedFromTheCacheAndCleared()
    {
        // Two thousand more regions (off the map) make sampling slow enough to time.
        var level = Host.Level();
        for (int i = 0; i < 2000; i++) level.Terrain.Regions.Add(new Level.Region { Circle = [500f, 500f + i, 1f] });
        Start(level);
        var clock = new Stopwatch();
        for (int pass = 0; pass < 2; pass++)
        {
            clock.Restart();
            for (int i = 0; i < 130 * 170; i++) TerrainSampler.Sample(i % 130 - 64.5f, i / 130 - 44.5f);
        }
        double sampling = clock.Elapsed.TotalMilliseconds, worst = 0;
        // Sampling is spread over frames within their budget (the first frame makes the view).
        for (int f = 0; f < 3000 && MapBuilder.Current == null; f++)
        {
            clock.Restart();
            GameHost.RunFrame();
            if (f > 0) worst = Math.Max(worst, clock.Elapsed.TotalMilliseconds);
            Thread.Sleep(2);
        }
        Built();
        Assert.True(worst < sampling / 2, $"a frame of {worst:0} ms for {sampling:0} ms of samples");
        Assert.True(Host.Logged("Building the map for TestHole (130x170 at 1 m/px)"));
        Assert.Equal(new Rect(-65, -45, 130, 170), MapBuilder.CurrentWorldRect);
        var built = Shown();
        Assert.Equal(Palette.ForLayer(TerrainLayer.Sand, false), built[At(12.2f, 50.2f)]);
        Wait(() => Files("*.png").Length == 1);
        // The samples are saved once the water has moved, beside the picture.
        Water(0.5f);
        Wait(() => Files("*.samples").Length == 1);
        Assert.Equal(Path.ChangeExtension(Files("*.png")[0], ".samples"), Files("*.samples")[0]);

        StartWithCache(level, Fine, "Map.ZoomMeters = 600");
        Built();
        Assert.True(Host.Logged("map from cache (TestHole, 130x170, with samples)"));
        Assert.False(Host.Logged("Building the map"));
        Assert.Equal(built, Shown());

        Host.Do("{\"do\":\"setting\",\"setting\":\"Advanced.ClearMapCache = true\"}");
        Host.Run(1);
        Assert.False(Directory.Exists(MapCache.Folder));
        Assert.False(Settings.ClearMapCache.Value);
        Assert.True(Host.Logged("Saved hole maps deleted."));
        Host.Stop();
    }

    [Fact]
    public void WaterThatMovesRecoloursTheMapInPlace()
    {
        Start(Host.Level(), "Advanced.LogTimings = true");
        Built();
        var water = Palette.Water(OutOfBoundsHazard.OutOfBounds, false);
        // Rough at about 2.4 m, then at about 2.7 m: dry at first, under the water once it rises past.
        int low = At(-19.5f, 20.5f), high = At(-9.5f, 30.5f);
        Assert.NotEqual(water, Shown()[low]);
        Water(2.6f);
        Wait(() => Shown()[low].Equals(water) && !MapBuilder.Building);
        Assert.NotEqual(water, Shown()[high]);
        Water(2.8f);
        Wait(() => Shown()[high].Equals(water) && !MapBuilder.Building);
        Host.Stop();
        Host.Run(1);
        Assert.True(Host.Logged("Followed the water on TestHole: 2 recolours (1 shoreline-only)"));
    }

    [Fact]
    public void DetailTilesShowWhenZoomedInAndAreCachedAndPruned()
    {
        Host.Start(Host.Level(), Fine, "Map.ZoomMeters = 60");
        var stale = Path.Combine(MapCache.TileFolder, "old.png.0000.tmp");
        Directory.CreateDirectory(MapCache.TileFolder);
        File.WriteAllText(stale, "");
        File.SetLastWriteTimeUtc(stale, DateTime.UtcNow.AddHours(-2));
        Built();
        Wait(() => DetailTiles.Shown.Count > 0 && Files("tiles/*.png").Length > 0);
        Assert.True(Host.Logged("Detail tiles for TestHole at 0.125 m/px"));
        Wait(() => !File.Exists(stale));
        var tile = DetailTiles.Shown[0];
        Assert.Equal(32f, tile.World.width);
        Assert.NotNull(tile.Layer);
        // Its file holds what it shows.
        var r = MapBuilder.CurrentWorldRect;
        string name = $"_{(int)((tile.World.xMin - r.xMin) / 32)}_{(int)((tile.World.yMin - r.yMin) / 32)}_w";
        Wait(() => Files("tiles/*.png").Any(f => f.Contains(name)));
        var file = File.ReadAllBytes(Files("tiles/*.png").First(f => f.Contains(name)));
        Assert.True(PngDecoder.TryDecode(file, out var pixels, out _, out _));
        Assert.Equal(tile.Texture.Level(0), pixels);

        // Next time the tiles come from their files, with no samples.
        StartWithCache(Host.Level(), Fine, "Map.ZoomMeters = 60");
        Built();
        Wait(() => DetailTiles.Shown.Count > 0);
        Assert.Null(DetailTiles.Shown[0].Layer);
        Host.Stop();
    }

    [Fact]
    public void DumpKeyWritesTheMapAndChecksTheReach()
    {
        Start(Host.Level(), "Advanced.DebugDumpKey = F9");
        Built();
        Host.Do("{\"do\":\"aim\"}");
        Host.Do("{\"do\":\"power\",\"power\":0.5}");
        Host.Run(5);
        Host.Do("{\"do\":\"key\",\"key\":\"F9\"}");
        Host.Run(1);
        var path = Path.Combine(Paths.BepInExRootPath, "Minimap_dump_TestHole.png");
        Assert.True(Host.Logged("Map saved to " + path));
        Assert.True(PngDecoder.TryDecode(File.ReadAllBytes(path), out var pixels, out int w, out int h));
        Assert.Equal((130, 170), (w, h));
        Assert.Equal(Shown(), pixels);
        Assert.True(Host.Logged("Shot check: largest difference from the game's estimate is 0.000 m (swing)."));
        Host.Stop();
    }
}
