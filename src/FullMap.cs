/*
 * Works out what the full-screen map shows and where. FullMap fits the whole hole into a panel
 * turned so the tee-to-cup line points up, Zoomed narrows that fit around a focus point, and
 * PanelRect places the panel on the canvas. FullMapInput decides each frame whether the map is
 * open, and FullMapZoom keeps the zoom factor fed to Zoomed, resetting it on each open and close.
 */
using UnityEngine;

namespace Minimap;

internal enum FullMapMode {
    Hold,
    Toggle
}

internal enum FullMapPosition {
    Centre,
    Left,
    Right
}

/// The world frame the big-map panel views: its centre, its rotation, the metres it spans across and the panel size.
internal struct FullMapView {
    internal Vector2 CentreWorld;
    internal float YawDeg;
    internal float MetresAcross;
    internal Vector2 PanelSize;
}

/// Fit maths for the big map: a box around the hole's shapes, the tee and the cup in the tee-to-cup frame.
internal static class FullMap {
    internal const float MaxHeightFraction = 0.88f;
    internal const float MaxWidthFraction = 0.92f;
    private const float MarginFraction = 0.04f;
    private const float MinMetres = 20f;
    private const float SideMarginFraction = 0.02f;

    internal static Rect PanelRect(Vector2 panel, Vector2 canvas, FullMapPosition position) {
        // Side margin is 2% of canvas width: on a 1920-wide canvas an 800-wide Right panel starts
        // at 1920 − 38.4 − 800 = 1081.6; the clamp puts a panel wider than the canvas at x 0.
        float edgeMargin = SideMarginFraction * canvas.x;
        float x = position == FullMapPosition.Right ? canvas.x - edgeMargin - panel.x
            : position == FullMapPosition.Left ? edgeMargin
            : 0.5f * (canvas.x - panel.x);
        return new Rect(new Vector2(Mathf.Clamp(x, 0f, Mathf.Max(0f, canvas.x - panel.x)),
            0.5f * (canvas.y - panel.y)), panel);
    }

    /// <summary>Whole-hole fit, rotated so the tee-to-cup line points up; the panel keeps the content's aspect
    /// within the canvas limits.</summary>
    internal static FullMapView Fit(Vector2? tee, Vector2 cup, System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<Vector2>> polygons,
        Rect mapRect, Vector2 canvas) {
        float yawDeg = 0f;
        if (tee.HasValue) {
            var d = cup - tee.Value;
            // Heading of the cup from the tee, measured from +y towards +x; a tee within 1 m of
            // the cup leaves the map unrotated.
            if (d.sqrMagnitude > 1f) yawDeg = Mathf.Atan2(cup.x - tee.Value.x, cup.y - tee.Value.y) * Mathf.Rad2Deg;
        }

        float yaw = yawDeg * Mathf.Deg2Rad;
        float sin = Mathf.Sin(yaw), cos = Mathf.Cos(yaw);
        float minR = float.MaxValue, maxR = float.MinValue, minAcross = float.MaxValue, maxAcross = float.MinValue;
        void Add(Vector2 p) {
            // r is the coordinate perpendicular to the tee-to-cup line (panel horizontal); across
            // is the coordinate along it (panel vertical).
            float r = p.x * cos - p.y * sin;
            float across = p.x * sin + p.y * cos;
            if (r < minR) minR = r;
            if (r > maxR) maxR = r;
            if (across < minAcross) minAcross = across;
            if (across > maxAcross) maxAcross = across;
        }
        bool hasContent = false;
        if (polygons != null)
            foreach (var poly in polygons)
                for (int v = 0; v < poly.Count; v++) { Add(poly[v]); hasContent = true; }
        // Without any polygon vertex the map rectangle's four corners bound the content; cup and
        // tee are always included.
        if (!hasContent && mapRect.width > 0f && mapRect.height > 0f) {
            Add(mapRect.min);
            Add(mapRect.max);
            Add(new Vector2(mapRect.xMin, mapRect.yMax));
            Add(new Vector2(mapRect.xMax, mapRect.yMin));
        }
        Add(cup);
        if (tee.HasValue) Add(tee.Value);

        // Adds a 4% margin on each side, and never less than 20 m per axis.
        float width = Mathf.Max(MinMetres, (maxR - minR) * (1f + 2f * MarginFraction));
        float height = Mathf.Max(MinMetres, (maxAcross - minAcross) * (1f + 2f * MarginFraction));
        float centreR = 0.5f * (minR + maxR), centreAcross = 0.5f * (minAcross + maxAcross);
        float maxPanelHeight = MaxHeightFraction * canvas.y;
        float maxPanelWidth = MaxWidthFraction * canvas.x;
        float ratio = width / height;
        // Fills 88% of canvas height unless that exceeds 92% of its width: a 300 × 150 m fit on
        // 1920 × 1080 needs 1900.8 > 1766.4, so the panel is 1766.4 × 883.2.
        Vector2 panel = ratio * maxPanelHeight <= maxPanelWidth
            ? new Vector2(ratio * maxPanelHeight, maxPanelHeight)
            : new Vector2(maxPanelWidth, maxPanelWidth / ratio);
        return new FullMapView {
            CentreWorld = new Vector2(centreR * cos + centreAcross * sin, -centreR * sin + centreAcross * cos),
            YawDeg = yawDeg, MetresAcross = height, PanelSize = panel
        };
    }

    /// <summary>Narrows the fit by zoom around focusWorld, keeping the zoomed view inside the fitted one.</summary>
    internal static FullMapView Zoomed(FullMapView fit, float zoom, Vector2 focusWorld) {
        if (zoom <= 1f || fit.PanelSize.y <= 0f) return fit;
        float yaw = fit.YawDeg * Mathf.Deg2Rad;
        float sin = Mathf.Sin(yaw), cos = Mathf.Cos(yaw);
        float across = fit.MetresAcross;
        // Horizontal metres, derived from the panel's aspect.
        float r = across * fit.PanelSize.x / fit.PanelSize.y;
        float zoomedAcross = across / zoom, zoomedR = r / zoom;
        Vector2 offset = focusWorld - fit.CentreWorld;
        // The focus offset is clamped so the zoomed window stays inside the fit: with 200 m across
        // and zoom 2, the centre may move at most 50 m that way.
        float dr = Mathf.Clamp(offset.x * cos - offset.y * sin, -0.5f * (r - zoomedR), 0.5f * (r - zoomedR));
        float dy = Mathf.Clamp(offset.x * sin + offset.y * cos, -0.5f * (across - zoomedAcross), 0.5f * (across - zoomedAcross));
        fit.CentreWorld += new Vector2(dr * cos + dy * sin, -dr * sin + dy * cos);
        fit.MetresAcross = zoomedAcross;
        return fit;
    }
}

/// Hold-vs-toggle latch for the big map; closes whenever it is not allowed.
internal sealed class FullMapInput {
    private bool _open;

    internal bool Update(bool allowed, bool held, bool pressed, FullMapMode mode) {
        // Losing permission closes the map, so in Toggle mode it needs a fresh press to reopen.
        if (!allowed) _open = false;
        else if (mode == FullMapMode.Hold) _open = held;
        else if (pressed) _open = !_open;
        return _open;
    }
}

/// Zoom level for the big map, reset to 1 on open and close. Each scroll notch multiplies by StepPerNotch; holding
/// the stick doubles it StickDoublingsPerSecond times a second. The ceiling is max(1, fitMetres / MinMetres).
internal sealed class FullMapZoom {
    internal const float StepPerNotch = 1.25f;
    internal const float StickDoublingsPerSecond = 1.5f;
    internal const float StickDeadZone = 0.2f;
    internal const float MinMetres = 40f;

    internal float Zoom { get; private set; } = 1f;

    private bool _wasOpen;

    internal void Update(bool open, float notches, float stickY, float dt, float fitMetres) {
        // The first open frame resets to 1, yet input on that same frame still applies.
        if (!open || !_wasOpen) Zoom = 1f;
        _wasOpen = open;
        if (!open) return;

        float zoom = Zoom;
        // Two notches give 1.25² = 1.5625×; a full stick held for one second gives 2^1.5 ≈ 2.83×.
        if (notches != 0f) zoom *= Mathf.Pow(StepPerNotch, notches);
        if (Mathf.Abs(stickY) > StickDeadZone) {
            zoom *= Mathf.Pow(2f, stickY * StickDoublingsPerSecond * dt);
        }

        Zoom = Mathf.Clamp(zoom, 1f, MaxZoom(fitMetres));
    }

    /// Unity wheel units to a notch count.
    internal static float Notches(float rawScrollY) {
        if (rawScrollY == 0f) return 0f;
        // Readings of 60 or more in size count in units of 120 per notch (240 gives 2); smaller
        // non-zero readings count as one notch in their direction.
        return Mathf.Abs(rawScrollY) >= 60f ? rawScrollY / 120f : Mathf.Sign(rawScrollY);
    }

    /// <summary>
    /// A 200 m fit allows up to 5× zoom; a fit of 40 m or less cannot zoom.
    /// </summary>
    internal static float MaxZoom(float fitMetres) => Mathf.Max(1f, fitMetres / MinMetres);
}
