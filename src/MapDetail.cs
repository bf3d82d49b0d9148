/*
 * Turns the screen height, or a user override, into the map's cell size in metres per pixel. It
 * then widens the cell when a hole is so long its picture would pass the side limit. Rounding to a
 * fixed step keeps nearby screen sizes on one saved picture.
 */
using UnityEngine;

namespace Minimap
{
    /// <summary>
    /// How finely the map samples the terrain: its cell size in metres per pixel. It is decided when a hole's
    /// map is first drawn.
    /// </summary>
    internal static class MapDetail
    {
        /// <summary>
        /// How many times finer than the on-screen size the map is drawn.
        /// </summary>
        internal const float Supersample = 2f;

        /// <summary>
        /// The finest and coarsest cell size (metres per pixel) the map is drawn at.
        /// </summary>
        internal const float Finest = 0.1f;
        /// <summary>
        /// Caps measured and overridden sizes alike, though FitSide can still go coarser.
        /// </summary>
        internal const float Coarsest = 2f;

        /// <summary>
        /// The size used when none can be measured from the screen.
        /// </summary>
        internal const float Fallback = 0.75f;

        /// <summary>
        /// One side's length in pixels above which the picture is made coarser to fit.
        /// </summary>
        internal const int MaxSide = 4096;

        /// <summary>
        /// The step a measured size is rounded to.
        /// </summary>
        private const float Step = 0.05f;

        /// <summary>
        /// The ground distance, in metres, that the reference share of the screen's height is meant to cover.
        /// </summary>
        internal const float ReferenceZoomMetres = 160f;

        /// <summary>
        /// The share of the screen's height, in percent, that the map is shown at:
        ///
        /// metres per pixel = zoom / (screen height * height-percent / 100) / Supersample
        ///
        /// rounded to the step.
        /// </summary>
        internal const float ReferenceHeightPercent = 22f;


        /// <summary>
        /// An override above zero wins over the screen and is clamped to the finest and coarsest size. Otherwise
        /// the size is measured from the map's height on screen, or the fallback is used when that is unknown.
        /// </summary>
        internal static float MetresPerPixel(float overrideMpp, float zoomMetres, float mapHeightPx)
        {
            if (overrideMpp > 0f) return Mathf.Clamp(overrideMpp, Finest, Coarsest);

            // A zero or negative height or zoom gives the fallback.
            if (mapHeightPx <= 0f || zoomMetres <= 0f) return Fallback;

            // Rounded to the step, so nearby screen sizes share one saved picture.
            float mpp = Mathf.Max(Finest, Mathf.Round(
                zoomMetres / mapHeightPx / Supersample / Step) * Step);

            // Example: a 1080-pixel screen gives 237.6 px of map. 160 / 237.6 / 2 = 0.337, which
            // is 6.73 steps, rounded to 7, so the size is 0.35.
            return Mathf.Clamp(mpp, Finest, Coarsest);
        }


        /// <summary>
        /// The metres-per-pixel for a display whose visible height in pixels is <paramref name="screenHeightPx"/>.
        /// </summary>
        internal static float ForScreen(float overrideMpp, float screenHeightPx)
        {
            // MapBuilder passes the screen height here, so a height of zero ends in Fallback.
            return MetresPerPixel(overrideMpp, ReferenceZoomMetres, screenHeightPx * ReferenceHeightPercent / 100f);
        }

        /// <summary>
        /// Makes the cell size coarser where the longest side would otherwise exceed <see cref="MaxSide"/> pixels.
        /// </summary>
        internal static float FitSide(float longestMetres, float mpp)
        {
            // Example: 1000 m at 0.2 would be 5000 px, over 4096, so the size becomes 1000 / 4096
            // ≈ 0.244. This result isn't rounded to the step and can exceed Coarsest.
            return longestMetres / mpp > MaxSide ? longestMetres / MaxSide : mpp;
        }
    }
}
