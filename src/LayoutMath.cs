/*
 * Converts the stored layout into rects in canvas units and back; the stored layout is an anchor
 * as a fraction of the canvas and a height as a percent of the canvas height. Size derives the
 * map's dimensions, ToScreen and Drag clamp so the whole rect stays on screen, Snap settles an
 * anchor on release, and Resize turns a drag into a clamped percent.
 */
using UnityEngine;

namespace Minimap
{
    /// <summary>
    /// The whole drag / snap / clamp rule as data in,
    /// data out, so the corner maths is testable without an Input provider or a dragged mouse.
    /// All screen coordinates are in CanvasSize units.
    /// </summary>
    internal static class LayoutMath
    {
        internal const float DefaultHeightPercent = 22f;
        internal const float MinHeightPercent = 10f;
        internal const float MaxHeightPercent = 60f;
        private const float EdgeSnapPixels = 12f;
        private const float Grid = 0.01f;

        internal static Vector2 DefaultAnchor() => new Vector2(0.02f, 0.32f);

        internal static Vector2 Size(float heightPercent, float aspect, Vector2 screen)
        {
            // Height is clamped to between 10 and 60 percent before use. Width follows the aspect
            // and, if wider than the screen, is capped, with the height derived again from it.
            // Example: 1920 by 1080 at 22% and aspect 1.5 gives 237.6 high by 356.4 wide.
            float height = screen.y * Mathf.Clamp(heightPercent, MinHeightPercent, MaxHeightPercent) / 100f;
            float width = height * aspect;
            if (width > screen.x)
            {
                width = screen.x;
                height = width / aspect;
            }
            return new Vector2(width, height);
        }

        internal static Rect ToScreen(Vector2 anchor, float heightPercent, float aspect, Vector2 screen)
        {
            Vector2 size = Size(heightPercent, aspect, screen);
            // The anchor fractions are scaled by the screen size and clamped so the rect's far
            // edges stay inside the screen.
            float x = Mathf.Clamp(anchor.x * screen.x, 0f, screen.x - size.x);
            float y = Mathf.Clamp(anchor.y * screen.y, 0f, screen.y - size.y);
            return new Rect(x, y, size.x, size.y);
        }

        /// <summary>
        /// The anchor that keeps the dragged rect fully on screen, the whole map included.
        /// </summary>
        internal static Vector2 Drag(Vector2 anchor, Vector2 deltaPx, float heightPercent, float aspect, Vector2 screen)
        {
            Vector2 size = Size(heightPercent, aspect, screen);
            // Deltas become fractions of the screen. Example: a 192-unit move right on a 1920-wide
            // screen adds 0.1 to x, capped at 1 minus the width fraction.
            float x = Mathf.Clamp(anchor.x + deltaPx.x / screen.x, 0f, 1f - size.x / screen.x);
            float y = Mathf.Clamp(anchor.y + deltaPx.y / screen.y, 0f, 1f - size.y / screen.y);
            return new Vector2(x, y);
        }

        /// <summary>
        /// Settle an anchor when it ends a drag. When a coordinate lands within the snap margin of a screen edge
        /// it settles exactly flush against that edge; elsewhere it keeps the 1% grid.
        /// </summary>
        internal static Vector2 Snap(Vector2 anchor, Rect rect, Vector2 screen)
        {
            float maxAnchorX = 1f - rect.width / screen.x;
            float maxAnchorY = 1f - rect.height / screen.y;

            float x;
            // Being within 12 units of the left or bottom edge is tested first, then the right or
            // top; only otherwise is the anchor rounded to 0.01 and clamped.
            if (rect.xMin <= EdgeSnapPixels) x = 0f;
            else if (screen.x - rect.xMax <= EdgeSnapPixels) x = maxAnchorX;
            else x = Mathf.Clamp(Mathf.Round(anchor.x / Grid) * Grid, 0f, maxAnchorX);

            float y;
            if (rect.yMin <= EdgeSnapPixels) y = 0f;
            else if (screen.y - rect.yMax <= EdgeSnapPixels) y = maxAnchorY;
            else y = Mathf.Clamp(Mathf.Round(anchor.y / Grid) * Grid, 0f, maxAnchorY);

            return new Vector2(x, y);
        }

        /// <summary>
        /// Drag the handle to resize. Height only: the width follows the aspect ratio.
        /// </summary>
        internal static float Resize(float heightPercent, float deltaPx, Vector2 screen)
        {
            // Example: 22% plus a 54-unit drag on a 1080-high screen gives 22 + 5 = 27%.
            return Mathf.Clamp(heightPercent + deltaPx / screen.y * 100f, MinHeightPercent, MaxHeightPercent);
        }
    }
}
