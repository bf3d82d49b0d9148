/*
 * Plans partial GPU uploads of a mip-mapped map from a grid of 32-pixel dirty blocks. Bands turns
 * the dirty flags into row bands at every mip level, and Take or TakePacked then drain a
 * caller-owned queue of those bands a frame at a time, by byte budget or by rows of a packing
 * atlas. Levels and LevelSize give the shape of the chain that Bands walks, and Bytes sums what a
 * set of bands costs. Nothing is held between calls.
 */
namespace Minimap;

using System;
using System.Collections.Generic;

// The pure part of the upload: which mip bands to copy each frame and how many bytes
// that costs. Kept free of Unity or GPU types.
internal static class UploadPlan
{
    /// <summary>
    /// Shift and Block must agree: a block index shifted left by 5 is its first pixel, and adding
    /// Block - 1 = 31 reaches its last.
    /// </summary>
    const int Shift = 5, Block = 32;

    /// <summary>
    /// Counts the full chain down to 1×1, halving each side with a floor of one. A 100×40 map goes
    /// 50×20, 25×10, 12×5, 6×2, 3×1, 1×1, giving 7 levels, and a 1×1 map gives 1.
    /// </summary>
    internal static int Levels(int width, int height)
    {
        int levels = 1;
        while (width > 1 || height > 1)
        {
            width = Math.Max(1, width >> 1);
            height = Math.Max(1, height >> 1);
            levels++;
        }
        return levels;
    }

    // Repeated halving clamps at one pixel, where `size >> level` would reach zero.
    internal static int LevelSize(int size, int level)
    {
        for (int i = 0; i < level; i++) size = Math.Max(1, size >> 1);
        return size;
    }

    // For each level, the dirty rows at that level and the span of dirty columns within them.
    // Only the span of dirty columns is uploaded from a band, not the full width.
    internal static List<UploadBand> Bands(int width, int height, bool[] dirty)
    {
        var list = new List<UploadBand>();
        int bw = MipChain.BlocksAcross(width), bh = MipChain.BlocksAcross(height);
        int levels = Levels(width, height);
        var seen = new HashSet<long>();

        // Each block row keeps only its first and last dirty column, so clean blocks between two
        // dirty ones are uploaded too. A null dirty array marks every block dirty; otherwise it
        // needs bw×bh entries, row by row.
        for (int by = 0; by < bh; by++)
        {
            int first = -1, last = -1;
            for (int bx = 0; bx < bw; bx++)
            {
                if (dirty != null && !dirty[by * bw + bx]) continue;
                if (first < 0) first = bx;
                last = bx;
            }
            if (first < 0) continue;

            // A block row's pixel rows at a level come from shifting its level-0 range. Block row
            // 1 spans 32–63, which is 16–31 at level 1 and row 1 at level 5.
            for (int level = 0; level < levels; level++)
            {
                int lw = LevelSize(width, level), lh = LevelSize(height, level);
                int y0 = (by << Shift) >> level;
                int y1 = Math.Min(lh - 1, ((by << Shift) + Block - 1) >> level);
                int x0 = (first << Shift) >> level;
                int x1 = Math.Min(lw - 1, ((last << Shift) + Block - 1) >> level);
                // When the clamped level size is below the shifted start, the band is empty and
                // skipped. A 40-row map has one row at level 5, so block row 1 gives y0 1 > y1 0,
                // while block row 0 already covers that row.
                if (y0 > y1 || x0 > x1) continue;

                // At coarser levels adjacent block rows fall on the same rows; those merge
                // into the band already listed for them, widening its column span.
                long key = ((long)level << 40) | ((long)y0 << 20) | (uint)y1;
                // For example, at level 6 block rows 0 and 1 both give rows 0..0. The second finds
                // its key already seen and widens the first band to the union of both column
                // spans, which may take in clean columns between them.
                if (!seen.Add(key))
                {
                    for (int i = list.Count - 1; i >= 0; i--)
                    {
                        var prev = list[i];
                        // Matches on level, start row and height, the same three values the key
                        // was built from.
                        if (prev.Level != level || prev.Y != y0 || prev.Height != y1 - y0 + 1) continue;

                        int left = Math.Min(prev.X, x0), right = Math.Max(prev.X + prev.Width - 1, x1);
                        prev.X = left;
                        prev.Width = right - left + 1;
                        list[i] = prev;
                        break;
                    }
                    continue;
                }
                list.Add(new UploadBand { Level = level, X = x0, Y = y0, Width = x1 - x0 + 1, Height = y1 - y0 + 1 });
            }
        }
        return list;
    }

    internal static long Bytes(IEnumerable<UploadBand> bands)
    {
        long n = 0;
        foreach (var b in bands) n += b.Bytes;
        return n;
    }

    // Atlas height in rows, rounded up to one of three fixed sizes.
    internal static int AtlasRows(int rows) => rows <= 64 ? 64 : (rows <= 256 ? 256 : 1024);

    // Take one frame's worth of bands and lay their pieces into an atlas of `atlasWidth`
    // columns, wrapping to a new row when a piece does not fit. The first band is always
    // taken, however large, so upload always makes progress; `maxRows` only bounds how
    // high a frame piles up once it already has work.
    internal static List<UploadPiece> TakePacked(Queue<UploadBand> queue, int atlasWidth, int maxRows, out int rows)
    {
        var pieces = new List<UploadPiece>();
        int y = 0, rowHeight = 0, x = 0;
        rows = 0;
        var bandPieces = new List<UploadPiece>();
        while (queue.Count > 0)
        {
            var band = queue.Peek();
            // Placement is tried on copies of the cursor, so a refused band leaves y, rowHeight
            // and x as the last admitted band left them.
            int bandY = y, bandH = rowHeight, bandX = x;
            bandPieces.Clear();
            for (int px = 0; px < band.Width; px += atlasWidth)
            {
                int pw = Math.Min(atlasWidth, band.Width - px);
                // A piece that would overflow the row wraps down by the tallest height on the
                // current row. With atlasWidth 256, a band 600 wide and 4 high splits into 256,
                // 256 and 88; from an empty atlas these land at rows 0, 4 and 8, leaving x at 88
                // and rows at 12.
                if (bandX + pw > atlasWidth) { bandY += bandH; bandH = 0; bandX = 0; }
                var piece = band;
                piece.X = band.X + px;
                piece.Width = pw;
                bandPieces.Add(new UploadPiece { Band = piece, AtlasX = bandX, AtlasY = bandY });
                bandX += pw;
                bandH = Math.Max(bandH, band.Height);
            }
            // Admission is decided on where the whole band would end, not piece by piece,
            // so a band never splits across frames.
            if (bandY + bandH > maxRows && pieces.Count > 0) break;
            queue.Dequeue();
            pieces.AddRange(bandPieces);
            y = bandY;
            rowHeight = bandH;
            x = bandX;
            // rows ends as the bottom of the last admitted row, and stays 0 when the queue was
            // empty.
            rows = y + rowHeight;
        }
        return pieces;
    }

    internal static List<UploadBand> Take(Queue<UploadBand> queue, long budgetBytes)
    {
        var taken = new List<UploadBand>();
        long spent = 0;
        // The first band is taken whatever its size. After that, taking stops at the first band
        // that would overrun the budget rather than skipping ahead, so queue order is kept: with a
        // budget of 100 and bands of 60, 50 and 10 bytes, only the 60 is taken.
        while (queue.Count > 0 && (taken.Count == 0 || spent + queue.Peek().Bytes <= budgetBytes))
        {
            var band = queue.Dequeue();
            spent += band.Bytes;
            taken.Add(band);
        }
        return taken;
    }
}
