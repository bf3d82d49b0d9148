/*
 * Stores finished map pictures as PNG files in the BepInEx cache folder, each named by a hash of
 * everything that changes the picture. Reads go through TryLoadFile on the main thread. Writes are
 * encoded on thread-pool workers and land through WriteAtomic, so a reader sees either the old
 * file or the new one. A tile folder beside the maps is kept under a size limit by a background
 * sweep, which also removes temporaries left by interrupted writes. Clear removes the whole
 * folder.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace Minimap
{
    /// <summary>
    /// The saved final picture, so later visits to a hole skip the build.
    /// </summary>
    internal static class MapCache
    {
        /// <summary>
        /// 256 × 1024 × 1024 bytes, which is 256 MiB.
        /// </summary>
        internal const long TileFolderLimitBytes = 256L * 1024 * 1024;
        internal const string TempSuffix = ".tmp";

        internal static string Folder
        {
            get { return Path.Combine(BepInEx.Paths.CachePath, "dorraRia-Minimap"); }
        }

        internal static string Key(string sceneName, string gameVersion, Vector3 cup, float metresPerPixel, int styleVersion)
        {
            // The cup position is rounded to a tenth and the cell size to three decimals, both in
            // the invariant culture, so the key doesn't change with the system's number format.
            string data = string.Join("|", new string[]
            {
                sceneName ?? "", gameVersion ?? "",
                Round(cup.x), Round(cup.y), Round(cup.z),
                metresPerPixel.ToString("0.###", CultureInfo.InvariantCulture),
                styleVersion.ToString(CultureInfo.InvariantCulture)
            });

            // The 20-byte hash becomes 40 hex characters, a name of fixed length whatever the
            // scene name holds.
            using (SHA1 sha = SHA1.Create())
            {
                byte[] hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(data));
                StringBuilder sb = new StringBuilder(40);
                foreach (byte b in hash) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        private static string Round(float v)
        {
            // Example: 12.34 becomes 123.4, then 123, then "12.3", so cup positions a few
            // centimetres apart share a key.
            return (Mathf.Round(v * 10f) / 10f).ToString("0.0", CultureInfo.InvariantCulture);
        }


        internal static bool TryLoad(string key, out Texture2D tex)
        {
            return TryLoadFile(MapPath(key), out tex);
        }

        internal static void Save(string key, Texture2D tex)
        {
            SaveFile(MapPath(key), tex);
        }


        // The file a picture with this key lives in. Shared with SampleFile, which takes its path from this one
        // rather than making its own, so that the two always go together.
        internal static string MapPath(string key)
        {
            return Path.Combine(Folder, key + ".png");
        }


        /// <summary>
        /// Where saved map tiles are kept.
        /// </summary>
        internal static string TileFolder
        {
            get { return Path.Combine(Folder, "tiles"); }
        }

        internal static string TilePath(string holeKey, TileKey tile, int waterKey)
        {
            // The tile's coordinates and the water key are part of the name, so each water level
            // has its own file for a tile.
            return Path.Combine(TileFolder, holeKey + "_" + tile.X + "_" + tile.Y + "_w" + waterKey + ".png");
        }


        internal static bool TryLoadFile(string path, out Texture2D tex)
        {
            tex = null;
            if (!File.Exists(path)) return false;

            Texture2D loaded = null;
            try
            {
                // LoadImage replaces this placeholder size with the image's own.
                loaded = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                if (!ImageConversion.LoadImage(loaded, File.ReadAllBytes(path)))
                {
                    UnityEngine.Object.Destroy(loaded);
                    return false;
                }

                // A texture that came back without a mip chain gets one generated from its pixels.
                if (loaded.mipmapCount <= 1 && (loaded.width > 1 || loaded.height > 1))
                {
                    var withMips = new Texture2D(loaded.width, loaded.height, TextureFormat.RGBA32, true);
                    withMips.SetPixels32(loaded.GetPixels32());
                    withMips.Apply(true, false);
                    UnityEngine.Object.Destroy(loaded);
                    loaded = withMips;
                }

                Prepare(loaded);
                tex = loaded;
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not read the saved map " + path + ": " + e.Message);
                // On failure the texture is destroyed and the method returns false with tex left
                // null, and callers then build the map.
                if (loaded != null) UnityEngine.Object.Destroy(loaded);
                return false;
            }
        }


        /// <summary>
        /// PNG compression is too slow on Mono to run on the game thread, so the pixels are encoded and written
        /// on a background worker.
        /// </summary>
        internal static void SaveInBackground(string path, Color32[] pixels, int width, int height)
        {
            // The array is read on the worker after this call returns.
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    byte[] png = ImageConversion.EncodeArrayToPNG(pixels, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm, (uint)width, (uint)height, 0);
                    WriteAtomic(path, png);
                }
                catch (Exception e)
                {
                    // Errors are only logged, so a failed save never reaches the game thread.
                    Plugin.Log.LogWarning("Could not save the map " + Path.GetFileName(path) + ": " + e.Message);
                }
            });
        }

        internal static void SaveFile(string path, Texture2D tex)
        {
            // EncodeToPNG runs on the calling thread, unlike SaveInBackground.
            try { WriteAtomic(path, tex.EncodeToPNG()); }
            catch (Exception e) { Plugin.Log.LogWarning("Could not save the map: " + e.Message); }
        }


        /// <summary>
        /// The whole file lands at once rather than as it's being written, so a read finds the previous file or
        /// this one and never half of one.
        /// </summary>
        internal static void WriteAtomic(string path, byte[] bytes)
        {
            // Creates the folder on the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            // Unique rather than path + ".tmp": saves run on background workers and may overlap, and a shared
            // temporary would have them overwriting each other's half-written file.
            string temp = path + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + TempSuffix;
            try
            {
                File.WriteAllBytes(temp, bytes);
                // Move is used when there is no previous file; Replace swaps the new file in over
                // an existing one.
                if (!File.Exists(path)) { File.Move(temp, path); return; }
                // If Replace fails for any reason except denied access, the old file is deleted
                // and the temporary is moved in. An access error passes on to the caller's
                // handler.
                try { File.Replace(temp, path, null); }
                catch (Exception e) when (!(e is System.UnauthorizedAccessException))
                {
                    File.Delete(path);
                    File.Move(temp, path);
                }
            }
            finally
            {
                // Whatever went wrong, the temporary is cleaned up. Only a crash mid-write leaves one behind,
                // and those are swept later.
                try { if (File.Exists(temp)) File.Delete(temp); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Deletes temporaries left by writes that never finished. Recent ones may belong to a write still in
        /// progress, so only files older than an hour are touched.
        /// </summary>
        private static void DeleteStaleTemps(string folder)
        {
            if (!Directory.Exists(folder)) return;
            // Example: a temporary last written two hours ago is deleted, and one written ten
            // minutes ago is kept.
            var cutoff = DateTime.UtcNow.AddHours(-1);
            foreach (var f in new DirectoryInfo(folder).GetFiles("*" + TempSuffix))
                if (f.LastWriteTimeUtc < cutoff) f.Delete();
        }


        // Set while a sweep runs, so a second request doesn't start another.
        private static int _pruning;

        internal static void PruneTilesInBackground(long limitBytes)
        {
            // Only the call that changes the flag from 0 to 1 queues a sweep; the others return at
            // once.
            if (System.Threading.Interlocked.CompareExchange(ref _pruning, 1, 0) != 0) return;

            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                // The flag is reset even when the sweep throws, so later requests still run.
                try { PruneTiles(limitBytes); }
                finally { System.Threading.Interlocked.Exchange(ref _pruning, 0); }
            });
        }

        // Deletes stale temporaries, then the oldest tiles until the folder is within the limit.
        internal static void PruneTiles(long limitBytes)
        {
            try
            {
                DeleteStaleTemps(Folder);
                DeleteStaleTemps(TileFolder);
                if (!Directory.Exists(TileFolder)) return;

                var files = new DirectoryInfo(TileFolder).GetFiles("*.png");
                long total = 0;
                foreach (var f in files) total += f.Length;
                if (total <= limitBytes) return;

                // Sorted by oldest write time first, so the most recently written tiles survive.
                Array.Sort(files, (a, b) => a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc));
                int removed = 0;
                // Example: 300 MiB against a 256 MiB limit deletes the oldest tiles until the
                // total is 256 MiB or less.
                for (int i = 0; i < files.Length && total > limitBytes; i++)
                {
                    total -= files[i].Length;
                    files[i].Delete();
                    removed++;
                }
                Plugin.Log.LogInfo("Deleted " + removed + " old saved map tiles.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not tidy the saved map tiles: " + e.Message);
            }
        }


        internal static void Clear()
        {
            try
            {
                // Deletes everything under Folder, the tiles included.
                if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
                Plugin.Log.LogInfo("Saved hole maps deleted.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not delete the saved maps: " + e.Message);
            }
        }


        internal static void Prepare(Texture2D t)
        {
            // Trilinear filtering blends between mip levels as the map is drawn smaller.
            t.filterMode = FilterMode.Trilinear;
            t.wrapMode = TextureWrapMode.Clamp;
            t.anisoLevel = 1;

            // A slight negative bias keeps the shrunken map sharper.
            t.mipMapBias = -0.25f;
        }
    }
}
