/*
 * Clips a bearing ray from a world point to the minimap panel and cuts it into dashes measured in
 * map pixels, writing segment ends into the caller's array.
 */
namespace Minimap;

using UnityEngine;

// The straight-bearing reference line and its geometry.
internal static class AimLine
{
    internal const float DashPx = 9f;
    internal const float GapPx = 6f;

    // Writes the dash segments of the bearing ray from `startWorld` along `yawDeg`
    // (compass convention: forward = (sin, cos) on the horizontal plane), clipped to the
    // panel's rectangle in map pixels. Pair p occupies output[2p] / output[2p+1].
    internal static int Dashes(MapFrame frame, Vector2 startWorld, float yawDeg,
        float dashPx, float gapPx, Vector2[] output)
    {
        if (frame.PixelsPerMetre <= 0f || dashPx <= 0f || output == null || output.Length < 2)
            return 0;

        float r = yawDeg * Mathf.Deg2Rad;
        // Projecting a point one metre ahead and normalising the difference makes t count map
        // pixels, so dash and gap lengths stay in pixels at any zoom.
        Vector2 p = frame.WorldToMap(startWorld),
                q = frame.WorldToMap(startWorld + new Vector2(Mathf.Sin(r), Mathf.Cos(r)));
        Vector2 d = q - p;
        if (d.sqrMagnitude < 1e-8f) return 0;
        d.Normalize();

        Vector2 half = frame.SizePx * 0.5f;
        // enter starts at 0, so only the part ahead of the start is drawn. Each Slab call narrows
        // [enter, exit] to the panel's span of ±half its size on one axis.
        float enter = 0f, exit = float.MaxValue;
        if (!Slab(p.x, d.x, half.x, ref enter, ref exit) ||
            !Slab(p.y, d.y, half.y, ref enter, ref exit) ||
            exit <= enter) return 0;

        // A negative gap counts as none.
        var step = dashPx + Mathf.Max(0f, gapPx);
        int count = 0, capacity = output.Length / 2;
        // Dashes stay aligned to the start point, not the panel edge. With dash 9 and gap 6 (step
        // 15) and enter 40, t starts at 30, that dash clips away entirely, and the next runs
        // 45–54.
        float t = Mathf.Floor(enter / step) * step;
        while (t < exit && count < capacity)
        {
            float a = Mathf.Max(t, enter), b = Mathf.Min(t + dashPx, exit);
            if (b > a)
            {
                output[2 * count] = p + d * a;
                output[2 * count + 1] = p + d * b;
                count++;
            }
            t += step;
        }
        return count;
    }

    static bool Slab(float p, float d, float half, ref float enter, ref float exit)
    {
        if (Mathf.Abs(d) < 1e-6f) return p >= -half && p <= half; // degenerate: parallel
        var t1 = (-half - p) / d;
        var t2 = (half - p) / d;
        if (t1 > t2) { var s = t1; t1 = t2; t2 = s; }
        enter = Mathf.Max(enter, t1);
        exit = Mathf.Min(exit, t2);
        return true;
    }
}
