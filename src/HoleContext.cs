/*
 * Tracks the loaded hole and reads what the map needs from the game once, so that readers don't
 * poll it themselves. Tick runs every frame. When the main hole changes or is destroyed, it bumps
 * Generation, Refresh re-reads everything and Changed fires. Otherwise it retries the tee and the
 * bounds polygons until they are found and, every WaterCheckSeconds, compares the main hazard and
 * pool levels with what was last read, firing WaterChanged on a move beyond the step setting.
 * Generation and PoolsKey let other caches notice when their images are stale.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Splines;

namespace Minimap;

/// <summary>
/// Knows which hole is loaded and everything the map needs drawn: the level bounds as world
/// polygons, the hole cup, the tee, the main hazard's level and the scene's pools. These
/// are read once here instead of every frame by every reader.
/// </summary>
internal static class HoleContext
{
    internal static GolfHole Hole { get; private set; }

    /// <summary>Moves with every new hole; caches of hole-derived images drop by comparing it.</summary>
    internal static int Generation { get; private set; }

    /// <summary>
    /// Position of the hole object; also the centre of the fallback box.
    /// </summary>
    internal static Vector3 Cup { get; private set; }

    internal static Vector3? Tee { get; private set; }

    /// <summary>The polygons' extent, padded. When there are no polygons, a box around the cup.</summary>
    internal static Rect BoundsWorld { get; private set; }

    /// <summary>One closed polygon per level bounds loop, sampled along its curves.
    /// Empty until the bounds have been read; the renderer falls back to the box.</summary>
    internal static IReadOnlyList<IReadOnlyList<Vector2>> Polygons => _polygons;

    /// <summary>
    /// Each loop is stored closed, its first point repeated at the end.
    /// </summary>
    private static readonly List<IReadOnlyList<Vector2>> _polygons = [];
    private const int PointsPerCurve = 16;

    /// <summary>The main hazard's resting height.</summary>
    internal static float WaterHeight { get; private set; }

    internal static OutOfBoundsHazard WaterType { get; private set; }

    private static readonly List<WaterPool> _pools = [];
    internal static IReadOnlyList<WaterPool> Pools => _pools;

    /// <summary>Fingerprint of the pool hazards' levels and kinds: the detail tiles' hole key.</summary>
    internal static int PoolsKey { get; private set; }

    internal static bool IsNight { get; private set; }

    internal static string SceneName { get; private set; }

    /// <summary>Padding around the bounds polygons.</summary>
    private const float BoundsMargin = 30f;

    /// <summary>Half size of the box used when no bounds polygons can be read.</summary>
    private const float FallbackHalfSize = 400f;

    /// <summary>How often the water level is re-read while a hole is loaded.</summary>
    internal const float WaterCheckSeconds = 0.1f;

    /// <summary>How long the bounds curves are waited for before the fallback box is used.</summary>
    private const float BoundsWaitSeconds = 3f;

    private const string PoolsFeature = "pools of water and lava on the map";

    /// <summary>
    /// Unscaled time of the next water re-read.
    /// </summary>
    private static float _nextWaterCheck;
    /// <summary>When the current hole was taken up: the start of <see cref="BoundsWaitSeconds"/>.</summary>
    private static float _holeSince;
    internal static bool BoundsReady { get; private set; }

    internal static event Action Changed;

    /// <summary>
    /// Fires in two cases. First, when the main hazard's level or a pool's level moves by more
    /// than the water step setting. Second, when the number of pools changes.
    /// </summary>
    internal static event Action WaterChanged;

    /// <summary>
    /// Strictly greater: with a step of 0.25, going from 2.0 to 2.25 is no move, while 2.3 is one.
    /// </summary>
    internal static bool LevelMoved(float shown, float now, float step) =>
        Mathf.Abs(now - shown) > step;

    /// <summary>Every pool's level against what <see cref="ReadPools"/> last read.</summary>
    private static bool PoolLevelsMoved(float step)
    {
        // Pools are compared by index with the last read. A change in count is caught by
        // PoolCount, so a length mismatch here reports no move.
        if (!GameAccess.FeatureWorks(PoolsFeature) || _pools.Count == 0) return false;
        var source = BoundsManager.SecondaryOutOfBoundsHazardInstances;
        if (!source.IsCreated || source.Length != _pools.Count) return false;
        for (var i = 0; i < source.Length; i++)
            if (LevelMoved(_pools[i].Height, source[i].worldHeight, step)) return true;
        return false;
    }

    /// <summary>How many pools the game holds right now.</summary>
    private static int PoolCount()
    {
        if (!GameAccess.FeatureWorks(PoolsFeature)) return 0;
        var source = BoundsManager.SecondaryOutOfBoundsHazardInstances;
        return source.IsCreated ? source.Length : 0;
    }

    private static void ReadPools()
    {
        _pools.Clear();
        PoolsKey = 0;
        if (!GameAccess.FeatureWorks(PoolsFeature)) return;
        var source = BoundsManager.SecondaryOutOfBoundsHazardInstances;
        if (!source.IsCreated) return;
        for (var i = 0; i < source.Length; i++)
        {
            var p = source[i];
            _pools.Add(new WaterPool(p.worldToLocal, new Vector2(p.localHorizontalMin.x, p.localHorizontalMin.y),
                new Vector2(p.localHorizontalMax.x, p.localHorizontalMax.y), p.worldHeight, p.type));
            // Rolling fingerprint of each pool's height in quarter metres, times 4, plus its type
            // number. One pool at 2.3 of type 1 gives 0 × 31 + 9 × 4 + 1 = 37, and the count step
            // after the loop makes 37 × 31 + 1 = 1148.
            PoolsKey = PoolsKey * 31 + Mathf.RoundToInt(p.worldHeight * 4f) * 4 + (int)p.type;
        }
        PoolsKey = PoolsKey * 31 + _pools.Count;
    }

    /// <summary>Called every frame.</summary>
    internal static void Tick()
    {
        // A hole that has been destroyed also counts as a change.
        var main = GolfHoleManager.MainHole;
        // Unity's == treats a destroyed object as null, so a destroyed main hole becomes a real
        // null here.
        var hole = main != null ? main : null;
        // The second test catches the held hole having been destroyed while the reference is
        // unchanged.
        if (!ReferenceEquals(hole, Hole) || (Hole is not null && Hole == null))
        {
            Hole = hole;
            Generation++;
            try
            {
                Refresh();
            }
            catch (Exception e)
            {
                // Changed still fires below, so listeners see the new generation even when reading
                // it failed partway.
                Plugin.Log.LogError($"Reading the new hole failed; its map may be incomplete ({e.GetType().Name}: {e.Message}).");
            }
            Changed?.Invoke();
            return;
        }
        if (Hole == null) return;

        // The tee may appear after the hole, so it is looked for every frame until found.
        if (Tee == null) Tee = ReadTee();

        // Polygons are retried every frame. After BoundsWaitSeconds without them the bounds are
        // computed anyway, which gives the box around the cup.
        if (!BoundsReady && (ReadPolygons() || Time.unscaledTime - _holeSince > BoundsWaitSeconds))
        {
            BoundsReady = true;
            BoundsWorld = ComputeBounds();
        }

        if (Time.unscaledTime >= _nextWaterCheck)
        {
            _nextWaterCheck = Time.unscaledTime + WaterCheckSeconds;
            var level = MainOutOfBoundsHazard.Height;
            // One step for both the main hazard and the pools.
            var step = Settings.WaterStepMetres.Value;
            // The pools are read again only when their count changed or a level moved.
            var poolsChanged = PoolCount() != _pools.Count || PoolLevelsMoved(step);
            if (poolsChanged) ReadPools();
            // WaterHeight moves only when the event fires, so slow drift is measured from the last
            // reported level: with a step of 0.25 and 2.0 reported, a rise to 2.2 stays quiet and
            // a later 2.3 fires.
            if (LevelMoved(WaterHeight, level, step) | poolsChanged)
            {
                WaterHeight = level;
                WaterType = MainOutOfBoundsHazard.Type;
                WaterChanged?.Invoke();
            }
        }
    }

    private static void Refresh()
    {
        _polygons.Clear();
        _pools.Clear();
        BoundsReady = false;
        Tee = null;
        IsNight = false;
        SceneName = "";
        _holeSince = Time.unscaledTime;
        if (Hole == null) return;

        Cup = Hole.transform.position;
        SceneName = Hole.gameObject.scene.name;
        Tee = ReadTee();
        IsNight = ReadIsNight();
        WaterHeight = MainOutOfBoundsHazard.Height;
        WaterType = MainOutOfBoundsHazard.Type;
        ReadPools();
        // The first water re-read waits a full interval, since the levels were just read.
        _nextWaterCheck = Time.unscaledTime + WaterCheckSeconds;

        // When the curves can't be read yet, Tick keeps retrying.
        if (ReadPolygons())
        {
            BoundsReady = true;
            BoundsWorld = ComputeBounds();
        }
    }

    private static Vector3? ReadTee()
    {
        var platforms = GolfTeeManager.ActiveTeeingPlaforms;
        if (platforms == null) return null;
        // The first live platform wins; the result is null when there is none.
        foreach (var platform in platforms)
            if (platform != null) return platform.transform.position;
        return null;
    }

    private static bool ReadIsNight()
    {
        // Any failure while reading the course data counts as day.
        try
        {
            var index = CourseManager.CurrentHoleGlobalIndex;
            var holes = GameManager.AllCourses?.allHoles;
            return holes != null && index >= 0 && index < holes.Count
                                   && holes[index] != null && holes[index].IsNight;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads the level bounds curves: one polygon per loop, sampled along each of its curves.
    /// </summary>
    private static bool ReadPolygons()
    {
        var curves = BoundsManager.LevelBoundsWorldCurves;
        var starts = BoundsManager.LevelBoundsCurveStartIndices;
        if (!curves.IsCreated || !starts.IsCreated || curves.Length == 0 || starts.Length == 0)
            return false;

        // The whole set is rebuilt on each read that finds curves.
        _polygons.Clear();
        for (var loop = 0; loop < starts.Length; loop++)
        {
            var from = starts[loop];
            // A loop runs from its start index to the next loop's start, and the last loop runs to
            // the end of the curves.
            var to = loop + 1 < starts.Length ? starts[loop + 1] : curves.Length;
            // A loop whose indices fall outside the curves is skipped.
            if (from < 0 || to > curves.Length || to - from < 1) continue;
            var points = new List<Vector2>((to - from) * PointsPerCurve + 1);
            for (var curve = from; curve < to; curve++)
            {
                // Samples at t = 0, 1/16 … 15/16. A curve's end is the next curve's start, so it
                // isn't repeated. A loop of 4 curves gives 64 points plus the closing one, 65,
                // which is the list's exact capacity.
                for (var s = 0; s < PointsPerCurve; s++)
                {
                    var p = CurveUtility.EvaluatePosition(curves[curve], s / (float)PointsPerCurve);
                    points.Add(new Vector2(p.x, p.z));
                }
            }
            if (points.Count < 3) continue;
            points.Add(points[0]);
            _polygons.Add(points);
        }
        return _polygons.Count > 0;
    }

    /// <summary>Map window: the polygons' own extremes, padded by <see cref="BoundsMargin"/>.</summary>
    private static Rect ComputeBounds()
    {
        // With the cup at x 100, z 50, the fallback box spans x −300 to 500 and z −350 to 450.
        if (_polygons.Count == 0)
            return new Rect(Cup.x - FallbackHalfSize, Cup.z - FallbackHalfSize,
                FallbackHalfSize * 2f, FallbackHalfSize * 2f);

        var minX = float.MaxValue;
        var minZ = float.MaxValue;
        var maxX = float.MinValue;
        var maxZ = float.MinValue;
        foreach (var loop in _polygons)
        foreach (var p in loop)
        {
            minX = Mathf.Min(minX, p.x);
            maxX = Mathf.Max(maxX, p.x);
            minZ = Mathf.Min(minZ, p.y);
            maxZ = Mathf.Max(maxZ, p.y);
        }

        // Points spanning x 10 to 200 give −20 to 230 after the 30 m pad; z is padded alike.
        return Rect.MinMaxRect(minX - BoundsMargin, minZ - BoundsMargin,
            maxX + BoundsMargin, maxZ + BoundsMargin);
    }
}
