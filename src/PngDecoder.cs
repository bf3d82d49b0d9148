/*
 * Turns the bytes of a PNG file into Color32 pixels, bottom row first, in managed code only.
 * TryDecode wraps Decode and turns stream, format, range, argument, overflow and out-of-memory
 * errors into false. Decode walks the chunks, joins the compressed image data, inflates it and
 * undoes each row's filter.
 * Only 8-bit, non-interlaced RGB and RGBA images pass; anything else gives false.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

namespace Minimap
{
    // An 8-bit RGB or RGBA PNG, read without ImageConversion.LoadImage so that it can be
    // decoded off the main thread.
    internal static class PngDecoder
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        internal static bool TryDecode(byte[] file, out Color32[] pixels, out int width, out int height)
        {
            // A false result always leaves pixels null, but width and height can keep what the
            // header gave before the failure.
            pixels = null; width = height = 0;
            try { return Decode(file, out pixels, out width, out height); }
            catch (Exception e) when (e is IOException || e is InvalidDataException
                                      || e is IndexOutOfRangeException || e is ArgumentException
                                      || e is OverflowException || e is OutOfMemoryException)
            { pixels = null; return false; }
        }

        private static bool Decode(byte[] file, out Color32[] pixels, out int width, out int height)
        {
            pixels = null; width = height = 0;
            // A file shorter than the signature, or not starting with it, is rejected.
            if (file == null || file.Length < 8) return false;
            for (int i = 0; i < 8; i++) if (file[i] != Signature[i]) return false;

            int bpp = 0;
            var idat = new MemoryStream();
            int offset = 8;
            bool sawEnd = false;
            // Each chunk is a length, a type, the data and a four-byte CRC, and the CRC is never
            // checked. The loop stops at IEND or when fewer than eight bytes remain.
            while (offset + 8 <= file.Length)
            {
                int length = ReadBE(file, offset);
                string type = Encoding.ASCII.GetString(file, offset + 4, 4);
                int data = offset + 8;
                // A length that reads as negative, or that runs past the end of the file, rejects
                // the file.
                if (length < 0 || data + length > file.Length) return false;
                if (type == "IHDR")
                {
                    width = ReadBE(file, data);
                    height = ReadBE(file, data + 4);
                    byte depth = file[data + 8], color = file[data + 9];
                    byte interlace = file[data + 12];
                    if (depth != 8 || interlace != 0 || (color != 6 && color != 2) || width <= 0 || height <= 0)
                        return false;  // What Unity writes: 8-bit RGBA or RGB
                    // bpp stays 0 until IHDR is read, and the check after the loop relies on that.
                    bpp = color == 6 ? 4 : 3;
                }
                else if (type == "IDAT") idat.Write(file, data, length);
                else if (type == "IEND") { sawEnd = true; break; }
                offset = data + length + 4;  // + CRC
            }
            if (!sawEnd || bpp == 0 || idat.Length < 2) return false;

            // zlib: two header bytes, then deflate (the adler sum is not checked)
            int rowBytes = checked(width * bpp);
            // Each row is one filter byte plus width * bpp bytes, so a 100-pixel RGBA image has
            // rows of 401 bytes; the total is multiplied as long, and a size past the array limit
            // throws.
            var raw = new byte[(long)height * (rowBytes + 1)];
            // The two zlib header bytes are skipped because DeflateStream reads raw deflate data.
            idat.Position = 2;
            using (var inflate = new DeflateStream(idat, CompressionMode.Decompress))
            {
                int got = 0;
                while (got < raw.Length)
                {
                    int n = inflate.Read(raw, got, raw.Length - got);
                    // Data that ends before every row is filled rejects the file.
                    if (n <= 0) return false;
                    got += n;
                }
            }

            pixels = new Color32[width * height];
            // prev starts as zeros, which is what the filters take as the row above the first row.
            var prev = new byte[rowBytes];
            var row = new byte[rowBytes];
            for (int y = 0; y < height; y++)
            {
                int start = y * (rowBytes + 1);
                byte filter = raw[start];
                for (int x = 0; x < rowBytes; x++)
                {
                    int v = raw[start + 1 + x];
                    // a, b and c are the already decoded bytes of the same channel one pixel to
                    // the left, above and above-left, and 0 outside the image.
                    int a = x >= bpp ? row[x - bpp] : 0;      // left
                    int b = prev[x];                          // above
                    int c = x >= bpp ? prev[x - bpp] : 0;     // above-left
                    switch (filter)
                    {
                        case 0: break;
                        case 1: v += a; break;
                        case 2: v += b; break;
                        case 3: v += (a + b) / 2; break;
                        case 4: v += Paeth(a, b, c); break;
                        default: return false;
                    }
                    // The byte cast keeps the sum modulo 256, as the filters require: 200 + 100
                    // becomes 44.
                    row[x] = (byte)v;
                }
                // PNG row y goes to texture row height - 1 - y, so in a 4-row image PNG row 0
                // lands at texture row 3.
                int dest = (height - 1 - y) * width;           // PNG is top to bottom, the texture is not
                for (int x = 0; x < width; x++)
                    pixels[dest + x] = new Color32(row[x * bpp], row[x * bpp + 1], row[x * bpp + 2],
                                                   bpp == 4 ? row[x * bpp + 3] : (byte)255);
                // Swapping the buffers makes the row just decoded the row above for the next one,
                // with no copy.
                var swap = prev; prev = row; row = swap;
            }
            return true;
        }

        private static int Paeth(int a, int b, int c)
        {
            // Returns whichever of a, b and c is nearest p = a + b - c, with ties going to a and
            // then b: a=10, b=20, c=15 gives p=15 and distances 5, 5 and 0, so c.
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        /// <summary>
        /// A four-byte big-endian integer, the order PNG uses for lengths and sizes.
        /// </summary>
        private static int ReadBE(byte[] b, int at) =>
            (b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3];
    }
}
