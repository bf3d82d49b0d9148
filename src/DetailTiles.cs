/*
 * Decides each frame which detail tiles of the current hole to draw, and fills in the missing
 * ones. Request stores the view. Tick, called once per frame, keeps a grid per map level through
 * EnsureGrid, lists the tiles around the view and shows those already held. It then spends a time
 * budget either advancing one BakeJob or starting the next tile with StartNext. A started tile
 * comes from the disk cache when its file exists, otherwise from a bake spread over frames;
 * FinishJob turns a finished bake into a texture, saves it and stores it in the level's bounded
 * tile cache. A change of hole, map extent or style discards every level and any running job.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;

namespace Minimap;

/// <summary>
/// Streamed detail for the map. Every hole becomes a square grid of small tiles per map
/// level. Each tile is baked from the course's terrain and water, and only the tiles the
/// map is looking at are baked.
///
/// <para>
/// Tiles are baked a little at a time, within a per-frame budget. A baked tile is saved to
/// the disk cache and loaded from there the next time it is needed. Only the most recently
/// used levels are kept in memory.
/// </para>
/// </summary>
internal static class DetailTiles
{
    /// <summary>
    /// One drawn tile: its texture, the world rectangle it covers, the water key it was shaded for
    /// and when it was stored.
    /// </summary>
    internal sealed class Tile
    {
        internal Texture2D Texture;
        internal Rect World;
        /// <summary>
        /// The value of WaterKey at bake or load time; StartNext rebuilds the tile whenever it
        /// differs from the current one.
        /// </summary>
        internal int WaterKey;
        /// <summary>
        /// Unscaled time the tile was first stored; a refresh of the same tile keeps it (see
        /// Store).
        /// </summary>
        internal float Since;
        /// <summary>Per-pixel material class read with the image; null for a tile loaded from the cache or no longer shown.</summary>
        internal byte[] Layer;
        /// <summary>Per-pixel heights read with the image; null whenever <see cref="Layer"/> is.</summary>
        internal float[] Height;
        /// <summary>Frame in which the tile was last wanted.</summary>
        internal int WantedFrame;
    }

    /// <summary>
    /// One map level's grid and its tiles; LevelSlots releases it by clearing Tiles, whose eviction
    /// callback destroys the textures.
    /// </summary>
    private sealed class LevelTiles
    {
        internal TileGrid Grid;
        internal TileLru<Tile> Tiles;
        /// <summary>This level's cache name: scene, game version, cup, level and style.</summary>
        internal string HoleKey;
    }

    /// <summary>Tiles kept in memory per level.</summary>
    private const int Capacity = 96;

    /// <summary>Slack added to the requested radius.</summary>
    private const float Margin = 1.15f;

    /// <summary>Water height step that the tiles' water key is rounded to.</summary>
    internal const float WaterStep = 0.25f;

    /// <summary>The level in view; every tile comes from its bounded cache.</summary>
    private static LevelTiles _active;

    /// <summary>The most recently used levels; older ones are released.</summary>
    private static readonly LevelSlots<LevelTiles> Levels = new(2,
        l => l.Tiles.Clear());

    /// <summary>Shorthands for the level in view.</summary>
    private static TileLru<Tile> Tiles => _active.Tiles;
    /// <summary>
    /// Null while no level is active; Tiles has no such check, so it is reached only after Grid has
    /// been found non-null.
    /// </summary>
    private static TileGrid Grid => _active?.Grid;

    /// <summary>Style key that the grid was made for. It is part of the cache keys, so a
    /// changed setting opens a fresh set instead of showing the old one.</summary>
    private static int _gridStyle;

    /// <summary>The tiles to draw this frame.</summary>
    internal static readonly List<Tile> Shown = [];

    /// <summary>The tiles wanted this frame, in the grid's order, capped at <see cref="WantedLimit"/>.</summary>
    private static readonly List<TileKey> Wanted = [];

    /// <summary>Hole generation the grid was made for.</summary>
    private static int _gridGeneration = -1;

    /// <summary>Map extent the grid was made for.</summary>
    private static Rect _gridExtent;

    /// <summary>One reading at a time, up to the time budget, spread over frames. Null when idle.</summary>
    private static BakeJob _job;
    /// <summary>
    /// The running job's tile, the tile it replaces and its water key, read back by FinishJob;
    /// _steps is the job's step enumerator, advanced by Tick.
    /// </summary>
    private static TileKey _jobTile;
    /// <summary>The tile being replaced, set when this job is a refresh for new water.</summary>
    private static Tile _jobReplaces;
    private static int _jobWater;
    private static IEnumerator<bool> _steps;

    /// <summary>Failed bakes are retried only when the hole changes; one warning per hole.</summary>
    private static int _failedGeneration = -1;

    /// <summary>Shared clock for checking time spent this frame.</summary>
    private static readonly Stopwatch Budget = new();

    /// <summary>
    /// The last Request's view, read by the next Tick.
    /// </summary>
    private static bool _show;
    private static Vector2 _centre;
    private static float _radius;
    private static float _level;
    private static bool _fullMap;
    /// <summary>Whether the whole-map set fitted last time; passed back to <see cref="TileGrid.FullMapFits"/>.</summary>
    private static bool _fullMapFitting;
    /// <summary>Blend of the last few frames' duration, ms: paces the builds to the player's FPS.</summary>
    private static float _frameMs;
    /// <summary>The most tiles wanted at once.</summary>
    private const int WantedLimit = 72;

    /// <summary>Asked for every frame.</summary>
    internal static void Request(Vector2 centre, float radius, float level, bool show,
        bool fullMap = false)
    {
        _centre = centre;
        // A radius of 100 becomes 115, so tiles just past the view's edge are wanted too.
        _radius = radius * Margin;
        _level = level;
        _show = show;
        _fullMap = fullMap;
    }

    internal static void Shutdown()
    {
        CancelJob();
        // Clearing the levels clears each level's tile cache. Generation only counts up from zero,
        // so -1 never matches it and the next EnsureGrid starts afresh.
        Levels.Clear();
        _active = null;
        _gridGeneration = -1;
        Shown.Clear();
    }

    /// <summary>Once per frame: adopt tiles, say what is wanted, start their reading.</summary>
    internal static void Tick()
    {
        var frameMs = Time.unscaledDeltaTime * 1000f;
        // Exponential blend, 10% new per frame: a running 16 ms meeting a 33 ms frame gives 16 +
        // 0.1 × 17 = 17.7 ms. The first frame takes its own time.
        _frameMs = _frameMs <= 0f ? frameMs : Mathf.Lerp(_frameMs, frameMs, 0.1f);
        Shown.Clear();
        // Shown is already empty here, so a hidden map, a missing hole or a missing overview draws
        // no tiles.
        if (!_show || HoleContext.Hole == null || MapBuilder.Current == null) return;
        var building = MapBuilder.Building;
        // While the overview is still being read there is no level yet; once made, the grid
        // keeps any tiles it had even through a brief overview rebuild.
        if (!building && !EnsureGrid()) return;
        // No grid yet: nothing to show.
        if (Grid == null) return;
        // Puts the water height, in quarter-metre steps, into the thousands and the pools
        // fingerprint, with its sign bit masked, into the last three digits. Height 1.3 gives
        // RoundToInt(5.2) × 1000 = 5000, PoolsKey 123456 adds 456, so the key is 5456.
        var water = WaterKey();

        // The wanted tiles in the grid's order, capped below.
        Grid.Wanted(_centre, _radius, Wanted);
        if (_fullMap)
        {
            // The whole map is shown only when its tiles fit within the cap.
            _fullMapFitting = TileGrid.FullMapFits(Wanted.Count, WantedLimit, _fullMapFitting);
            // When the set doesn't fit, nothing is shown and nothing is baked this frame.
            if (!_fullMapFitting) return;
        }
        else _fullMapFitting = false;
        if (Wanted.Count > WantedLimit)
            Wanted.RemoveRange(WantedLimit, Wanted.Count - WantedLimit);

        // Wanted tiles are shown; the rest drop their per-pixel data.
        var now = Time.frameCount;
        // Only tiles already held are shown; missing ones are left to the baking below.
        foreach (var key in Wanted)
            if (Tiles.TryGet(key, out var tile))
            {
                tile.WantedFrame = now;
                Shown.Add(tile);
            }
        // A tile not wanted this frame releases its classes and heights, so only tiles still shown
        // can later be re-shaded instead of sampled anew.
        foreach (var tile in Tiles.Values)
            if (tile.WantedFrame != now && tile.Layer != null)
            {
                tile.Layer = null;
                tile.Height = null;
            }

        // A hole whose bake failed stays off, and nothing is baked while the overview rebuilds.
        if (building || _failedGeneration == HoleContext.Generation) return;
        // At most the per-frame budget per frame; a build too long for it continues the next.
        Budget.Restart();
        // The allowance comes from the budget setting and the blended frame time.
        var budgetMs = TileGrid.TileBudgetMs(Settings.MapBudgetMs.Value, _frameMs);
        // StartNext returning true loops back to advance the job it just started, or to start
        // another after a cache load; false means every wanted tile is current.
        while (Budget.Elapsed.TotalMilliseconds < budgetMs)
        {
            if (_job != null)
            {
                // True means the job paused at the budget and resumes next frame. False means it
                // ended: FinishJob adopts it, and any remaining time goes to the next tile.
                if (_steps.MoveNext()) return;
                FinishJob();
            }
            else if (!StartNext(water)) return;
        }
    }

    /// <summary>
    /// Starts the first wanted tile that is missing or was made for other water. It is loaded
    /// from the cache when the cache holds it; otherwise it is baked, spread over frames.
    /// Returns false when every wanted tile is current. A tile being replaced shows until its
    /// refresh is ready.
    /// </summary>
    private static bool StartNext(int water)
    {
        foreach (var key in Wanted)
        {
            Tiles.TryGet(key, out var tile);
            // Tiles already held for the current water are skipped; a missing tile or one made for
            // other water falls through.
            if (tile != null && tile.WaterKey == water) continue;

            // The path includes the water key, so each water state has its own cached file.
            var path = MapCache.TilePath(_active.HoleKey, key, water);
            if (MapCache.TryLoadFile(path, out var texture))
            {
                // Cache reads are commonly inexpensive. They still share the per-frame clock,
                // so a slow disk cannot turn one frame into several tile imports.
                try
                {
                    TouchFile(path);
                    // A cache load carries no classes or heights, so such a tile is sampled anew
                    // if its water later changes.
                    Store(key, texture, water, null, null, tile);
                }
                catch
                {
                    // Not leaked if storing throws.
                    UnityEngine.Object.Destroy(texture);
                    throw;
                }
                return true;
            }

            // A tile that still holds its classes and heights is re-shaded from them instead
            // of being sampled again.
            var reshade = tile != null && tile.Layer != null;
            var raster = reshade
                ? Grid.NewRaster(key, tile.Layer, tile.Height)
                : Grid.NewRaster(key);
            // Captured so that the job can tell, through MapBuilder.StillValid, that the hole
            // changed under it.
            var generation = HoleContext.Generation;
            // Re-shading reuses the tile's own classes and heights, so the job gets no sampler; a
            // fresh raster samples the terrain at each pixel centre.
            Func<int, int, (byte layer, float height)> sample = reshade ? null
                : (x, y) => { var c = raster.PixelCentreWorld(x, y); return TerrainSampler.Sample(c.x, c.y); };
            _job = new BakeJob(generation, raster, sample, MapBuilder.CurrentStyle(),
                HoleContext.Polygons, () => MapBuilder.StillValid(generation));
            _jobTile = key;
            _jobReplaces = tile;
            _jobWater = water;
            // Steps measures against the shared Budget clock that Tick restarted, so the bake and
            // Tick's loop draw on one per-frame allowance.
            _steps = _job.Steps(Budget, TileGrid.TileBudgetMs(Settings.MapBudgetMs.Value, _frameMs))
                .GetEnumerator();
            return true;
        }
        return false;
    }

    /// <summary>Adopts a completed bake and drops anything that is no longer the hole's.</summary>
    private static void FinishJob()
    {
        // The job fields are cleared first, so every return below leaves the class idle for
        // StartNext.
        var job = _job;
        _job = null;
        _steps = null;
        var replaces = _jobReplaces;
        _jobReplaces = null;

        if (job.Error != null)
        {
            // Tick stops baking while this generation is current, so the warning is written once
            // per hole.
            _failedGeneration = job.Generation;
            Plugin.Log.LogWarning("Detail tiles are off for this hole: a tile could not be drawn (" +
                                  job.Error.GetType().Name + ": " + job.Error.Message + ").");
            return;
        }
        // A cancelled bake, one from an older hole, or one that finished after the grid went away
        // is dropped without a texture.
        if (!job.Completed || !MapBuilder.StillValid(job.Generation) || Grid == null) return;

        // RGBA32 with mipmaps. The cropped pixels fill it and are saved under the same path that
        // StartNext looks up, so the next need of this tile for this water is a cache hit.
        var texture = new Texture2D(Grid.TilePx, Grid.TilePx, TextureFormat.RGBA32, true);
        MapCache.Prepare(texture);
        var pixels = Grid.Crop(job.Output);
        texture.SetPixels32(pixels);
        texture.Apply();
        MapCache.SaveInBackground(MapCache.TilePath(_active.HoleKey, _jobTile, _jobWater),
            pixels, Grid.TilePx, Grid.TilePx);
        Store(_jobTile, texture, _jobWater, job.Raster.Layer, job.Raster.Height, replaces);
    }

    private static void Store(TileKey key, Texture2D texture, int water,
        byte[] layer, float[] height, Tile replaces)
    {
        // A refresh of the tile that is still in place keeps its age and its last wanted frame.
        var refresh = replaces != null && Tiles.TryGet(key, out var held) && ReferenceEquals(held, replaces);
        Tiles.Put(key, new Tile
        {
            Texture = texture,
            World = Grid.TileRect(key),
            WaterKey = water,
            Since = refresh ? replaces.Since : Time.unscaledTime,
            Layer = layer,
            Height = height,
            WantedFrame = refresh ? replaces.WantedFrame : 0
        });
    }

    /// <summary>Follows the active map and level; false while no level is requested.</summary>
    private static bool EnsureGrid()
    {
        // The level is in metres per pixel; zero or below means no level is requested.
        if (_level <= 0f) return false;

        // A new hole, extent or style starts afresh.
        var style = MapBuilder.StyleKey(MapBuilder.CurrentStyle());
        var extent = MapBuilder.CurrentWorldRect;
        if (_gridGeneration != HoleContext.Generation || _gridExtent != extent ||
            _gridStyle != style)
        {
            // A running job belongs to the old grid and is cancelled before the levels are
            // cleared; clearing _active forces the level lookup below.
            CancelJob();
            Levels.Clear();
            _active = null;
            _gridGeneration = HoleContext.Generation;
            _gridExtent = extent;
            _gridStyle = style;
            // Keeps the tile cache on disk within 256 MB.
            MapCache.PruneTilesInBackground(MapCache.TileFolderLimitBytes);
        }

        // Approximately absorbs float noise in the requested level, while LevelSlots matches
        // levels exactly.
        if (_active != null && Mathf.Approximately(_active.Grid.MetresPerPixel, _level))
        {
            return true;
        }

        // The job's tile keys belong to the level being left, so it cannot carry on into the new
        // one.
        CancelJob();
        var level = _level;
        // Returns the kept level for this exact value or makes a new one. Two are kept, so making
        // a third releases the least recently used level and its textures.
        var tiles = Levels.Get(level, () => new LevelTiles
        {
            Grid = new TileGrid(extent, level, TileGrid.DefaultTilePx),
            Tiles = new TileLru<Tile>(Capacity, t => UnityEngine.Object.Destroy(t.Texture)),
            HoleKey = MapCache.Key(HoleContext.SceneName, Application.version,
                HoleContext.Cup, level, style)
        }, out var made);
        _active = tiles;
        if (made) Plugin.Log.LogInfo($"Detail tiles for {HoleContext.SceneName} at {level:0.###} m/px ({tiles.Grid.Columns}x{tiles.Grid.Rows} possible).");
        return true;
    }

    /// <summary>The water the tiles are shaded for: its level and the pools.</summary>
    private static int WaterKey() =>
        Mathf.RoundToInt(HoleContext.WaterHeight / WaterStep) * 1000 +
        (HoleContext.PoolsKey & int.MaxValue) % 1000;

    private static void CancelJob()
    {
        // The job is cancelled and forgotten rather than finished, so its output is never stored.
        _job?.Cancel();
        _job = null;
        _steps = null;
        _jobReplaces = null;
    }

    /// <summary>
    /// A cache hit counts as a use: the file time is the eviction clock
    /// (<see cref="MapCache.PruneTilesInBackground"/>).
    /// </summary>
    private static void TouchFile(string path)
    {
        // A failure is ignored; the file then merely looks older to the pruning.
        try { File.SetLastWriteTimeUtc(path, DateTime.UtcNow); }
        catch (Exception) { /* the file only ages */ }
    }
}
