/*
 * Loads a saved map picture in the background. Start queues Run on the thread pool and returns at
 * once. Run decodes the PNG, checks its size, builds mips and reads the samples file beside it
 * when there is one. The main thread reads the results only after Done turns true, and Pixels
 * stays null on any failure.
 */
using System;
using System.IO;
using System.Threading;
using UnityEngine;

namespace Minimap
{
    // Reads the saved map, its mips and its ground samples on a pool thread; the main thread
    // polls Done and takes the results.
    internal sealed class MapLoad
    {
        internal bool Done => _done;
        /// <summary>
        /// True when no file exists at Path; Error stays null in that case.
        /// </summary>
        internal bool Missing { get; private set; }
        internal Color32[] Pixels { get; private set; }
        internal Color32[][] Mips { get; private set; }
        internal string Error { get; private set; }
        /// <summary>
        /// Set when the failure came from a type or member the running game lacks, as judged by
        /// IsRuntimeError.
        /// </summary>
        internal bool RuntimeFailure { get; private set; }

        // The ground as it was at the save, read from the samples file beside the picture if
        // there is one, with the water height and pools key stored in its header.
        internal MapRaster Raster { get; private set; }
        internal float? SavedWater { get; private set; }
        internal int SavedPoolsKey { get; private set; }

        internal readonly string Path;
        internal readonly int Width;
        internal readonly int Height;
        private readonly float _mpp;
        private readonly Vector2 _origin;
        /// <summary>
        /// Volatile, so the main thread sees the pool thread's earlier writes once it reads true.
        /// </summary>
        private volatile bool _done;

        private MapLoad(string path, int width, int height, float mpp, Vector2 origin)
        {
            Path = path; Width = width; Height = height; _mpp = mpp; _origin = origin;
        }

        internal static MapLoad Start(string path, int width, int height,
                                    float metresPerPixel = 1f, Vector2 originWorld = default)
        {
            var load = new MapLoad(path, width, height, metresPerPixel, originWorld);
            // The instance is returned before Run may have started, so callers must wait for Done.
            ThreadPool.QueueUserWorkItem(_ => load.Run());
            return load;
        }

        // A type or method the running game does not have: the clean answer is to bow out,
        // not crash.
        internal static bool IsRuntimeError(Exception e) =>
            e is TypeLoadException || e is MissingMemberException || e is DllNotFoundException
            || e is EntryPointNotFoundException || e is NotSupportedException
            || e is TypeInitializationException || e is BadImageFormatException;

        private void Run()
        {
            try
            {
                // A missing file is not an error: Missing is set, and Done still turns true
                // through finally.
                if (!File.Exists(Path)) { Missing = true; return; }
                if (!PngDecoder.TryDecode(File.ReadAllBytes(Path), out var pixels, out int w, out int h))
                { Error = "not a PNG the mod can read off the main thread"; return; }
                // A picture of another size is rejected before any mips are built.
                if (w != Width || h != Height) { Error = $"saved at {w}x{h}, wanted {Width}x{Height}"; return; }
                Mips = MipChain.Build(pixels, w, h, null);

                string sidecar = SampleFile.PathFor(Path);
                // A samples file that is missing or does not decode leaves Raster and SavedWater
                // null, and the picture still loads.
                if (File.Exists(sidecar) && SampleFile.TryDecode(File.ReadAllBytes(sidecar), w, h,
                        out var layer, out var height, out float water, out int pools))
                {
                    var raster = new MapRaster(w, h, _mpp, _origin, layer, height);
                    // EnsureSamples runs here on the pool thread, before Raster is published.
                    raster.EnsureSamples();
                    Raster = raster; SavedWater = water; SavedPoolsKey = pools;
                }
                // Set only after every step above has succeeded.
                Pixels = pixels;
            }
            catch (Exception e)
            {
                Error = e.GetType().Name + ": " + e.Message;
                RuntimeFailure = IsRuntimeError(e);
            }
            finally { _done = true; }
        }
    }
}
