/*
 * Checks the map's rules apart from the drawing loop where it can: composed pixels against the
 * level's own regions and heights, the sample and PNG formats through their decoders, a partial
 * mip update against a full build, what the cache key reacts to, in-place recolouring against a
 * fresh compose, and tile pruning by age. Tests that start the plug-in use MapTests' helpers and
 * call Host.Stop once done with it.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using Xunit;
using static Minimap.Tests.MapTests;

namespace Minimap.Tests;

// The rules the hole map rests on: what each pixel shows, the files it is saved in, the mips, the
// cache key and recolouring in place.
public class MapRulesTests
{
    /// <summary>
    /// Channels in r, g, b order so Scaled can walk them by index; alpha is compared on its own.
    /// </summary>
    static byte[] Rgb(Color32 c) => new[] { c.r, c.g, c.b };

    // Whether c is b scaled by one factor within [lo, hi] (rounded, capped at 255).
    static bool Scaled(Color32 b, Color32 c, float lo, float hi)
    {
        // Each channel narrows [lo, hi] to the factors that round b's value to c's: b = 100, c =
        // 80 allows 0.795..0.805, and a second channel with b = 50, c = 40 allows 0.79..0.81, so
        // 0.795..0.805 remains and passes if it lies inside the range given.
        byte[] bs = Rgb(b), cs = Rgb(c);
        for (int k = 0; k < 3; k++)
        {
            // A zero channel stays zero under any factor, so a non-zero value there rules the
            // pixel out.
            if (bs[k] == 0) { if (cs[k] != 0) return false; continue; }
            // The 1e-4 slack absorbs float rounding at the interval ends.
            lo = Math.Max(lo, (cs[k] - 0.5f) / bs[k] - 1e-4f);
            // A channel at 255 may have been capped, so it sets no upper bound.
            if (cs[k] < 255) hi = Math.Min(hi, (cs[k] + 0.5f) / bs[k] + 1e-4f);
        }
        // Alpha must pass through unchanged; an empty interval means no single factor fits all
        // three channels.
        return c.a == b.a && lo <= hi;
    }

    /// <summary>
    /// Runs by day and by night, since the palette takes the night flag.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ComposedPixelsFollowTheRules(bool night)
    {
        var level = Host.Level();
        level.Night = night;
        level.Terrain.Regions[0].Rect = [-40f, -20f, 40f, 90f];   // off the terrain from z 90 (but the green)
        Start(level);
        Built();
        // Waits for the saved PNG so the file itself is checked, not only the texture.
        Wait(() => Files("*.png").Length == 1);
        Assert.True(PngDecoder.TryDecode(File.ReadAllBytes(Files("*.png")[0]), out var pixels, out int w, out int h));
        Assert.Equal(Shown(), pixels);
        var r = MapBuilder.CurrentWorldRect;
        var seen = new int[4];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // Pixel centres in world metres; adding x directly holds because Start sets 1 m
                // per pixel.
                float cx = r.xMin + x + 0.5f, cz = r.yMin + y + 0.5f;
                bool inside = level.InBounds(cx, cz);
                // Pixels the bounds edge runs through may go either way.
                if (level.InBounds(cx - 0.5f, cz - 0.5f) != inside || level.InBounds(cx + 0.5f, cz - 0.5f) != inside
                    || level.InBounds(cx - 0.5f, cz + 0.5f) != inside || level.InBounds(cx + 0.5f, cz + 0.5f) != inside) continue;
                var region = level.RegionAt(cx, cz);
                var c = pixels[y * w + x];
                // Outside every region or outside the bounds, the pixel is the plain out-of-bounds
                // colour with no shading.
                if (region == null || !inside) { Assert.Equal(Palette.OutOfBounds, c); seen[0]++; continue; }
                // Three kinds: ground below 1 m is drawn as out-of-bounds water; below 4 m inside
                // the 8 by 6 m box round (20, 20) it is the lava pool; anything else shows its
                // layer colour.
                float g = region.HeightAt(cx, cz);
                bool pool = g < 4f && Math.Abs(cx - 20f) <= 4f && Math.Abs(cz - 20f) <= 3f;
                int kind = g < 1f ? 1 : pool ? 2 : 3;
                var basis = kind == 1 ? Palette.Water(OutOfBoundsHazard.OutOfBounds, night)
                    : kind == 2 ? Palette.Water(OutOfBoundsHazard.Lava, night) : Palette.ForLayer(region.Layer, night);
                // Ground may be shaded darker or lighter (factor 0.3 to 1.3); water only keeps or
                // loses brightness (0.55 to 1).
                if (!Scaled(basis, c, kind == 3 ? 0.3f : 0.55f, kind == 3 ? 1.3f : 1f)) Assert.Fail($"pixel {x},{y} ({region.Layer}, {g} m): {c} from {basis}");
                seen[kind]++;
            }
        // Each of the four kinds must appear more than 20 times, so no branch passes by being
        // empty.
        Assert.All(seen, n => Assert.True(n > 20));
        Host.Stop();
    }

    [Fact]
    public void SampleFileRoundTripsAndChecksItsSize()
    {
        var level = Host.Level();
        Start(level);
        Built();
        // Moving the water is what gets the samples file written.
        Host.Do("{\"do\":\"water\",\"height\":0.5}");
        Wait(() => Files("*.samples").Length == 1);
        var file = File.ReadAllBytes(Files("*.samples")[0]);
        // Decoding needs the map's own size, 130 by 170.
        Assert.True(SampleFile.TryDecode(file, 130, 170, out var layer, out var height, out float water, out int pools));
        Assert.Equal((1f, HoleContext.PoolsKey), (water, pools));
        for (int y = 0; y < 170; y++)
            for (int x = 0; x < 130; x++)
            {
                // Sample x, y is the centre of map pixel x, y: world x = -65 + x + 0.5, world z =
                // -45 + y + 0.5.
                var region = level.RegionAt(x - 64.5f, y - 44.5f);
                // 255 marks a pixel with no region; its height is then not checked.
                Assert.Equal(region != null ? (byte)region.Layer : (byte)255, layer[y * 130 + x]);
                // Heights must come back within just over 1 cm, half the 2 cm step.
                if (region != null) Assert.InRange(height[y * 130 + x] - region.HeightAt(x - 64.5f, y - 44.5f), -0.0101f, 0.0101f);
            }
        // A wrong width, a wrong height, a file cut short and one of only 27 bytes are each
        // refused.
        Assert.False(SampleFile.TryDecode(file, 131, 170, out _, out _, out _, out _));
        Assert.False(SampleFile.TryDecode(file, 130, 169, out _, out _, out _, out _));
        Assert.False(SampleFile.TryDecode(file[..^20], 130, 170, out _, out _, out _, out _));
        Assert.False(SampleFile.TryDecode(file[..27], 130, 170, out _, out _, out _, out _));
        Host.Stop();

        // A range too wide for 2 cm steps keeps every height within half its coarser step.
        float[] hs = [0f, 2000f, -5f, 7f, 1000.01f, 3f];
        // The 255 entry has no ground, so its height of 7 is not checked; the others span -5 to
        // 2000 m.
        byte[] ls = [1, 1, 1, 255, 2, 1];
        // Water height and pool count round-trip exactly as given.
        Assert.True(SampleFile.TryDecode(SampleFile.Encode(ls, hs, 3, 2, 2.5f, 9), 3, 2, out layer, out height, out water, out pools));
        Assert.Equal(ls, layer);
        Assert.Equal((2.5f, 9), (water, pools));
        // 1.6 cm is allowed here, against 1.01 cm above for the map's narrower range.
        for (int i = 0; i < 6; i++) if (ls[i] != 255) Assert.InRange(height[i] - hs[i], -0.016f, 0.016f);
    }

    // A PNG as Unity writes one: rows filtered (filter(y) for PNG row y), RGBA or RGB.
    static byte[] Png(Color32[] px, int w, int h, int bpp, Func<int, int> filter, byte depth = 8, byte interlace = 0)
    {
        // Filtered bytes of every row, each row led by its filter type byte, before compression.
        var raw = new MemoryStream();
        // The row above starts as zeros, as PNG filtering treats row 0.
        var prev = new byte[w * bpp];
        for (int y = 0; y < h; y++)
        {
            var row = new byte[w * bpp];
            for (int x = 0; x < w; x++)
            {
                // PNG rows run top down while px rows run bottom up, so PNG row y takes px row h -
                // 1 - y.
                var c = px[(h - 1 - y) * w + x];
                // Only the first bpp of r, g, b, a are written, which drops alpha for RGB.
                new[] { c.r, c.g, c.b, c.a }.AsSpan(0, bpp).CopyTo(row.AsSpan(x * bpp));
            }
            int f = filter(y);
            raw.WriteByte((byte)f);
            for (int i = 0; i < row.Length; i++)
            {
                // a, b and c are the bytes to the left, above and above-left, zero off the image's
                // edge.
                int a = i >= bpp ? row[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                // Filters 1 to 4 predict from left, above, their mean and the Paeth choice; any
                // other type, 0 included, predicts zero, so type 5 writes plain bytes under a tag
                // no decoder knows.
                int pred = f switch { 1 => a, 2 => b, 3 => (a + b) / 2, 4 => pa <= pb && pa <= pc ? a : pb <= pc ? b : c, _ => 0 };
                // Stored as the difference modulo 256.
                raw.WriteByte((byte)(row[i] - pred));
            }
            prev = row;
        }
        var z = new MemoryStream();
        // ZLibStream gives the zlib wrapper IDAT data uses; leaveOpen keeps z readable after
        // disposing flushes it.
        using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true)) zs.Write(raw.ToArray());
        var png = new MemoryStream();
        // The eight-byte signature every PNG file starts with.
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        void Chunk(string type, byte[] data)
        {
            png.Write([(byte)(data.Length >> 24), (byte)(data.Length >> 16), (byte)(data.Length >> 8), (byte)data.Length]);
            png.Write(System.Text.Encoding.ASCII.GetBytes(type));
            png.Write(data);
            png.Write([0, 0, 0, 0]);
        }
        // IHDR with width and height in their low bytes only, so sizes stay under 256; colour type
        // 6 for RGBA, 2 for RGB; compression and filter method 0, then the interlace flag.
        Chunk("IHDR", [0, 0, 0, (byte)w, 0, 0, 0, (byte)h, depth, (byte)(bpp == 4 ? 6 : 2), 0, 0, interlace]);
        Chunk("IDAT", z.ToArray());
        Chunk("IEND", []);
        return png.ToArray();
    }

    [Fact]
    public void PngDecoderReadsWhatIsWrittenAndRefusesTheRest()
    {
        var rnd = new Random(7);
        byte Any() => (byte)(rnd.Next(4) * 85);   // few values, so the Paeth predictor meets its ties
        var px = Enumerable.Range(0, 7 * 5).Select(_ => new Color32(Any(), Any(), Any(), Any())).ToArray();
        // The same pixels as Unity's own encoder writes them.
        var cache = ImageConversion.EncodeArrayToPNG(px, GraphicsFormat.R8G8B8A8_UNorm, 7, 5);
        Assert.True(PngDecoder.TryDecode(cache, out var got, out int w, out int h));
        Assert.Equal((7, 5), (w, h));
        Assert.Equal(px, got);
        // y => y gives filter types 0 to 4 on the five rows, 4 - y the same in reverse order.
        Assert.True(PngDecoder.TryDecode(Png(px, 7, 5, 4, y => y), out got, out _, out _));
        Assert.Equal(px, got);
        Assert.True(PngDecoder.TryDecode(Png(px, 7, 5, 3, y => 4 - y), out got, out _, out _));
        // RGB input decodes with alpha 255.
        Assert.Equal(px.Select(c => new Color32(c.r, c.g, c.b, 255)), got);

        // Dropping the last 12 bytes, the size of an empty IEND chunk, cuts the file short; got
        // must come back null.
        Assert.False(PngDecoder.TryDecode(cache[..^12], out got, out _, out _));
        Assert.Null(got);
        // Zeroing byte 1 spoils the signature.
        Assert.False(PngDecoder.TryDecode(cache.Select((b, i) => i == 1 ? (byte)0 : b).ToArray(), out _, out _, out _));
        // 16-bit depth, interlacing and filter type 5 are each refused.
        Assert.False(PngDecoder.TryDecode(Png(px, 7, 5, 4, y => 0, depth: 16), out _, out _, out _));
        Assert.False(PngDecoder.TryDecode(Png(px, 7, 5, 4, y => 0, interlace: 1), out _, out _, out _));
        Assert.False(PngDecoder.TryDecode(Png(px, 7, 5, 4, y => 5), out _, out _, out _));
        // Bytes 16 and 20 are the high bytes of IHDR's width and height, after the signature and
        // the chunk's length and type.
        var huge = cache.ToArray();
        huge[16] = huge[20] = 0x7f;   // a header of about 2 billion by 2 billion pixels
        Assert.False(PngDecoder.TryDecode(huge, out got, out _, out _));
    }

    [Fact]
    public void MipUpdateOfDirtyBlocksGivesWhatABuildGives()
    {
        var rnd = new Random(3);
        Color32 Any() => new((byte)rnd.Next(256), (byte)rnd.Next(256), (byte)rnd.Next(256), 255);
        // Sizes with partial blocks, a single column and a square power of two.
        foreach (var (w, h) in new[] { (130, 170), (37, 5), (1, 33), (64, 64) })
        {
            var px = Enumerable.Range(0, w * h).Select(_ => Any()).ToArray();
            var levels = MipChain.Build(px, w, h);
            var blocks = new bool[MipChain.BlocksAcross(w) * MipChain.BlocksAcross(h)];
            // Corners, a middle pixel and a random one are changed, each marking only the block it
            // falls in.
            foreach (var (x, y) in new[] { (0, 0), (w - 1, h - 1), (w / 2, h / 3), (rnd.Next(w), rnd.Next(h)) })
            {
                px[y * w + x] = Any();
                MipChain.MarkDirty(blocks, w, x, y, x, y);
            }
            // Only the marked blocks are redone, and every level must then equal a full rebuild.
            MipChain.Update(levels, px, w, h, blocks);
            Assert.Equal(MipChain.Build(px, w, h), levels);
        }
    }

    [Fact]
    public void CacheKeyChangesWithWhatChangesThePicture()
    {
        // The defaults give the reference key; each argument is varied alone.
        static string K(string scene = "Hole1", string version = "1.2", float cupX = 12.34f, float mpp = 0.35f, int style = 37)
            => MapCache.Key(scene, version, new Vector3(cupX, 3f, 50f), mpp, style);
        var key = K();
        // Forty lower-case hex digits.
        Assert.Matches("^[0-9a-f]{40}$", key);
        // Moving the cup 0.03 m or metres per pixel by 0.0001 keeps the key; 0.12 m or 0.01
        // changes it, as do scene, version and style.
        Assert.Equal(key, K(cupX: 12.31f));
        Assert.Equal(key, K(mpp: 0.3501f));
        Assert.Equal(6, new[] { key, K("Hole2"), K(version: "1.3"), K(cupX: 12.46f), K(mpp: 0.36f), K(style: 36) }.Distinct().Count());
        // With a comma as decimal separator the key is unchanged, so its numbers don't follow the
        // current culture; finally restores the culture.
        var was = CultureInfo.CurrentCulture;
        var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        comma.NumberFormat.NumberDecimalSeparator = ",";
        try { CultureInfo.CurrentCulture = comma; Assert.Equal(key, K()); }
        finally { CultureInfo.CurrentCulture = was; }
        // Each drawing option has its own style key.
        var styles = Enumerable.Range(0, 8).Select(i => MapBuilder.StyleKey(new MapStyle { Hillshade = (i & 1) != 0, Boundary = (i & 2) != 0, Night = (i & 4) != 0 }));
        // All eight mixes of the three flags give distinct keys.
        Assert.Equal(8, styles.Distinct().Count());
    }

    [Fact]
    public void RecolourInPlaceGivesWhatAFullComposeGives()
    {
        var level = Host.Level();
        const int w = 130, h = 170;
        var layer = new byte[w * h];
        var height = new float[w * h];
        for (int i = 0; i < w * h; i++)
        {
            // Sampled as the map is: pixel centres from -64.5, -44.5 in 1 m steps, with 255 and
            // NoHeight where there is no region.
            var region = level.RegionAt(i % w - 64.5f, i / w - 44.5f);
            layer[i] = region != null ? (byte)region.Layer : (byte)255;
            height[i] = region?.HeightAt(i % w - 64.5f, i / w - 44.5f) ?? TerrainSampler.NoHeight;
        }
        // The first bounds loop as 2D points.
        var loop = level.Bounds[0].Select(p => new Vector2(p[0], p[1])).ToArray();
        // One lava pool centred at (20, 20), ±4 by ±3 m, at height pool; the inverse matrix takes
        // world points into the pool's own frame.
        MapStyle Style(float water, OutOfBoundsHazard type, float pool) => new()
        {
            WaterHeight = water, WaterType = type, Hillshade = true, Boundary = true,
            Pools = [new WaterPool(Matrix4x4.TRS(new Vector3(20f, pool, 20f), Quaternion.identity, Vector3.one).inverse,
                new Vector2(-4f, -3f), new Vector2(4f, 3f), pool, OutOfBoundsHazard.Lava)],
        };
        // Draws the boundary, then runs every compose step to the end.
        Color32[] Compose(MapRaster raster, MapStyle style)
        {
            raster.DrawBoundary(loop);
            var output = new Color32[w * h];
            foreach (var _ in raster.ComposeSteps(style, output, 16)) { }
            return output;
        }
        // kept is reused across styles; each result is compared with a new raster composed from
        // scratch.
        var kept = new MapRaster(w, h, 1f, new Vector2(-65f, -45f), layer, height);
        var pixels = Compose(kept, Style(1f, OutOfBoundsHazard.OutOfBounds, 4f));
        // Rising, falling, another kind of water, rising past the pool, the pool moving, back down.
        foreach (var style in new[] { Style(2.6f, OutOfBoundsHazard.OutOfBounds, 4f), Style(2.2f, OutOfBoundsHazard.OutOfBounds, 4f),
            Style(3.5f, OutOfBoundsHazard.Tar, 4f), Style(4.5f, OutOfBoundsHazard.Tar, 4f), Style(3f, OutOfBoundsHazard.Tar, 3.1f),
            Style(0.5f, OutOfBoundsHazard.OutOfBounds, 4f) })
        {
            var before = (Color32[])pixels.Clone();
            // Each change in the list must be one the in-place recolour accepts.
            Assert.True(kept.CanRecolourInPlace(style, pixels));
            int changed = kept.RecolourInPlace(style, pixels, () => false);
            Assert.Equal(Compose(new MapRaster(w, h, 1f, new Vector2(-65f, -45f), layer, height), style), pixels);
            var moved = Enumerable.Range(0, w * h).Where(i => !before[i].Equals(pixels[i])).ToArray();
            Assert.True(moved.Length > 0);
            // The returned count equals the number of pixels that differ.
            Assert.Equal(moved.Length, changed);
            // Every changed pixel's 32 by 32 block must be dirty: pixel i is at row i / w, column
            // i % w.
            Assert.All(moved, i => Assert.True(kept.DirtyBlocks[i / w / 32 * MipChain.BlocksAcross(w) + i % w / 32]));
            // Cleared so the next style's check sees only its own marks.
            Array.Clear(kept.DirtyBlocks);
        }
    }

    [Fact]
    public void PruningDeletesTheOldestTilesDownToTheLimit()
    {
        Host.Start(Host.Level());
        Directory.CreateDirectory(MapCache.TileFolder);
        string Tile(string name, int hoursOld)
        {
            var f = Path.Combine(MapCache.TileFolder, name);
            File.WriteAllBytes(f, new byte[100]);
            File.SetLastWriteTimeUtc(f, DateTime.UtcNow.AddHours(-hoursOld));
            return f;
        }
        // Four 100-byte tiles, a oldest at 4 h, then b, c and d, and a temporary that is newest.
        var files = new[] { Tile("b.png", 3), Tile("a.png", 4), Tile("d.png", 1), Tile("c.png", 2), Tile("e.png.1.tmp", 0) };
        // 400 bytes of tiles against 250: deleting a and b leaves 200. Were the temporary counted,
        // 500 would also take c, so c surviving shows temporaries are left out.
        MapCache.PruneTiles(250);
        Assert.Equal([false, false, true, true, true], files.Select(File.Exists));
        Assert.True(Host.Logged("Deleted 2 old saved map tiles."));
        Host.Stop();
    }
}
