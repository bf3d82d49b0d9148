/*
 * Keeps one map texture in step with the current hole. Tick runs once per frame: it starts a load
 * or build once the hole is ready, moves that work forward, and reacts to water changes. A map
 * comes either from a saved file or from a BakeJob whose steps run a slice per frame. A saved file
 * is read on a worker, and on the main thread if that read fails. The raster a build leaves behind
 * is kept, so a water change only recolours it. Show uploads finished pixels in slices through
 * MapUploader or fills a Texture2D at once, and ReplaceCurrent swaps them in.
 */
using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;

namespace Minimap
{
    /// <summary>
    /// Owns the single map texture the widget draws. It builds the texture, or reads a saved copy, once the
    /// hole is ready, and recolours it when the water level changes.
    /// </summary>
    internal static class MapBuilder
    {
        /// <summary>
        /// Shifted above the three option bits in StyleKey, where it gives a base of 4 &lt;&lt; 3 =
        /// 32.
        /// </summary>
        private const int StyleVersion = 4;

        internal static Texture Current { get; private set; }
        internal static Rect CurrentWorldRect { get; private set; }
        /// <summary>
        /// True while a build or recolour job or a saved-file read is under way; Dump uses this to
        /// tell an unfinished map from no map at all.
        /// </summary>
        internal static bool Building { get { return _job != null || _load != null; } }

        /// <summary>
        /// Restarted before every job step in Tick and handed to the job's steps together with the
        /// per-frame budget setting.
        /// </summary>
        private static readonly Stopwatch Budget = new Stopwatch();
        /// <summary>
        /// Restarted when a job starts, so it times the whole job across frames for the log and the
        /// recolour stats.
        /// </summary>
        private static readonly Stopwatch Total = new Stopwatch();
        private static readonly RecolourStats Recolours = new RecolourStats();

        /// <summary>
        /// Set together with _steps in StartJob and cleared together with it in CancelJob and
        /// Finish.
        /// </summary>
        private static BakeJob _job;
        private static System.Collections.Generic.IEnumerator<bool> _steps;
        /// <summary>
        /// The running job's cache key; it is null for a recolour, which is what leaves
        /// _saveWhenDone false.
        /// </summary>
        private static string _key;
        private static bool _saveWhenDone;

        /// <summary>
        /// Set on a hole change when a hole exists and cleared once Tick starts a load or build, so
        /// each hole asks only once.
        /// </summary>
        private static bool _wanted;

        // Water doesn't touch the terrain, so a different water level wants the same raster coloured differently.
        private static MapRaster _lastRaster;
        /// <summary>
        /// A raster counts only when this matches the hole's current generation; -1 marks that
        /// there is none.
        /// </summary>
        private static int _lastRasterGeneration = -1;
        /// <summary>
        /// Set by a water change, or by a loaded raster that was coloured for other water; Tick
        /// clears it when it acts.
        /// </summary>
        private static bool _recolourWanted;

        /// <summary>
        /// The pixel and mip buffers of the last recolour. The next recolour reuses them instead of allocating a
        /// new pair. A fresh build clears them.
        /// </summary>
        private static BakeBuffers _spare;

        /// <summary>
        /// The map the current hole asked for. LoadOrBake fills it in, and the load, build and
        /// sample-saving steps read it back.
        /// </summary>
        private struct PendingMap
        {
            /// <summary>
            /// Generation ties the request to the hole it was made for, so a later hole change
            /// makes it stale.
            /// </summary>
            internal int Width, Height, Generation;
            internal float MetresPerPixel;
            internal Vector2 Origin;
            internal Rect Rect;
            internal MapStyle Style;
            internal string Key;

            // The water the raster was coloured for, saved with its samples so a later visit can tell whether
            // the saved map needs recolouring.
            internal float BakedWater;
            /// <summary>
            /// Kept next to BakedWater so a loaded raster is compared against the pools as well as
            /// the height.
            /// </summary>
            internal int BakedPoolsKey;
        }

        private static PendingMap _pending;

        /// <summary>
        /// Whether the water has moved on this hole. The raster's samples are saved only after that happens.
        /// </summary>
        private static bool _waterMoved;

        /// <summary>
        /// Keeps the samples to one write per hole; it is also set when a loaded map already
        /// brought its samples with it.
        /// </summary>
        private static bool _samplesSaved;
        /// <summary>
        /// The scene the recolour stats belong to, read when they are logged and reset.
        /// </summary>
        private static string _statsScene;

        // A map going up to the GPU in slices, one per frame, and what was last handed to be shown.
        private static Rect _uploadRect;
        /// <summary>
        /// Kept so a lost render texture, a failed sliced upload or Dump can use the pixels again;
        /// null when the shown texture came straight from a file.
        /// </summary>
        private static Color32[] _shownPixels;
        private static Color32[][] _shownMips;
        private static int _shownWidth, _shownHeight;

        private static readonly MapUploader Uploader = new MapUploader();

        // A saved copy being read on another thread. There is at most one at a time.
        private static MapLoad _load;

        // Set once a worker-thread read has failed in the runtime. Saved maps are then read on the main thread
        // for the rest of the run.
        private static bool _loadOnMainThread;

        /// <summary>
        /// Shutdown removes the same two handlers.
        /// </summary>
        internal static void Init()
        {
            HoleContext.Changed += OnHoleChanged;
            HoleContext.WaterChanged += OnWaterChanged;
        }

        internal static void Shutdown()
        {
            HoleContext.Changed -= OnHoleChanged;
            HoleContext.WaterChanged -= OnWaterChanged;
            // The job and the upload are stopped before ReplaceCurrent destroys the texture they
            // may write into; the uploader's staging is released last.
            LogRecolours();
            CancelJob();
            Uploader.Cancel();
            ReplaceCurrent(null, new Rect());
            Uploader.ReleaseStaging();
        }

        private static void OnHoleChanged()
        {
            // Everything tied to the old hole is dropped before the new one asks for its map.
            LogRecolours();
            CancelJob();
            Uploader.Cancel();
            ReplaceCurrent(null, new Rect());
            _lastRaster = null;
            _lastRasterGeneration = -1;
            _recolourWanted = false;
            _spare = null;
            // Drops the pending read without stopping it; its result is never collected, because
            // only FinishLoad reads _load.
            _load = null;
            _waterMoved = false;
            _samplesSaved = false;
            // A new map is asked for only when a hole exists, and Tick also waits for ReadyToStart
            // before acting on it.
            _wanted = HoleContext.Hole != null;
        }

        /// <summary>
        /// _waterMoved stays set for the rest of the hole, while _recolourWanted is cleared once it
        /// has been acted on.
        /// </summary>
        private static void OnWaterChanged() { _recolourWanted = true; _waterMoved = true; }


        /// <summary>
        /// What to do about a water change. While a job runs or the raster is busy, it waits. With a raster, the
        /// map is recoloured. Without a raster but with a saved map, the map is rebuilt. With neither, it waits.
        /// </summary>
        internal static WaterResponse WaterAction(bool wanted, bool jobRunning, bool rasterBusy, bool haveRaster, bool haveMap)
        {
            // The order of the checks matters. For example, with a raster that is busy the answer
            // is Wait; with no raster but a map loaded from a file without samples it is Rebuild.
            // Tick only asks when no job exists, so it always passes jobRunning as false.
            if (!wanted) return WaterResponse.None;
            if (jobRunning) return WaterResponse.Wait;
            if (haveRaster) return rasterBusy ? WaterResponse.Wait : WaterResponse.Recolour;
            if (!haveMap) return WaterResponse.Wait;
            return WaterResponse.Rebuild;
        }


        /// <summary>
        /// Colours the raster already built under the current water. The terrain is not sampled again.
        /// </summary>
        private static void Recolour()
        {
            // Cleared first, so a water change that arrives while the job runs asks again
            // afterwards.
            _recolourWanted = false;
            int generation = HoleContext.Generation;
            // No sampler and no cache key are passed, so Finish treats the result as a recolour:
            // nothing is saved and its buffers become the next spare.
            StartJob(new BakeJob(generation, _lastRaster, null, CurrentStyle(), HoleContext.Polygons,
                () => StillValid(generation), true, _spare), null);
            // Cleared so the same buffers are never handed to two jobs.
            _spare = null;
        }


        internal static void Tick()
        {
            // Applied here, between runs, so files aren't deleted under a read or a write still in progress.
            if (Settings.ClearMapCache.Value)
            {
                MapCache.Clear();
                Settings.ClearMapCache.Value = false;
            }

            // Nothing else runs while an upload is under way, so a new map can't start over a
            // half-finished one.
            if (Uploader.Busy) { StepUpload(); return; }

            // A render texture whose GPU contents were lost is uploaded again from the pixels last shown.
            var rt = Current as UnityEngine.RenderTexture;
            // A texture read from a file has no pixel copy, so only a lost render texture with
            // pixels kept can be restored this way.
            if (rt != null && !rt.IsCreated() && _shownPixels != null)
            {
                Plugin.Log.LogInfo("The map's GPU copy was lost (graphics reset?); uploading it again.");
                Show(_shownPixels, _shownMips, _shownWidth, _shownHeight, CurrentWorldRect, null);
                return;
            }

            if (_wanted && ReadyToStart())
            {
                _wanted = false;
                // This may start a read or a job; a job gets its first step later in this same
                // call.
                LoadOrBake();
            }

            if (_load != null)
            {
                // Polled every frame until the worker reports that it is done.
                FinishLoad();
                return;
            }

            if (_job == null)
            {
                // A raster left from an earlier hole doesn't count, even while the field still
                // holds it.
                bool haveRaster = _lastRaster != null && _lastRasterGeneration == HoleContext.Generation;

                // A map read from a file saved without samples has no raster. To follow the water, it is built
                // again.
                bool haveMap = Current != null && _pending.Generation == HoleContext.Generation && _pending.Key != null;
                // Busy is read only when there is a raster, so a null raster is never touched.
                switch (WaterAction(_recolourWanted, false, haveRaster && _lastRaster.Busy, haveRaster, haveMap))
                {
                    case WaterResponse.Recolour:
                        Recolour();
                        break;

                    case WaterResponse.Rebuild:
                        _recolourWanted = false;
                        Plugin.Log.LogInfo("The water level moved on " + HoleContext.SceneName + ": rebuilding its saved map to follow it.");
                        // Bake samples the terrain again under the current style and passes the
                        // key, so the saved file is overwritten.
                        Bake(CurrentStyle());
                        break;
                }
                return;
            }

            // A job for a hole that has gone or lost its terrain is stopped. Leaving _job set would block every
            // later request.
            if (_job.Generation != HoleContext.Generation || HoleContext.Hole == null || TerrainManager.TerrainSize == Vector2.zero)
            {
                CancelJob();
                return;
            }

            // The stopwatch handed to the steps is restarted, so whatever the job reads from it
            // counts from this frame's step.
            Budget.Restart();
            if (_steps.MoveNext()) return;
            // The enumerator has ended, so the job is collected.
            Finish();
        }


        /// <summary>
        /// Missing terrain data counts as not ready rather than as an error, so the map starts once the data
        /// arrives.
        /// </summary>
        private static bool ReadyToStart()
        {
            if (HoleContext.Hole == null || !HoleContext.BoundsReady) return false;
            if (TerrainManager.TerrainSize == Vector2.zero) return false;
            // On a course the map waits until the match has started; the driving range has no such
            // wait.
            return SingletonBehaviour<DrivingRangeManager>.HasInstance || CourseManager.MatchState >= MatchState.Match;
        }


        // Everything that decides how the map is coloured: the water and the drawing options.
        internal static MapStyle CurrentStyle()
        {
            // Read fresh on every call, so a job started later picks up settings changed in
            // between.
            return new MapStyle
            {
                WaterHeight = HoleContext.WaterHeight,
                WaterType = HoleContext.WaterType,
                Pools = HoleContext.Pools,
                Hillshade = Settings.Hillshade.Value,
                Boundary = Settings.ShowBoundary.Value,
                Night = HoleContext.IsNight
            };
        }

        // The style's part of a cache file's name. A version sits above the three option bits, so a change to
        // how maps are drawn leaves older files unused.
        internal static int StyleKey(MapStyle s)
        {
            // Example: with hillshade and night on and the boundary off, the key is 32 + 1 + 0 + 4
            // = 37.
            return (StyleVersion << 3) + (s.Hillshade ? 1 : 0) + (s.Boundary ? 2 : 0) + (s.Night ? 4 : 0);
        }

        private static void LoadOrBake()
        {
            // The map covers the hole's bounds, rounded up to whole pixels.
            Rect bounds = HoleContext.BoundsWorld;
            // ForScreen works out the size from the screen height, unless the override is above
            // zero.
            float mpp = MapDetail.ForScreen(Settings.MapDetailOverride.Value, Screen.height);

            // The side limit applies whether the metres-per-pixel came from the screen's height or from the
            // override.
            mpp = MapDetail.FitSide(Mathf.Max(bounds.width, bounds.height), mpp);

            // Example: 300 m at 0.35 m per pixel is 857.1, rounded up to 858. Zero-width bounds
            // still give one pixel.
            int mapWidth = Mathf.Max(1, Mathf.CeilToInt(bounds.width / mpp));
            int mapHeight = Mathf.Max(1, Mathf.CeilToInt(bounds.height / mpp));

            MapStyle style = CurrentStyle();
            // Rect is widened to whole pixels, so 858 × 0.35 = 300.3 m for 300 m of bounds. The
            // key ties the file to the scene, game version, cup position, cell size and style, so
            // a change to any of them misses the cache.
            _pending = new PendingMap
            {
                Width = mapWidth,
                Height = mapHeight,
                MetresPerPixel = mpp,
                Origin = bounds.min,
                Rect = new Rect(bounds.xMin, bounds.yMin, mapWidth * mpp, mapHeight * mpp),
                Style = style,
                BakedWater = style.WaterHeight,
                BakedPoolsKey = HoleContext.PoolsKey,
                Key = MapCache.Key(HoleContext.SceneName, Application.version, HoleContext.Cup, mpp, StyleKey(style)),
                Generation = HoleContext.Generation
            };

            string mapPath = MapCache.MapPath(_pending.Key);
            // With no file there is nothing to read, so the map is built at once.
            if (!File.Exists(mapPath))
            {
                Bake(style);
                return;
            }

            if (!_loadOnMainThread)
            {
                // Read on a worker thread, so the game keeps running while the file loads.
                _load = MapLoad.Start(mapPath, mapWidth, mapHeight, mpp, bounds.min);
                return;
            }

            LoadOnMainThread();
        }


        /// <summary>
        /// Takes the saved copy once its read has finished. If the file is missing, the map is built. If the
        /// read failed on the worker, the file is read again on the main thread.
        /// </summary>
        private static void FinishLoad()
        {
            // Copied to a local because _load is cleared before the result is used.
            MapLoad load = _load;
            if (!load.Done) return;
            _load = null;

            // The read is still collected so _load clears, but its result is dropped.
            if (_pending.Generation != HoleContext.Generation) return; // a different hole asked in the meantime

            // Pixels are present when the worker decoded the file.
            if (load.Pixels != null)
            {
                Show(load.Pixels, load.Mips, load.Width, load.Height, _pending.Rect, null);
                if (load.Raster != null)
                {
                    _lastRaster = load.Raster;
                    _lastRasterGeneration = _pending.Generation;
                    _samplesSaved = true;

                    // The samples note the water they were coloured for. If that differs from the water now,
                    // the map is recoloured.
                    _pending.BakedWater = load.SavedWater.Value;
                    _pending.BakedPoolsKey = load.SavedPoolsKey;
                    // Example: samples saved at a water height of 10.00, with the water now at
                    // 10.02, differ by 0.02, which is above 0.01, so a recolour is queued. A
                    // different pools key alone also queues one.
                    if (Mathf.Abs(load.SavedWater.Value - HoleContext.WaterHeight) > 0.01f || load.SavedPoolsKey != HoleContext.PoolsKey)
                        _recolourWanted = true;
                }
                Plugin.Log.LogInfo("map from cache (" + HoleContext.SceneName + ", " + load.Width + "x" + load.Height
                    + (load.Raster != null ? ", with samples" : "") + ")");
                return;
            }

            // The file was gone by the time it was read, so the map is built.
            if (load.Missing)
            {
                Bake(_pending.Style);
                return;
            }

            if (load.RuntimeFailure)
            {
                // This switch lasts for the run, so LoadOrBake skips the worker read for every
                // later hole.
                _loadOnMainThread = true;
                Plugin.Log.LogInfo("Saved maps will be read on the main thread (" + load.Error + ").");
            }
            else if (load.Error != null && !load.Error.StartsWith("saved at"))
            {
                // Errors starting with "saved at" skip this log line but still fall through to the
                // main-thread read.
                Plugin.Log.LogInfo("The saved map for " + HoleContext.SceneName + " could not be read on a worker ("
                    + load.Error + "); trying it the slow way.");
            }

            // Both kinds of failure end in a main-thread read, and that read builds the map itself
            // if it fails too.
            LoadOnMainThread();
        }


        private static void LoadOnMainThread()
        {
            int mapWidth = _pending.Width;
            int mapHeight = _pending.Height;
            // A saved picture whose size differs from the one requested is discarded, and the map
            // is built instead.
            if (MapCache.TryLoad(_pending.Key, out Texture2D tex) && tex.width == mapWidth && tex.height == mapHeight)
            {
                _shownPixels = null; // the texture holds no pixel copy to upload again
                // No raster comes with this path, so a later water change leads to a rebuild
                // through WaterAction.
                ReplaceCurrent(tex, _pending.Rect);
                Plugin.Log.LogInfo("map from cache (" + HoleContext.SceneName + ", " + mapWidth + "x" + mapHeight + ", read on the main thread)");
            }
            else
            {
                if (tex != null) UnityEngine.Object.Destroy(tex);
                Bake(_pending.Style);
            }
        }


        private static void Bake(MapStyle style)
        {
            // Bake is also reached from a rebuild after a water change, so the style and the water
            // recorded for it are refreshed here.
            _pending.Style = style;

            // What this map's raster is about to be coloured for, saved later with its samples.
            _pending.BakedWater = style.WaterHeight;
            _pending.BakedPoolsKey = HoleContext.PoolsKey;

            // The sampler and the job work from this copy of the request, not from _pending.
            var p = _pending;
            var raster = new MapRaster(p.Width, p.Height, p.MetresPerPixel, p.Origin);
            int generation = p.Generation;
            _lastRaster = raster; // so a water change can rework it instead of building it all again
            _lastRasterGeneration = generation;

            StartJob(new BakeJob(generation, raster,
                (int x, int y) =>
                {
                    // Each pixel samples the terrain at its centre in world space.
                    Vector2 w = raster.PixelCentreWorld(x, y);
                    return TerrainSampler.Sample(w.x, w.y);
                },
                p.Style, HoleContext.Polygons, () => StillValid(generation), true, null), p.Key);

            Plugin.Log.LogInfo("Building the map for " + HoleContext.SceneName + " (" + p.Width + "x" + p.Height + " at "
                + p.MetresPerPixel.ToString("0.##") + " m/px)...");
        }


        private static void CancelJob()
        {
            // Does nothing when no job is running.
            if (_job == null) return;
            _job.Cancel();
            _job = null;
            _steps = null;
        }

        internal static bool StillValid(int generation)
        {
            return generation == HoleContext.Generation && HoleContext.Hole != null && TerrainManager.TerrainSize != Vector2.zero;
        }


        private static void StartJob(BakeJob job, string cacheKey)
        {
            _job = job;
            _key = cacheKey;
            // A key means a fresh build that is to be saved; null means a recolour.
            _saveWhenDone = cacheKey != null;
            // The enumerator is only created here; Tick advances it for the first time.
            _steps = job.Steps(Budget, Settings.MapBudgetMs.Value).GetEnumerator();
            Total.Restart();
        }


        private static void Finish()
        {
            BakeJob job = _job;
            // Cleared first, so Tick's next call sees no job and turns to water changes.
            _job = null;
            _steps = null;

            if (job.Error != null)
            {
                Plugin.Log.LogWarning("The map could not be drawn: " + job.Error);
                // A raster whose job failed is forgotten, so a water change won't try to recolour
                // it.
                if (job.Raster == _lastRaster) { _lastRaster = null; _lastRasterGeneration = -1; }
            }

            // A cancelled, failed or stale job shows nothing; a failed one has already been logged
            // above.
            if (!job.Completed || !StillValid(job.Generation)) return;

            MapRaster raster = job.Raster;
            float buildMs = (float)Total.Elapsed.TotalMilliseconds;

            // Times handing the finished pixels over to be shown.
            var sw = Stopwatch.StartNew();

            // The raster's own bounds, in whole pixels.
            Rect rect = new Rect(raster.OriginWorld.x, raster.OriginWorld.y,
                raster.Width * raster.MetresPerPixel, raster.Rows * raster.MetresPerPixel);
            // Only an in-place job passes its changed blocks, so the uploader can work from them.
            Show(job.Output, job.Mips, raster.Width, raster.Rows, rect, job.InPlace ? job.ChangedBlocks : null);

            // Timing stats are gathered for recolours only.
            if (!_saveWhenDone)
            {
                _statsScene = HoleContext.SceneName;
                Recolours.Add((float)sw.Elapsed.TotalMilliseconds, buildMs, job.InPlace);
            }

            if (_saveWhenDone)
            {
                // PNG compression is slow on Mono, so the file is written on a background worker.
                MapCache.SaveInBackground(MapCache.MapPath(_key), job.Output, raster.Width, raster.Rows);

                // A fresh build has new samples, so they may need to be saved again.
                _samplesSaved = false;
                _spare = null; // freshly allocated, so this isn't giving one back

                Plugin.Log.LogInfo("Map built in " + Total.Elapsed.TotalSeconds.ToString("0.0") + " s ("
                    + HoleContext.SceneName + ").");
            }
            else
            {
                // The recolour's buffers are kept for the next one.
                _spare = new BakeBuffers(job.Output, job.Mips);
            }

            // Runs after builds and recolours alike, so the samples are written the first time a
            // job finishes after the water has moved.
            SaveSamplesIfWanted(raster);
        }


        private static void LogRecolours()
        {
            Hitches.Log(Recolours.Summary(_statsScene));
            Recolours.Reset();
        }

        /// <summary>
        /// Writes the raster's samples once, after the water has been seen to move. Until then a map drawn as
        /// found has no use for them.
        /// </summary>
        private static void SaveSamplesIfWanted(MapRaster raster)
        {
            // Samples are written only for the raster of the current request once it is fully
            // sampled. A recolour qualifies too, because it keeps the key from _pending.
            if (!_waterMoved || _samplesSaved || _pending.Key == null || raster != _lastRaster || !raster.SamplesReady) return;
            _samplesSaved = true;

            // The path is taken from the map's path, so the two files pair up.
            string path = SampleFile.PathFor(MapCache.MapPath(_pending.Key));
            SampleFile.SaveInBackground(path, raster.Layer, raster.Height, raster.Width, raster.Rows,
                _pending.BakedWater, _pending.BakedPoolsKey);
            Plugin.Log.LogInfo("Saved the terrain samples for " + HoleContext.SceneName + ", so its saved map can follow the water.");
        }

        private static void Show(Color32[] pixels, Color32[][] mips, int width, int height, Rect rect,
            bool[] changedBlocks = null)
        {
            // Stored before the upload starts, so a restore, a fallback upload or Dump can use
            // them.
            _shownPixels = pixels;
            _shownMips = mips;
            _shownWidth = width;
            _shownHeight = height;

            // The sliced upload needs a mip chain that, together with the base level, fills every
            // level UploadPlan counts. Otherwise the whole texture is filled at once.
            if (MapUploader.Usable && mips != null && mips.Length + 1 == UploadPlan.Levels(width, height))
            {
                // Passing the current render texture lets the uploader write into the one already
                // shown.
                Uploader.Begin(pixels, mips, width, height, Current as RenderTexture, changedBlocks);
                _uploadRect = rect;
                // The first slice goes at once, in this frame.
                StepUpload();
                return;
            }

            ReplaceCurrent(Upload(pixels, mips, width, height), rect);
        }


        /// <summary>
        /// One slice of the upload underway, or its arrival. The texture being filled in isn't shown until the
        /// last slice, so a half-done upload never shows.
        /// </summary>
        private static void StepUpload()
        {
            // Step returning false sends the whole map the plain way from the pixels kept by Show.
            if (!Uploader.Step())
            {
                // The staging was lost (a GPU reset), so the map is uploaded the plain way.
                ReplaceCurrent(Upload(_shownPixels, _shownMips, _shownWidth, _shownHeight), _uploadRect);
                return;
            }

            if (Uploader.Busy) return;

            // When the upload went into the shown texture, Current already holds it, so the result
            // is only taken to close the upload.
            if (Uploader.IntoShown)
                Uploader.TakeFinished();
            else
                ReplaceCurrent(Uploader.TakeFinished(), _uploadRect);
        }


        /// <summary>
        /// Uploads the pixels into a Texture2D, reusing the current one when its size and mip count fit.
        /// </summary>
        private static Texture2D Upload(Color32[] pixels, Color32[][] mips, int width, int height)
        {
            var tex = Current as Texture2D;
            // Without mips this is 0, which never equals a texture's mip count, so a new texture
            // is made and its mips are generated below.
            int wantedMips = mips != null ? mips.Length + 1 : 0;
            // The texture must be readable because its pixels are written from the CPU.
            bool reusable = tex != null && tex.width == width && tex.height == height && tex.isReadable
                            && tex.mipmapCount == wantedMips;

            if (!reusable)
            {
                // Made with a full mip chain; its count is checked against wantedMips below.
                tex = new Texture2D(width, height, TextureFormat.RGBA32, true);
                MapCache.Prepare(tex);
            }

            // The given mip chain is used when it fills every level. Otherwise the mips are generated.
            if (mips != null && tex.mipmapCount == wantedMips)
            {
                tex.SetPixelData(pixels, 0);
                for (int i = 0; i < mips.Length; i++)
                    tex.SetPixelData(mips[i], i + 1);
                // Applying without regenerating mips keeps the supplied levels.
                tex.Apply(false, false);
                return tex;
            }

            tex.SetPixels32(pixels);
            // The mip levels are generated from the base pixels.
            tex.Apply(true, false);

            return tex;
        }


        private static void ReplaceCurrent(Texture tex, Rect rect)
        {
            // The check against tex keeps a texture reused by Upload from being destroyed.
            if (Current != null && Current != tex) UnityEngine.Object.Destroy(Current);
            Current = tex;
            // This stops Tick's restore and Dump from using pixels of a map that is gone.
            if (tex == null) _shownPixels = null; // nothing shown, so nothing to upload again
            CurrentWorldRect = rect;
        }


        internal static void Dump()
        {
            if (Current == null)
            {
                Plugin.Log.LogInfo(Building ? "The map is still being built." : "There is no map to save.");
                return;
            }

            // One file per scene in the BepInEx root; a later dump overwrites it.
            string path = Path.Combine(BepInEx.Paths.BepInExRootPath, "Minimap_dump_" + HoleContext.SceneName + ".png");
            // The kept pixels are preferred. Otherwise a Texture2D read from a file is encoded,
            // and a render texture with no kept pixels gives null.
            byte[] png = _shownPixels != null
                ? ImageConversion.EncodeArrayToPNG(_shownPixels, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_SRGB, (uint)_shownWidth, (uint)_shownHeight)
                : (Current as Texture2D)?.EncodeToPNG();

            if (png == null)
            {
                Plugin.Log.LogInfo("There is no map to save.");
                return;
            }

            File.WriteAllBytes(path, png);
            Plugin.Log.LogInfo("Map saved to " + path);
        }
    }
}
