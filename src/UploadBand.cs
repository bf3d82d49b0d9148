/*
 * A rectangle of one mip level, used to queue and size texture uploads, and its atlas position.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Minimap
{
    // One piece of one mip level of the map texture, in pixels.
    internal struct UploadBand
    {
        internal int Level, X, Y, Width, Height;
        internal long Bytes => (long)Width * Height * 4;
    }

    internal struct UploadPiece
    {
        internal UploadBand Band;
        internal int AtlasX;
        internal int AtlasY;
    }
}
