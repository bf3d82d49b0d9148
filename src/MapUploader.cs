/*
 * Moves a map picture and its mip chain to a GPU render texture over several frames. Begin stores
 * the source arrays, picks the target and queues bands from UploadPlan. The target is the texture
 * already shown when ReuseShown allows it, and a fresh one otherwise. Each Step takes one packed
 * batch off the queue, writes it into a staging texture and copies every piece to its level of the
 * target. The caller keeps calling Step while Busy and then takes the texture with TakeFinished;
 * Cancel or a new Begin drops the queue. A failed step turns Usable off for every instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace Minimap
{
    // The map texture goes up to the GPU in pieces. Each step packs a batch of bands from the
    // source pixels and their mips into a staging texture and copies them into the target, so
    // no single frame carries the whole upload.
    internal sealed class MapUploader
    {
        internal bool Busy => _queue.Count > 0;
        internal RenderTexture Target => _target;
        internal bool IntoShown => _intoShown;

        // Whether the texture already on screen can take this upload in place: created, and of
        // the same size and mip count. Kept pure so it can be checked on its own.
        internal static bool ReuseShown(bool created, int shownWidth, int shownHeight, int shownLevels, int width, int height)
        {
            // The shown texture must have exactly the mip count a new target would get, because
            // bands are copied to each mip level by its number; a shown texture of the right size
            // but another mip count forces a new target.
            return created && shownWidth == width && shownHeight == height && shownLevels == UploadPlan.Levels(width, height);
        }

        /// <summary>
        /// Evaluated once, when the class is first used; Step sets it to false after any failure,
        /// and nothing here sets it back.
        /// </summary>
        internal static bool Usable { get; private set; } = Supported();
        /// <summary>
        /// Staging textures are always this wide, and their pixels are addressed as row times
        /// AtlasWidth plus column.
        /// </summary>
        internal const int AtlasWidth = 1024;
        internal const int AtlasMaxRows = 1024;

        // A staging texture, its pixels, and the frame it was last written in.
        private sealed class Staging { public Texture2D Texture; public Color32[] Data; public int LastFrame = -10; }
        private readonly Queue<UploadBand> _queue = new Queue<UploadBand>();
        private readonly List<Staging> _staging = new List<Staging>();
        /// <summary>
        /// _pixels is level 0 and _mips[i] is level i + 1; both are only read here, and are dropped
        /// on Cancel or TakeFinished.
        /// </summary>
        private Color32[] _pixels;
        private Color32[][] _mips;
        private int _width, _height;
        private RenderTexture _target;
        /// <summary>
        /// True when _target is the caller's shown texture; such a target is never destroyed here.
        /// </summary>
        private bool _intoShown;
        private int _frames;
        private double _worstMs;
        private bool _report;

        /// <summary>
        /// Graphics.CopyTexture is used from a Texture2D into a RenderTexture, so all three
        /// abilities are required. Any exception thrown while asking counts as unsupported.
        /// </summary>
        private static bool Supported()
        {
            try
            {
                var flags = SystemInfo.copyTextureSupport;
                return (flags & CopyTextureSupport.Basic) != 0
                    && (flags & CopyTextureSupport.DifferentTypes) != 0
                    && (flags & CopyTextureSupport.TextureToRT) != 0;
            }
            catch (Exception) { return false; }
        }

        // Begin uploading a pyramid, one packed batch every step. When 'into' is the texture
        // of the map already on screen and fits this upload, only the dirty bands are redrawn
        // into it; otherwise a new target is made and the whole picture goes up behind the
        // one already showing.
        internal void Begin(Color32[] pixels, Color32[][] mips, int width, int height,
                          RenderTexture into, bool[] dirty)
        {
            // Cancel runs first, so an earlier unfinished target is freed and its bands are not
            // mixed with these.
            Cancel();
            _pixels = pixels; _mips = mips; _width = width; _height = height;
            bool reuse = into != null && into.IsCreated()
                && ReuseShown(into.IsCreated(), into.width, into.height, into.mipmapCount, width, height);
            _intoShown = reuse;
            _target = reuse ? into : NewTarget(width, height);
            // With reuse, dirty selects the bands to redraw. Without reuse the new target starts
            // empty, so null is passed instead.
            foreach (var band in UploadPlan.Bands(width, height, reuse ? dirty : null))
                _queue.Enqueue(band);
            // A summary is logged when the target is new or no dirty list was given; redraws of
            // dirty bands in place stay quiet.
            _frames = 0; _worstMs = 0; _report = !reuse || dirty == null;
        }

        // Upload the next batch from the queue. False on failure, after which uploading in
        // pieces is turned off.
        internal bool Step()
        {
            // An empty queue counts as success, so callers may call Step every frame.
            if (_queue.Count == 0) return true;
            try
            {
                long start = System.Diagnostics.Stopwatch.GetTimestamp();
                int rows;
                // TakePacked draws the next batch from the queue, bounded by the atlas width and
                // row limit, and reports the rows it used in rows.
                CopyBatch(UploadPlan.TakePacked(_queue, AtlasWidth, AtlasMaxRows, out rows), rows);
                // Timestamp ticks become milliseconds: 50,000 ticks at a frequency of 10,000,000
                // per second is 5 ms.
                double ms = (System.Diagnostics.Stopwatch.GetTimestamp() - start) * 1000.0
                    / System.Diagnostics.Stopwatch.Frequency;
                _frames++; _worstMs = Math.Max(_worstMs, ms);
                if (_queue.Count == 0 && _report)
                    Hitches.Log($"Map uploaded ({_width}x{_height}) in {_frames} frames, {_worstMs:0.0} ms at most in one ({_staging.Count} staging textures).");
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Uploading the map in pieces failed ({e.Message}); uploading it whole from now on.");
                // Cancel also frees a target made here, so nothing half uploaded is kept; a reused
                // shown texture stays.
                Usable = false; Cancel();
                return false;
            }
        }

        // Drops the queued work and frees the target this made, unless it is the one showing.
        internal void Cancel()
        {
            _queue.Clear();
            // A target made here is still not destroyed when it is the one MapBuilder.Current
            // refers to.
            if (_target != null && !_intoShown && _target != MapBuilder.Current) UnityEngine.Object.Destroy(_target);
            _target = null; _intoShown = false; _pixels = null; _mips = null;
        }

        /// <summary>
        /// Hands the target to the caller, who owns it from then on; clearing _target keeps a later
        /// Cancel from destroying it.
        /// </summary>
        internal RenderTexture TakeFinished() { var t = _target; _target = null; _intoShown = false; _pixels = null; _mips = null; return t; }

        private static RenderTexture NewTarget(int width, int height)
        {
            // Mips are filled by the uploaded bands, so automatic generation is off and the level
            // count comes from the same UploadPlan.Levels that ReuseShown checks.
            var t = new RenderTexture(new RenderTextureDescriptor(width, height, GraphicsFormat.R8G8B8A8_SRGB, 0)
            {
                useMipMap = true, autoGenerateMips = false, mipCount = UploadPlan.Levels(width, height),
                msaaSamples = 1,
            });
            t.filterMode = FilterMode.Trilinear; t.wrapMode = TextureWrapMode.Clamp;
            t.anisoLevel = 1; t.mipMapBias = -0.25f;
            t.hideFlags = HideFlags.HideAndDontSave; t.name = "Minimap map";
            t.Create();
            return t;
        }

        // Packs the pieces into one staging texture, uploads it once, then copies each piece
        // into its place on the target's mip level.
        private void CopyBatch(List<UploadPiece> pieces, int rows)
        {
            // An empty batch needs neither a staging texture nor any copy.
            if (pieces.Count == 0) return;
            // AtlasRows turns the rows used into a staging height, and AtlasFor matches staging
            // textures by that height.
            var staging = AtlasFor(UploadPlan.AtlasRows(rows));
            foreach (var piece in pieces)
            {
                var band = piece.Band;
                // Level 0 comes from the full picture and level n from _mips[n - 1]. Rows are
                // copied one at a time because the source width and AtlasWidth differ.
                var src = band.Level == 0 ? _pixels : _mips[band.Level - 1];
                int srcW = UploadPlan.LevelSize(_width, band.Level);
                for (int row = 0; row < band.Height; row++)
                    Array.Copy(src, (band.Y + row) * srcW + band.X, staging.Data, (piece.AtlasY + row) * AtlasWidth + piece.AtlasX, band.Width);
            }
            // One upload of the whole staging texture before any copy. Apply neither builds mips
            // nor drops the CPU copy, so Data can be written again for a later batch.
            staging.Texture.SetPixelData(staging.Data, 0); staging.Texture.Apply(false, false);
            foreach (var p in pieces)
                Graphics.CopyTexture(staging.Texture, 0, 0, p.AtlasX, p.AtlasY, p.Band.Width, p.Band.Height,
                    _target, 0, p.Band.Level, p.Band.X, p.Band.Y);
        }

        // A staging texture of the given height that has not been written in the last two
        // frames, or a new one.
        private Staging AtlasFor(int height)
        {
            // A staging texture is reused only when its height matches and it was last written
            // three or more frames ago: at frame 100, LastFrame 97 qualifies and 98 does not.
            int frame = UnityEngine.Time.frameCount;
            foreach (var s in _staging)
            {
                if (s.Texture != null && s.Texture.height == height && s.LastFrame < frame - 2)
                { s.LastFrame = frame; return s; }
            }
            // When none is free a new one is made and kept, so the list grows to as many textures
            // of each height as are busy at once.
            var fresh = new Staging { Texture = new Texture2D(AtlasWidth, height, GraphicsFormat.R8G8B8A8_SRGB, TextureCreationFlags.None) { hideFlags = HideFlags.HideAndDontSave }, Data = new Color32[AtlasWidth * height], LastFrame = frame };
            _staging.Add(fresh);
            return fresh;
        }

        /// <summary>
        /// Destroys every staging texture; a later Step makes new ones on demand.
        /// </summary>
        internal void ReleaseStaging()
        {
            foreach (var s in _staging)
                if (s.Texture != null) UnityEngine.Object.Destroy(s.Texture);
            _staging.Clear();
        }
    }
}
