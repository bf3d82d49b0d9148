/*
 * Packs the ground layer and height of each pixel into a small file and reads them back. Encode
 * finds the height range over pixels on the terrain and stores heights as 16-bit steps above the
 * lowest, as differences along each row. Everything after a fixed 28-byte header is deflated.
 * TryDecode reverses this for a given width and row count, and SaveInBackground encodes and writes
 * the file on the thread pool.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace Minimap
{
    // What the terrain query reads of the ground, saved beside the map image: the dominant
    // texture layer, 0 to 254 or 255 off the terrain, and the ground height. The header also
    // carries the water height and the pools key.
    internal static class SampleFile
    {
        private const int Magic = 0x31534D48;		// "HMS1"
        private const int HeaderBytes = 28;          // Magic W rows L0 Step waterHeight poolsKey.

        /// <summary>
        /// The same name as the map with the extension replaced: map.png gives map.samples.
        /// </summary>
        internal static string PathFor(string mapPath) =>
            Path.ChangeExtension(mapPath, ".samples");

        private const float Step = 0.02f;            // The smallest height quantum.

        internal static byte[] Encode(byte[] layer, float[] height, int width, int rows,
                                      float waterHeight, int poolsKey)
        {
            int count = width * rows;
            // Pixels with layer 255 are off the terrain and do not widen the range.
            float lo = float.MaxValue, hi = float.MinValue;
            for (int i = 0; i < count; i++)
                if (layer[i] != 255)
                {
                    if (height[i] < lo) lo = height[i];
                    if (height[i] > hi) hi = height[i];
                }
            if (lo > hi) lo = hi = 0f;               // No terrain at all
            // The step is at least 0.02 m and large enough that the whole range fits in 65535
            // steps: a range of 2000 m gives about 0.0305 m per step.
            float step = Math.Max(Step, (hi - lo) / 65535f);

            // Layers as they are, then each row's heights in steps above the lowest, stored
            // as 16-bit differences from the previous pixel of the same row.
            var raw = new byte[count * 3];
            Buffer.BlockCopy(layer, 0, raw, 0, count);
            int at = count;
            for (int y = 0; y < rows; y++)
            {
                int anchor = 0;                      // Each row starts over from zero.
                for (int x = 0; x < width; x++)
                {
                    int i = y * width + x;
                    // An off-terrain pixel repeats the previous value, a difference of 0, so on
                    // reading its height comes back as whatever the row held before it.
                    int step16 = layer[i] == 255 ? anchor : (int)Math.Round((height[i] - lo) / step);
                    // Differences are stored modulo 65536: a drop from 300 to 100 steps is stored
                    // as 65336, and the reader's wrap restores it.
                    ushort word = unchecked((ushort)(step16 - anchor));
                    raw[at++] = (byte)word;          // Little-endian, which is what the
                    raw[at++] = (byte)(word >> 8);   // reader below expects.
                    anchor = step16;
                }
            }

            var ms = new MemoryStream();
            var head = new BinaryWriter(ms);
            // BinaryWriter writes little-endian, matching the BinaryReader in TryDecode.
            head.Write(Magic); head.Write(width); head.Write(rows);
            head.Write(lo); head.Write(step); head.Write(waterHeight); head.Write(poolsKey);
            head.Flush();
            // leaveOpen keeps ms usable after the DeflateStream is disposed; disposing writes the
            // last compressed block before ToArray.
            using (var deflate = new DeflateStream(ms, CompressionLevel.Fastest, leaveOpen: true))
                deflate.Write(raw, 0, raw.Length);
            return ms.ToArray();
        }

        // Decodes against the size the build wants; a file saved at another size is not
        // this save's and ignored. Null layer and height, 0 water height and pools key when
        // the file does not decode.
        internal static bool TryDecode(byte[] file, int width, int rows,
            out byte[] layer, out float[] height, out float waterHeight, out int poolsKey)
        {
            layer = null; height = null; waterHeight = 0; poolsKey = 0;
            try
            {
                if (file == null || file.Length < HeaderBytes) return false;
                var head = new BinaryReader(new MemoryStream(file, 0, HeaderBytes));
                // Header fields are read in the order Encode wrote them, and the width and rows
                // must equal those the caller asks for.
                if (head.ReadInt32() != Magic || head.ReadInt32() != width || head.ReadInt32() != rows)
                    return false;
                float lo = head.ReadSingle(), step = head.ReadSingle();
                float water = head.ReadSingle();
                int pools = head.ReadInt32();
                int count = width * rows;
                // Exactly three bytes per pixel are expected: one of layer and two of height
                // difference.
                var raw = new byte[count * 3];
                using (var deflate = new DeflateStream(
                    new MemoryStream(file, HeaderBytes, file.Length - HeaderBytes), CompressionMode.Decompress))
                {
                    int got = 0;
                    while (got < raw.Length)
                    {
                        int n = deflate.Read(raw, got, raw.Length - got);
                        // A stream that ends before every byte is filled fails the decode.
                        if (n <= 0) return false;
                        got += n;
                    }
                }
                var l = new byte[count]; var h = new float[count];
                Buffer.BlockCopy(raw, 0, l, 0, count);
                int o = count;
                for (int y = 0; y < rows; y++)
                {
                    int s = 0;
                    for (int x = 0; x < width; x++)
                    {
                        // Each stored word is added to the row's running value and wrapped to 16
                        // bits, undoing the writer's differences: 65336 stored after 300 gives
                        // 100.
                        int m = unchecked((ushort)(s + (raw[o] | (raw[o + 1] << 8))));
                        o += 2;
                        // Heights come back to within half a step of the saved values.
                        h[y * width + x] = lo + (m * step);
                        s = m;
                    }
                }
                layer = l; height = h; waterHeight = water; poolsKey = pools;
                return true;
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException
                                      || e is EndOfStreamException || e is ArgumentException)
            { return false; }
        }

        // Encodes and writes on the thread pool.
        internal static void SaveInBackground(string path, byte[] layer, float[] height,
            int width, int rows, float waterHeight, int poolsKey)
        {
            // The arrays are captured as they are and read later on a pool thread, so the caller
            // must not change them after this call; a failure only logs a warning.
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    var bytes = Encode(layer, height, width, rows, waterHeight, poolsKey);
                    MapCache.WriteAtomic(path, bytes);
                }
                catch (Exception e)
                { Plugin.Log.LogWarning($"Could not save the map's samples {Path.GetFileName(path)}: {e.Message}"); }
            });
        }
    }
}
