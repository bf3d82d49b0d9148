/*
 * A rectangle of one mip level, used to queue and size texture uploads.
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
}
