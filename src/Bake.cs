/*
 * Builds the pixels of one hole's map in stages that a caller resumes frame by frame.
 * BakeJob.Steps first may prepare the raster's sample arrays on a thread-pool worker. It then
 * samples terrain a span of columns at a time on the enumerating thread until the frame budget is
 * spent, and composes the pixels on the worker. Results are copied to public properties only once
 * the worker signals it is done. A job stops early when Cancel is called or its validity check
 * fails; Gone latches that. BakeBuffers supplies reusable arrays, and MipChain builds or refreshes
 * the downsampled levels, using 32-pixel dirty blocks to limit a refresh.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

namespace Minimap;

/// <summary>
/// Builds one hole's map a little each frame, so a new hole does not stall the game. Terrain samples are
/// taken on the main thread within the frame budget; preparing the samples and composing the pixels run
/// on a worker thread while the main thread waits a frame at a time.
/// </summary>
internal sealed class BakeJob
{
    // How often the compose worker stops to check that the job still stands.
    private const int WorkerRowsPerCheck = 16;

    /// <summary>
    /// Stored as given and exposed to the caller; nothing in this class reads it.
    /// </summary>
    internal readonly int Generation;
    internal readonly MapRaster Raster;
    /// <summary>
    /// Returns (layer, height) for a column and row; a layer of 255 marks the cell as not sampled.
    /// When this is null, the job skips sampling and only composes, which is what allows an
    /// in-place recolour.
    /// </summary>
    private readonly Func<int, int, (byte, float)> _sample;
    private readonly MapStyle _style;
    private readonly Vector2[][] _polygons;
    /// <summary>
    /// Optional check polled through Gone; once it returns false, the job cancels itself.
    /// </summary>
    private readonly Func<bool> _stillValid;
    private readonly bool _buildMips;
    private readonly BakeBuffers? _buffers;
    /// <summary>
    /// Volatile because the worker reads it between rows while the main thread may set it.
    /// </summary>
    private volatile bool _cancelled;

    // Results, set by the worker and read by Steps once _workerDone is seen.
    private volatile bool _workerDone;
    /// <summary>
    /// Written only on the worker, and read only after the volatile write of _workerDone in the
    /// worker's finally block. That ordering makes these plain fields visible to the reader.
    /// </summary>
    private Exception? _workerError;
    private Color32[]? _workerOutput;
    private Color32[][]? _workerMips;
    private bool _workerInPlace;
    private int _workerChanged;
    private int _workerScanned;
    private bool[]? _workerBlocks;

    internal BakeJob(int generation, MapRaster raster, Func<int, int, (byte, float)> sample,
        MapStyle style, IReadOnlyList<IReadOnlyList<Vector2>> polygons,
        Func<bool>? stillValid = null, bool buildMips = false, BakeBuffers? buffers = null)
    {
        _stillValid = stillValid;
        Generation = generation;
        Raster = raster;
        _sample = sample;
        _buildMips = buildMips;
        _buffers = buffers;
        // The water surfaces are copied so the caller can keep its own list while this builds.
        _style = style;
        if (style.Pools != null)
            _style.Pools = new List<WaterPool>(style.Pools);
        // Each loop is copied into its own array, and a null loop becomes an empty one. If
        // polygons itself is null, _polygons stays null and Compose draws no boundary.
        if (polygons != null)
        {
            _polygons = new Vector2[polygons.Count][];
            for (int p = 0; p < polygons.Count; p++)
            {
                IReadOnlyList<Vector2> loop = polygons[p];
                var copy = new Vector2[loop != null ? loop.Count : 0];
                for (int i = 0; i < copy.Length; i++) copy[i] = loop[i];
                _polygons[p] = copy;
            }
        }
    }

    internal bool Cancelled => _cancelled;
    internal void Cancel() => _cancelled = true;

    /// <summary>
    /// Becomes true only at the very end of Steps, after a compose that was neither cancelled nor
    /// faulted. The result properties below are meaningful only when it is true.
    /// </summary>
    internal bool Completed { get; private set; }
    internal Exception? Error { get; private set; }
    internal Color32[]? Output { get; private set; }
    internal Color32[][]? Mips { get; private set; }
    internal bool InPlace { get; private set; }
    internal int ChangedPixels { get; private set; }
    internal int ScannedPixels { get; private set; }
    internal bool[]? ChangedBlocks { get; private set; }

    /// <summary>The job is abandoned once it is cancelled or no longer valid.</summary>
    private bool Gone()
    {
        // The short-circuit stops the validity check from being called again once the job is
        // cancelled, so a single false result ends the job for good.
        if (!_cancelled && _stillValid != null && !_stillValid())
            _cancelled = true;
        return _cancelled;
    }

    /// <summary>Yields whenever the frame's budget is spent or a worker step is still running.</summary>
    internal IEnumerable<bool> Steps(Stopwatch budget, float budgetMs)
    {
        if (Gone()) yield break;

        // Skipped when the raster already reports its sample arrays ready.
        if (_sample != null && !Raster.SamplesReady)
        {
            // The raster's sample arrays are made ready on the worker first.
            foreach (bool r in RunOnWorker(Raster.EnsureSamples)) yield return r;
            if (Gone()) yield break;
            if (Error != null) yield break;
        }

        int w = Raster.Width;
        byte[] layers = _sample != null ? Raster.Layer : null;
        float[] heights = _sample != null ? Raster.Height : null;
        bool[] sampled = _sample != null ? Raster.Sampled : null;

        // The _sample test in the loop condition skips the whole sampling pass for a compose-only
        // job.
        for (int y = 0; _sample != null && y < Raster.Rows; y++)
        {
            int x = 0;
            while (x < w)
            {
                if (Gone()) yield break;
                // Resumes the row at column x, whether that is the start of the row or where the
                // last frame stopped. A return of -1 means the sampler threw and Error is already
                // set.
                x = SampleSpan(y, x, w, layers, heights, sampled, budget, budgetMs);
                if (x < 0) yield break;
                // Hand the frame back once the budget is spent.
                if (budget.Elapsed.TotalMilliseconds >= budgetMs) yield return true;
            }
        }

        if (Gone()) yield break;

        foreach (bool r in RunOnWorker(Compose)) yield return r;
        if (Gone()) yield break;
        if (Error != null) yield break;

        // Results are copied across only here, on the enumerating thread, after the worker has
        // finished and the job is still standing.
        Output = _workerOutput;
        Mips = _workerMips;
        InPlace = _workerInPlace;
        ChangedPixels = _workerChanged;
        ScannedPixels = _workerScanned;
        ChangedBlocks = _workerBlocks;
        Completed = true;
    }

    /// <summary>
    /// Samples along the row until its end or until the budget is spent (checked every 16 columns),
    /// returning the next column still to do, or -1 if it faulted.
    /// </summary>
    private int SampleSpan(int y, int x, int w, byte[] layers, float[] heights, bool[] sampled,
        Stopwatch budget, float budgetMs)
    {
        try
        {
            while (x < w)
            {
                (byte layer, float height) = _sample!(x, y);
                // Row-major index into the raster's arrays.
                int i = y * w + x;
                layers[i] = layer;
                heights[i] = height;
                sampled[i] = layer != 255;
                x++;
                // The budget is read only when x reaches a multiple of 16, so a span can overrun
                // by up to 15 samples. For example, if time runs out while sampling column 37, the
                // loop continues to x = 48 and returns 48.
                if ((x & 15) == 0 && budget.Elapsed.TotalMilliseconds >= budgetMs) break;
            }
            return x;
        }
        catch (Exception e)
        {
            Error = e;
            return -1;
        }
    }

    private IEnumerable<bool> RunOnWorker(Action work)
    {
        // Reset before queueing, because the same job runs two worker steps in turn.
        _workerDone = false;
        _workerError = null;
        // The raster is marked busy while the worker has it.
        Raster.SetBusy(true);
        // If the job is already cancelled, the work is skipped, but the finally block still clears
        // the busy mark and signals done.
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try { if (!_cancelled) work(); }
            catch (Exception e) { _workerError = e; }
            finally { Raster.SetBusy(false); _workerDone = true; }
        });
        // Polls once per resume. If the job is abandoned mid-way, this stops waiting, while the
        // worker runs to its end and the raster stays busy until its finally block runs.
        while (!_workerDone)
        {
            if (Gone()) yield break;
            yield return true;
        }
        if (_workerError != null) Error = _workerError;
    }

    private void Compose()
    {
        int n = Raster.Width * Raster.Rows;

        // Recolouring in place: the new pixels and mip levels are written into the buffers handed over.
        Color32[]? incoming = _buffers?.Output;
        // The in-place path needs a compose-only job, a handed-over buffer exactly the raster's
        // size, and the raster's own agreement that it can recolour that buffer.
        if (_sample == null && incoming != null && incoming.Length == n
            && Raster.CanRecolourInPlace(_style, incoming))
        {
            // A negative count means the cancel callback fired part-way, so no results are
            // published.
            int changed = Raster.RecolourInPlace(_style, incoming, () => _cancelled);
            if (changed < 0) return; // cancelled
            Color32[][]? mips = null;
            if (_buildMips)
            {
                Color32[][]? reuse = _buffers?.Mips;
                // A chain whose level sizes match is refreshed only where blocks are marked dirty.
                // Otherwise the whole chain is rebuilt, reusing any level arrays whose lengths
                // match.
                if (MipChain.Fits(reuse, Raster.Width, Raster.Rows))
                    MipChain.Update(reuse!, incoming, Raster.Width, Raster.Rows, Raster.DirtyBlocks);
                else
                    reuse = MipChain.Build(incoming, Raster.Width, Raster.Rows, reuse);
                mips = reuse;
            }
            // Hand the dirty marks over and clear them, so the next change re-marks exactly
            // what it touches.
            if (Raster.DirtyBlocks != null)
            {
                // The marks are cloned before they are cleared, so ChangedBlocks keeps this
                // change's marks while the raster starts again from empty.
                _workerBlocks = (bool[])Raster.DirtyBlocks.Clone();
                Array.Clear(Raster.DirtyBlocks, 0, Raster.DirtyBlocks.Length);
            }
            _workerOutput = incoming;
            _workerMips = mips;
            _workerInPlace = true;
            _workerChanged = changed;
            _workerScanned = Raster.LastScanned;
            return;
        }

        // The boundary is drawn afresh from the polygons.
        Raster.ClearBoundary();
        if (_polygons != null)
            foreach (Vector2[] loop in _polygons)
                Raster.DrawBoundary(loop);

        // The spare buffer is used only when its length matches; otherwise a new array is
        // allocated.
        Color32[] output = _buffers?.Output != null && _buffers.Output.Length == n
            ? _buffers.Output : new Color32[n];
        // The loop is stepped every WorkerRowsPerCheck rows, so a cancel is noticed within that
        // many rows.
        foreach (bool _ in Raster.ComposeSteps(_style, output, WorkerRowsPerCheck))
        {
            if (_cancelled) return;
        }
        Color32[][]? fresh = null;
        // The full path leaves InPlace false, ChangedPixels and ScannedPixels at 0, and
        // ChangedBlocks null.
        if (_buildMips)
            fresh = MipChain.Build(output, Raster.Width, Raster.Rows, _buffers?.Mips);
        _workerOutput = output;
        _workerMips = fresh;
    }
}

/// <summary>Spare pixel buffers to build into, so building one does not allocate.</summary>
internal sealed class BakeBuffers
{
    /// <summary>
    /// Both arrays are checked for size before use: Output against the pixel count, and Mips level
    /// by level in MipChain.
    /// </summary>
    internal readonly Color32[] Output;
    internal readonly Color32[][] Mips;
    internal BakeBuffers(Color32[] output, Color32[][] mips)
    {
        Output = output;
        Mips = mips;
    }
}

/// <summary>
/// The smaller versions of a map, each level averaging the 2x2 blocks of the one before.
/// Level 0 is never made: it is the map itself. Each level is half the one before (rounded down, at least 1), down to 1x1.
/// </summary>
internal static class MipChain
{
    /// <summary>
    /// A shift of 5 makes the dirty blocks 32 by 32 pixels.
    /// </summary>
    private const int BlockShift = 5;

    /// <summary>
    /// Because + binds tighter than &gt;&gt;, this is (size + 31) &gt;&gt; 5, which is a ceiling
    /// division. For example, 100 gives 131 &gt;&gt; 5 = 4 blocks.
    /// </summary>
    internal static int BlocksAcross(int size) => size + 32 - 1 >> BlockShift;

    /// <summary>
    /// Marks every 32px block the rectangle of pixel columns/rows touches in the dirty map.
    /// </summary>
    internal static void MarkDirty(bool[] blocks, int width, int x0, int y0, int x1, int y1)
    {
        // The rectangle is inclusive, and only its low ends are clamped, so x1 and y1 must lie
        // inside the map. For example, x0 = 30 and x1 = 40 mark block columns 0 and 1.
        int blocksAcross = BlocksAcross(width);
        for (int by = Math.Max(0, y0) >> BlockShift; by <= y1 >> BlockShift; by++)
            for (int bx = Math.Max(0, x0) >> BlockShift; bx <= x1 >> BlockShift; bx++)
                blocks[by * blocksAcross + bx] = true;
    }

    /// <summary>Whether the sizes of these levels match the chain of this base, so it can be updated rather than rebuilt.</summary>
    internal static bool Fits(Color32[][]? levels, int width, int height)
    {
        if (levels == null) return false;
        int w = width, h = height, i = 0;
        // Walks the same sizes Build makes. For example, 5x3 gives 2x1 and then 1x1, so exactly
        // two levels of lengths 2 and 1 fit.
        while (w > 1 || h > 1)
        {
            w = Math.Max(1, w >> 1);
            h = Math.Max(1, h >> 1);
            if (i >= levels.Length || levels[i] == null || levels[i].Length != w * h) return false;
            i++;
        }
        return i == levels.Length;
    }

    /// <summary>
    /// Refreshes the chain so it holds Build(pixels), averaging again at each level only the pixels
    /// that the marked 32px blocks of the base cover.
    /// </summary>
    /// <param name="levels">The chain to update in place (the base level is <paramref name="pixels"/> itself).</param>
    internal static void Update(Color32[][] levels, Color32[] pixels, int width, int height, bool[] blocks)
    {
        int baseBlocksAcross = BlocksAcross(width);
        int baseBlocksDown = BlocksAcross(height);
        Color32[] prev = pixels;
        int w = width, h = height;
        const int bs = 1 << BlockShift;
        // Levels are refreshed from largest to smallest, so each level reads a parent that was
        // already updated on the previous pass.
        for (int i = 0; i < levels.Length; i++)
        {
            int nw = Math.Max(1, w >> 1), nh = Math.Max(1, h >> 1);
            int shift = i + 1;
            Color32[] cur = levels[i];
            for (int rb = 0; rb < baseBlocksDown; rb++)
                for (int cb = 0; cb < baseBlocksAcross; cb++)
                {
                    if (!blocks[rb * baseBlocksAcross + cb]) continue;
                    // The pixels of this level that the marked base block covers.
                    int x0 = cb * bs >> shift;
                    int x1 = Math.Min(nw - 1, (cb * bs + bs - 1) >> shift);
                    int y0 = rb * bs >> shift;
                    int y1 = Math.Min(nh - 1, (rb * bs + bs - 1) >> shift);
                    for (int dy = y0; dy <= y1; dy++)
                    {
                        // Sources are clamped in the same way as in Build, so both paths give
                        // identical pixels.
                        int sy0 = Math.Min(dy * 2, h - 1), sy1 = Math.Min(dy * 2 + 1, h - 1);
                        for (int dx = x0; dx <= x1; dx++)
                        {
                            int sx0 = Math.Min(dx * 2, w - 1), sx1 = Math.Min(dx * 2 + 1, w - 1);
                            Color32 a = prev[sy0 * w + sx0], b = prev[sy0 * w + sx1];
                            Color32 c = prev[sy1 * w + sx0], d = prev[sy1 * w + sx1];
                            cur[dy * nw + dx] = new Color32(
                                (byte)((a.r + b.r + c.r + d.r + 2) >> 2),
                                (byte)((a.g + b.g + c.g + d.g + 2) >> 2),
                                (byte)((a.b + b.b + c.b + d.b + 2) >> 2),
                                (byte)((a.a + b.a + c.a + d.a + 2) >> 2));
                        }
                    }
                }
            prev = cur;
            w = nw;
            h = nh;
        }
    }

    /// <summary>The whole chain for a base picture of <paramref name="width"/> by <paramref name="height"/> pixels.</summary>
    /// <param name="reuse">
    /// An already-built chain of the same sizes to write into instead of new arrays: each level is fully
    /// overwritten, so a pooled texture rebuilds without allocating.
    /// </param>
    internal static Color32[][] Build(Color32[] pixels, int width, int height, Color32[][]? reuse = null)
    {
        var levels = new List<Color32[]>();
        Color32[] prev = pixels; // each level reads the one before, starting at the map itself
        int w = width, h = height;
        while (w > 1 || h > 1)
        {
            int nw = Math.Max(1, w >> 1), nh = Math.Max(1, h >> 1);
            int li = levels.Count;
            // Each level is reused only if its length matches and is allocated fresh otherwise, so
            // a partly fitting chain still saves the arrays that match.
            Color32[] cur = reuse != null && li < reuse.Length && reuse[li] != null && reuse[li].Length == nw * nh
                ? reuse[li] : new Color32[nw * nh];
            for (int y = 0; y < nh; y++)
            {
                // Clamped, so a side of one pixel reads that pixel twice.
                int sy0 = Math.Min(y * 2, h - 1), sy1 = Math.Min(y * 2 + 1, h - 1);
                for (int x = 0; x < nw; x++)
                {
                    int sx0 = Math.Min(x * 2, w - 1), sx1 = Math.Min(x * 2 + 1, w - 1);
                    Color32 a = prev[sy0 * w + sx0], b = prev[sy0 * w + sx1];
                    Color32 c = prev[sy1 * w + sx0], d = prev[sy1 * w + sx1];
                    cur[y * nw + x] = new Color32(
                        (byte)((a.r + b.r + c.r + d.r + 2) >> 2),
                        (byte)((a.g + b.g + c.g + d.g + 2) >> 2),
                        (byte)((a.b + b.b + c.b + d.b + 2) >> 2),
                        (byte)((a.a + b.a + c.a + d.a + 2) >> 2));
                }
            }
            levels.Add(cur);
            prev = cur;
            w = nw;
            h = nh;
        }
        return levels.ToArray();
    }
}
