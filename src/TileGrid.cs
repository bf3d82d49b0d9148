/*
 * Divides the map's world extent into square tiles and answers the zoom questions around them:
 * which level a view wants, and whether tiles should show. Each tile's MapRaster covers the tile
 * plus Apron pixels on every side, and Crop keeps only the interior. TileKey indexes the tiles,
 * and TileLru keeps a bounded set of built tiles, releasing the least recently used one.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Minimap
{
    // A hashable tile index.
    internal readonly struct TileKey : System.IEquatable<TileKey>
    {
        internal readonly int X, Y;
        internal TileKey(int x, int y) { X = x; Y = y; }
        public bool Equals(TileKey other) => X == other.X && Y == other.Y;
        public override bool Equals(object obj) => obj is TileKey k && Equals(k);
        /// <summary>
        /// X is multiplied by 397 before the XOR so that (1,2) and (2,1) hash apart; unchecked lets
        /// large keys wrap.
        /// </summary>
        public override int GetHashCode() => unchecked((X * 397) ^ Y);
        public override string ToString() => $"{X},{Y}";
    }

    // The save's whole ground cut into square tiles, each built from one MapRaster that
    // reaches an apron beyond it. This class only does geometry; producing, caching and
    // drawing the tiles is the map window's business.
    internal sealed partial class TileGrid
    {
        internal const int DefaultTilePx = 256;      // 256 m across at 1 m per pixel
        internal readonly int Apron;  // Ground each tile reads beyond its own edges

        // The finest level, in metres per pixel; a power of two.
        internal const float FinestLevel = 1f / 32f;

        // How much finer than the base map the level must be for tiles to show.
        private const float StretchLimit = 1.5f;

        // The lower threshold that keeps tiles showing once they are, so the view does not
        // flip between the map and the tiles at the edge.
        private const float StretchOff = 1.2f;

        /// <summary>
        /// The world rectangle the grid covers, in metres.
        /// </summary>
        internal readonly Rect Extent;
        internal readonly float MetresPerPixel;
        internal readonly int TilePx;
        /// <summary>
        /// The side of one tile in world metres: 256 px at 0.5 m per pixel is 128 m.
        /// </summary>
        internal readonly float TileMetres;
        internal readonly int Columns, Rows;

        // The level a view of this zoom wants: a power of two, no finer than FinestLevel,
        // 0 for an empty view.
        internal static float Level(float closestMetres, float viewPx)
        {
            if (closestMetres <= 0f || viewPx <= 0f) return 0f;
            // Rounds half the metres per view pixel to the nearest power of two. For 1000 m over
            // 500 px, log2 of 1 is 0, so the level is 1. For 10 m over 500 px, log2 of 0.01 is
            // about -6.6, which rounds to 2^-7 and is raised to 1/32.
            return Mathf.Max(Mathf.Pow(2f, Mathf.Round(Mathf.Log(closestMetres / viewPx / 2f, 2f))), FinestLevel);
        }

        // The whole-map decision, with its hysteresis: double the limit while it is shown,
        // one and a half times it while getting there.
        internal static bool FullMapFits(int tilesNeeded, int limit, bool wasShown) =>
            tilesNeeded <= (wasShown ? limit * 2 : limit * 3 / 2);

        // The time tile building may take in a frame: the setting, capped at a quarter of
        // the frame time, but the cap never below 0.25 ms.
        internal static float TileBudgetMs(float settingMs, float frameMs) =>
            Mathf.Min(settingMs, Mathf.Max(0.25f, 0.25f * frameMs));

        // Whether the tiles should show at this zoom instead of the base map, with hysteresis
        // when they already were.
        internal static bool ShouldShow(float baseMpp, float level, float metresAcrossNow,
                                        float viewPx, bool wasShown = false)
        {
            // Any input that is zero or negative means no tiles.
            if (level <= 0f || baseMpp <= 0f || metresAcrossNow <= 0f || viewPx <= 0f) return false;
            // A level not at least 1.5 times finer than the base map is refused: with a base of 1
            // m per pixel, level 0.5 passes and level 1 does not.
            if (level * StretchLimit > baseMpp) return false;
            // The base map must also be stretched enough on screen: 2 * baseMpp * viewPx /
            // metresAcrossNow must be above 1.5, or above 1.2 once shown. At 1 m per pixel over
            // 800 px showing 1000 m it is 1.6, which switches on; showing 1500 m gives about 1.07,
            // which is off even when shown.
            return baseMpp * viewPx / metresAcrossNow * 2f > (wasShown ? StretchOff : StretchLimit);
        }

        internal TileGrid(Rect extent, float metresPerPixel, int tilePx = DefaultTilePx)
        {
            Extent = extent;
            MetresPerPixel = metresPerPixel;
            TilePx = tilePx;
            TileMetres = tilePx * metresPerPixel;
            Apron = MapRaster.ReachPixels(metresPerPixel) + 1;	// One more than the raster's reach.
            // The small subtraction keeps a width that is a whole number of tiles, give or take
            // float error, from rounding up to an extra column: 1024 m at 256 m per tile gives 4,
            // not 5. There is always at least one column and one row.
            Columns = Mathf.Max(1, Mathf.CeilToInt(extent.width / TileMetres - 1e-4f));
            Rows = Mathf.Max(1, Mathf.CeilToInt(extent.height / TileMetres - 1e-4f));
        }

        // A raster covering the tile and its apron.
        internal MapRaster NewRaster(TileKey key)
        {
            // The raster is square, TilePx plus an apron on both sides: 256 px with an apron of 5
            // gives 266.
            int span = TilePx + 2 * Apron;
            return new MapRaster(span, span, MetresPerPixel, RasterOrigin(key));
        }

        // The same, over samples already read.
        internal MapRaster NewRaster(TileKey key, byte[] layer, float[] height)
        {
            int span = TilePx + 2 * Apron;
            return new MapRaster(span, span, MetresPerPixel, RasterOrigin(key), layer, height);
        }

        // The world position of the raster's first pixel, the apron before the tile's corner.
        private Vector2 RasterOrigin(TileKey key) =>
            TileRect(key).min - new Vector2(Apron, Apron) * MetresPerPixel;

        // The tile's interior only: the apron is read, not shown.
        internal UnityEngine.Color32[] Crop(UnityEngine.Color32[] rasterOutput)
        {
            int span = TilePx + 2 * Apron;
            // rasterOutput is read as span by span pixels, and each interior row is copied from (y
            // + Apron) * span + Apron: with span 266 and apron 5, row 0 starts at 1335.
            var pixels = new UnityEngine.Color32[TilePx * TilePx];
            for (int y = 0; y < TilePx; y++)
                System.Array.Copy(rasterOutput, (y + Apron) * span + Apron, pixels, y * TilePx, TilePx);
            return pixels;
        }

        // Orders tiles by the distance of their centres from _sortCentre.
        private Vector2 _sortCentre;
        private System.Comparison<TileKey> _byDistance;
        /// <summary>
        /// Squared distances sort in the same order as distances, with no square root.
        /// </summary>
        private int ByDistance(TileKey a, TileKey b)
        {
            var da = TileRect(a).center - _sortCentre;
            var db = TileRect(b).center - _sortCentre;
            return da.sqrMagnitude.CompareTo(db.sqrMagnitude);
        }
    }

    // A bounded collection where the least recently used entry gives way, handed to the
    // release callback.
    internal sealed class TileLru<T>
    {
        /// <summary>
        /// Each key maps to its node in _order, so a hit moves to the front in constant time; the
        /// node also keeps its key, so eviction can remove the dictionary entry.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<
            TileKey, System.Collections.Generic.LinkedListNode<System.ValueTuple<TileKey, T>>> _map =
            new System.Collections.Generic.Dictionary<TileKey, System.Collections.Generic.LinkedListNode<System.ValueTuple<TileKey, T>>>();
        private readonly System.Collections.Generic.LinkedList<System.ValueTuple<TileKey, T>> _order
            = new System.Collections.Generic.LinkedList<System.ValueTuple<TileKey, T>>();
        private readonly int _capacity;
        private readonly System.Action<T> _release;

        internal TileLru(int capacity, System.Action<T> release)
        {
            // A capacity below 1 is raised to 1.
            _capacity = Mathf.Max(1, capacity);
            _release = release;
        }

        internal int Count => _map.Count;

        // The values, most recently used first.
        internal IEnumerable<T> Values
        {
            get
            {
                foreach (var kv in _order)
                    yield return kv.Item2;
            }
        }

        internal bool TryGet(TileKey key, out T value)
        {
            if (_map.TryGetValue(key, out var node))
            {
                // A hit counts as use and moves the entry to the front.
                _order.Remove(node); _order.AddFirst(node);
                value = node.Value.Item2; return true;
            }
            value = default; return false;
        }

        internal void Put(TileKey key, T value)
        {
            if (_map.TryGetValue(key, out var node))
            {
                // Putting a key that is already held releases its old value before storing the new
                // one.
                _order.Remove(node); _map.Remove(key); _release?.Invoke(node.Value.Item2);
            }
            _map[key] = _order.AddFirst(new System.ValueTuple<TileKey, T>(key, value));
            // Evicts from the back until the count is within capacity: with capacity 2 holding A
            // and then B, with B in front, putting C releases A.
            while (_map.Count > _capacity)
            {
                var lru = _order.Last; _order.RemoveLast(); _map.Remove(lru.Value.Item1);
                _release?.Invoke(lru.Value.Item2);
            }
        }

        internal void Clear()
        {
            // Every value is released, most recently used first, before both structures are
            // emptied.
            foreach (var kv in _order) _release?.Invoke(kv.Item2);
            _order.Clear(); _map.Clear();
        }
    }
}
