/*
 * Builds every sprite the minimap uses, once, on the first call to Create. Simple marks are
 * painted at once from supersampled distance tests, and panel backgrounds from an analytic
 * coverage ramp. Shaped icons start as blank transparent textures; a thread-pool worker computes
 * their pixels from IconPixel, and Tick uploads each finished set on the main thread. Create, the
 * worker and Tick share PendingIcons, _iconPixels, _iconsDrawn and _iconError, with list index i
 * matching pixel slot i. Tick must therefore keep being called after Create until the list
 * empties.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

namespace Minimap
{
    internal static class Sprites
    {
        private static readonly Color32 Outline = new Color32(20, 20, 24, 255);

        private static readonly Color32 White = new Color32(255, 255, 255, 255);

        private static readonly Color32 Clear = new Color32(0, 0, 0, 0);

        // The crate's right-hand face.
        private static readonly Color32 Shade = new Color32(184, 184, 184, 255);
        /// <summary>
        /// These are icon units in which y grows downward on screen, because IconPixels flips y;
        /// the tip at -0.92 therefore points up.
        /// </summary>
        private static readonly Vector2[] YouShape =
        {
            new Vector2(0f, -0.92f),
            new Vector2(0.72f, 0.82f),
            new Vector2(0f, 0.42f),
            new Vector2(-0.72f, 0.82f)
        };

        /// <summary>
        /// A plain triangle, smaller than the You arrow and without its notch.
        /// </summary>
        private static readonly Vector2[] PlayerShape =
        {
            new Vector2(0f, -0.8f),
            new Vector2(0.62f, 0.7f),
            new Vector2(-0.62f, 0.7f)
        };

        // The tee, in -1..1.
        private static readonly Vector2[] TeeShape =
        {
            new Vector2(-0.72f, -0.72f),
            new Vector2(0.72f, -0.72f),
            new Vector2(0.72f, -0.48f),
            new Vector2(0.16f, -0.38f),
            new Vector2(0.05f, 0.92f),
            new Vector2(-0.05f, 0.92f),
            new Vector2(-0.16f, -0.38f),
            new Vector2(-0.72f, -0.48f)
        };

        /// <summary>
        /// A six-sided outline with a vertex at its top and bottom; CrateRight and the seams inside
        /// split it into faces.
        /// </summary>
        private static readonly Vector2[] CrateShape =
        {
            new Vector2(0f, -0.92f),
            new Vector2(0.8f, -0.5f),
            new Vector2(0.8f, 0.5f),
            new Vector2(0f, 0.92f),
            new Vector2(-0.8f, 0.5f),
            new Vector2(-0.8f, -0.5f)
        };

        /// <summary>
        /// Points up, like the other arrows; WindArrow and WindArrowOutline both fill it.
        /// </summary>
        private static readonly Vector2[] WindArrowShape =
        {
            new Vector2(0f, -0.8f),
            new Vector2(0.62f, -0.05f),
            new Vector2(0.26f, -0.05f),
            new Vector2(0.26f, 0.75f),
            new Vector2(-0.26f, 0.75f),
            new Vector2(-0.26f, -0.05f),
            new Vector2(-0.62f, -0.05f)
        };

        /// <summary>
        /// Both come from PadOutline; the band between this footprint and PadInner becomes the
        /// pad's dark rim.
        /// </summary>
        private static readonly Vector2[] PadShape = PadOutline(1f);

        private static readonly Vector2[] PadInner = PadOutline(0.83f);

        /// <summary>
        /// The quadrilateral from the right-hand edge in to the centre seam; pixels inside it take
        /// Shade.
        /// </summary>
        private static readonly Vector2[] CrateRight =
        {
            new Vector2(0.8f, -0.5f),
            new Vector2(0f, -0.08f),
            new Vector2(0f, 0.92f),
            new Vector2(0.8f, 0.5f)
        };

        // Outline width of the painted icons, in their -1..1 units.
        private const float Rim = 0.1f;

        /// <summary>
        /// Edge length of every painted icon texture and both rounded panel textures.
        /// </summary>
        private const int IconSize = 64;

        /// <summary>
        /// Icons waiting for pixels, in the order MakeIcon queued them. That order is the index
        /// into _iconPixels and the order in which _iconsDrawn counts.
        /// </summary>
        private static readonly List<(Icon icon, Texture2D texture)> PendingIcons = new();

        /// <summary>
        /// The worker writes these, one slot per pending icon, and Tick empties each slot once it
        /// is uploaded.
        /// </summary>
        private static Color32[][] _iconPixels;
        /// <summary>
        /// How many leading slots of _iconPixels the worker has filled; it only rises, through
        /// Interlocked.
        /// </summary>
        private static int _iconsDrawn;
        /// <summary>
        /// Set by the worker if drawing throws; Tick logs it and clears it.
        /// </summary>
        private static Exception _iconError;

        internal static Sprite Arrow { get; private set; }

        internal static Sprite Player { get; private set; }

        internal static Sprite Dot { get; private set; }

        internal static Sprite Ring { get; private set; }

        internal static Sprite Flag { get; private set; }

        internal static Sprite Tee { get; private set; }

        internal static Sprite ItemBox { get; private set; }

        internal static Sprite Diamond { get; private set; }

        internal static Sprite JumpPad { get; private set; }

        internal static Sprite JumpPadUp { get; private set; }

        internal static Sprite WindDisc { get; private set; }

        internal static Sprite WindArrow { get; private set; }

        internal static Sprite WindArrowOutline { get; private set; }

        // Rounded panel backgrounds: Rounded is a filled rounded
        // rectangle, RoundedOutline holds only a rim inside the shape.
        internal static Sprite Rounded { get; private set; }

        internal static Sprite RoundedOutline { get; private set; }

        // Unity's built-in font.
        internal static Font Font { get; private set; }

        /// <summary>
        /// A second call does nothing, since Arrow is assigned first. Every MakeIcon call must come
        /// before DrawIconsInBackground, which snapshots the pending list once.
        /// </summary>
        internal static void Create()
        {
            if (Arrow != null)
            {
                return;
            }

            Arrow = MakeIcon(Icon.You);
            Player = MakeIcon(Icon.Player);

            // A 32-pixel disc: white out to radius 13, then a dark ring out to 15.5.
            Dot = Make(32, (x, y) => Disc(x, y, 16f, 13f, 2.5f));

            Ring = Make(32, (x, y) =>
            {
                float d = Vector2.Distance(new Vector2(x, y), new Vector2(16f, 16f));
                // A white band between radius 11.5 and 15 from the centre, clear elsewhere.
                return d is >= 11.5f and <= 15f ? White : Clear;
            });

            Flag = MakeIcon(Icon.Flag);
            Tee = MakeIcon(Icon.Tee);
            ItemBox = MakeIcon(Icon.Crate);

            Diamond = Make(32, (x, y) =>
            {
                // Taxicab distance from the centre makes a square turned 45 degrees: white up to
                // 10.5, dark up to 14.
                float d = Mathf.Abs(x - 16f) + Mathf.Abs(y - 16f);
                return d <= 10.5f ? White : d <= 14f ? Outline : Clear;
            });

            JumpPad = MakeIcon(Icon.JumpPad);
            JumpPadUp = MakeIcon(Icon.JumpPadUp);
            WindDisc = MakeIcon(Icon.WindDisc);
            WindArrow = MakeIcon(Icon.WindArrow);
            WindArrowOutline = MakeIcon(Icon.WindArrowOutline);
            Rounded = MakeRounded(IconSize, 16f);
            RoundedOutline = MakeRounded(IconSize, 3f, 3f);
            // Loaded from Unity's built-in resources, not painted.
            Font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            DrawIconsInBackground();
        }

        // Every icon's pixel, in one place.
        // x and y run -1..1, the shape about its own middle.
        internal static Color32 IconPixel(Icon icon, float x, float y)
        {
            var p = new Vector2(x, y);
            // r is the distance from the icon's middle, which the round icons test against.
            float r = p.magnitude;
            switch (icon)
            {
                case Icon.You:
                    // The polygon icons share one recipe: a Rim-wide dark band straddling the
                    // outline, white inside and clear outside.
                    return Painted(
                        InPolygon(p, YouShape),
                        PolygonDistance(p, YouShape), Clear, White);
                case Icon.Player:
                    return Painted(
                        InPolygon(p, PlayerShape),
                        PolygonDistance(p, PlayerShape), Clear, White);
                case Icon.Tee:
                    return Painted(
                        InPolygon(p, TeeShape),
                        PolygonDistance(p, TeeShape), Clear, White);
                // Passing |r - 0.9| as the edge distance gives a dark band from radius 0.8 to 1.0
                // round a white disc.
                case Icon.Flag:
                    // A white disc with a dark pole and pennant over it.
                    Color32 flag = Painted(
                        r <= 0.9f,
                        Mathf.Abs(r - 0.9f), Clear, White);
                    // The pole is a thin upright bar left of centre. Pole and pennant are tested
                    // after the disc and return dark outright, so they paint over both the white
                    // fill and the rim.
                    bool mast = x >= -0.32f && x <= -0.2f
                                && y >= -0.55f && y <= 0.57f;
                    // The pennant is a triangle pointing right from the upper part of the pole;
                    // InTriangle accepts it whichever way its corners wind.
                    bool pen = InTriangle(
                        p,
                        new Vector2(-0.22f, -0.55f),
                        new Vector2(0.5f, -0.32f),
                        new Vector2(-0.22f, -0.08f));
                    return mast || pen ? Outline : flag;
                case Icon.Crate:
                    // The right face is a fill change instead of a stroke.
                    Color32 crate = Painted(
                        InPolygon(p, CrateShape),
                        PolygonDistance(p, CrateShape), Clear, White);
                    // Shade overrides whatever Painted gave inside the right face, including the
                    // white fill.
                    if (InPolygon(p, CrateRight))
                    {
                        crate = Shade;
                    }
                    // The inner edges, thinner than the outline.
                    var seam = new Vector2(0f, -0.08f);
                    // Measures the distance to three seams that meet at the centre point: one to
                    // each upper side corner and one down to the bottom vertex. Anything within
                    // 0.06 of a seam is dark.
                    float rule = Mathf.Min(
                        Mathf.Min(SegDist(p, new Vector2(-0.8f, -0.5f), seam),
                                  SegDist(p, seam, new Vector2(0.8f, -0.5f))),
                        SegDist(p, seam, new Vector2(0f, 0.92f)));
                    return rule > 0.06f ? crate : Outline;
                case Icon.JumpPad:
                    // The pad's footprint: filled light, one dark rim
                    // round the whole plate, and a dark chevron in the
                    // middle.
                    if (!InPolygon(p, PadShape))
                    {
                        return Clear;
                    }
                    // A point inside the outer footprint but outside the inner one, scaled by
                    // 0.83, lies on the rim.
                    if (!InPolygon(p, PadInner))
                    {
                        return Outline;
                    }
                    // The chevron's nose sits just above centre and its arms run down to either
                    // side, so it points up; anything within 0.07 of an arm is dark.
                    Vector2 nose = new Vector2(0f, -0.15f);
                    float chevron = Mathf.Min(
                        SegDist(p, new Vector2(-0.34f, 0.25f), nose),
                        SegDist(p, nose, new Vector2(0.34f, 0.25f)));
                    return chevron <= 0.07f ? Outline : White;
                case Icon.JumpPadUp:
                    // A rounded box with a dark rim and a dark ring in
                    // the middle.
                    if (RoundedBoxDistance(p, 0.78f, 0.2f) > 0f)
                    {
                        return Clear;
                    }
                    // The band between the outer box (half 0.78, corner 0.2) and the inner one
                    // (half 0.64, corner 0.14) is the rim.
                    if (RoundedBoxDistance(p, 0.64f, 0.14f) > 0f)
                    {
                        return Outline;
                    }
                    // A ring 0.13 wide centred on radius 0.24.
                    return Mathf.Abs(r - 0.24f) <= 0.065f ? Outline : White;
                // The disc reaches radius 1.12, just inside the ±1.2 that the texture spans.
                case Icon.WindDisc:
                    // A disc behind the glyph so the arrow reads over any
                    // ground colour.
                    return r <= 1.12f ? White : Clear;
                case Icon.WindArrow:
                    // A rotatable arrow glyph.
                    return InPolygon(p, WindArrowShape) ? White : Clear;
                case Icon.WindArrowOutline:
                    // The same arrow, one rim wider.
                    return InPolygon(p, WindArrowShape) || PolygonDistance(p, WindArrowShape) <= 0.14f
                        ? White : Clear;
                // Unknown icons come out fully transparent.
                default:
                    return Clear;
            }
        }

        // The jump pad's footprint, scaled about a point just above its
        // centre, with its nose pointing up.
        private static Vector2[] PadOutline(float k)
        {
            // The full-size footprint, with a point at the top and a flat base, before scaling.
            var p = new[]
            {
                new Vector2(0f, -0.92f), new Vector2(0.76f, -0.36f),
                new Vector2(0.76f, 0.78f), new Vector2(-0.76f, 0.78f),
                new Vector2(-0.76f, -0.36f)
            };
            for (int i = 0; i < p.Length; i++)
            {
                // Scales about (0, -0.05): y' = (y + 0.05) * k - 0.05. E.g. at k 0.83 the tip at
                // -0.92 moves to -0.7721, the base at 0.78 moves to 0.6389, and x 0.76 becomes
                // 0.6308.
                p[i] = new Vector2(p[i].x * k, (p[i].y + 0.05f) * k - 0.05f);
            }

            return p;
        }

        // One colour all round the outline, Rim wide, then the fill
        // inside and the underlay outside.
        private static Color32 Painted(bool inside, float edge, Color32 under, Color32 fill)
        {
            // The band straddles the edge: any point within Rim of it, inside or out, is dark, so
            // the outline is 0.2 wide in total.
            if (edge <= Rim)
            {
                return Outline;
            }

            return inside ? fill : under;
        }

        /// <summary>
        /// Runs an even-odd test, counting the edges that a ray running right from p crosses. The
        /// straddle check ahead of the division skips horizontal edges, so their zero height is
        /// never divided by.
        /// </summary>
        private static bool InPolygon(Vector2 p, Vector2[] poly)
        {
            bool inside = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                if ((poly[i].y > p.y) != (poly[j].y > p.y)
                    && p.x < (poly[j].x - poly[i].x) * (p.y - poly[i].y)
                             / (poly[j].y - poly[i].y) + poly[i].x)
                {
                    inside = !inside;
                }
            }

            return inside;
        }

        /// <summary>
        /// Returns the unsigned distance to the nearest edge. j trails i, so the closing edge from
        /// the last vertex back to the first is included.
        /// </summary>
        private static float PolygonDistance(Vector2 p, Vector2[] poly)
        {
            float distance = float.MaxValue;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                distance = Mathf.Min(distance, SegDist(p, poly[j], poly[i]));
            }

            return distance;
        }

        // A flat white disc with an outline ring.
        private static Color32 Disc(float x, float y, float centre, float radius, float outline)
        {
            // Distances are in texels from (centre, centre); Dot passes 16 as the centre.
            float d = Vector2.Distance(new Vector2(x, y), new Vector2(centre, centre));

            if (d <= radius)
            {
                return White;
            }

            return d <= radius + outline ? Outline : Clear;
        }

        /// <summary>
        /// Inside the triangle the three signs agree, whichever way it winds. A zero counts as
        /// either sign, so points on an edge are inside.
        /// </summary>
        private static bool InTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            float d1 = Cross(p, a, b);
            float d2 = Cross(p, b, c);
            float d3 = Cross(p, c, a);
            bool negative = d1 < 0 || d2 < 0 || d3 < 0;
            bool positive = d1 > 0 || d2 > 0 || d3 > 0;

            return !(negative && positive);
        }

        /// <summary>
        /// The 2D cross product of (p - b) and (a - b); its sign tells which side of line ab p lies
        /// on.
        /// </summary>
        private static float Cross(Vector2 p, Vector2 a, Vector2 b)
            => (p.x - b.x) * (a.y - b.y) - (a.x - b.x) * (p.y - b.y);

        /// <summary>
        /// Projects p onto ab, clamps the projection to the segment's ends, and measures to that
        /// nearest point.
        /// </summary>
        private static float SegDist(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float f = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);

            return Vector2.Distance(p, a + ab * f);
        }

        // Supersampled, because an icon shrunk to pixel size simply drops
        // shapes that vanish under one sample per pixel.
        private static Sprite Make(int size, Func<float, float, Color32> pixel)
        {
            // Bilinear, with no mipmaps; Apply(false, true) uploads the pixels and drops the CPU
            // copy, so these textures are not rewritten later.
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp
            };
            t.SetPixels32(Supersample(size, pixel));
            t.Apply(false, true);

            return Sprite.Create(t, new Rect(0, 0, size, size), new Vector2(.5f, .5f));
        }

        /// <summary>
        /// Averages a 4×4 grid of samples taken at sub-texel centres. Colour is weighted by alpha,
        /// so clear samples, whose colour is black, do not darken edges. E.g. 8 opaque white
        /// samples and 8 clear ones give white at alpha 127 rather than mid-grey.
        /// </summary>
        private static Color32[] Supersample(int size, Func<float, float, Color32> pixel)
        {
            const int s = 4;
            var pixels = new Color32[size * size];

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    int r = 0, g = 0, b = 0, a = 0;

                    for (int sy = 0; sy < s; sy++)
                    {
                        for (int sx = 0; sx < s; sx++)
                        {
                            // The sample offsets inside each texel are 0.125, 0.375, 0.625 and
                            // 0.875.
                            Color32 c = pixel(x + (sx + .5f) / s, y + (sy + .5f) / s);
                            r += c.r * c.a;
                            g += c.g * c.a;
                            b += c.b * c.a;
                            a += c.a;
                        }
                    }

                    // Row-major with row 0 at the bottom, the order SetPixels32 expects; a texel
                    // with no coverage is stored as transparent black.
                    pixels[y * size + x] = a == 0
                        ? Clear
                        : new Color32((byte)(r / a), (byte)(g / a), (byte)(b / a), (byte)(a / (s * s)));
                }
            }

            return pixels;
        }

        // A blank, mipmapped texture for now; its pixels are drawn on a
        // worker thread and uploaded by Tick.
        private static Sprite MakeIcon(Icon icon)
        {
            // Mipmapped with trilinear filtering, so icons stay smooth when drawn small.
            var t = new Texture2D(IconSize, IconSize, TextureFormat.RGBA32, true)
            {
                filterMode = FilterMode.Trilinear,
                wrapMode = TextureWrapMode.Clamp
            };

            // A fresh Color32 array is all zeros, so the texture starts fully transparent. It
            // stays readable so that Tick can write into it later.
            t.SetPixels32(new Color32[IconSize * IconSize]);
            t.Apply(updateMipmaps: true, makeNoLongerReadable: false);

            // The list index taken here becomes this icon's slot in _iconPixels.
            PendingIcons.Add((icon, t));

            return Sprite.Create(t, new Rect(0, 0, IconSize, IconSize), new Vector2(.5f, .5f));
        }

        // Draws every pending icon's pixels off the main thread.
        private static void DrawIconsInBackground()
        {
            // Copies the icon ids out, so the worker never reads PendingIcons, which Tick changes
            // on the main thread.
            var icons = new Icon[PendingIcons.Count];
            for (int i = 0; i < icons.Length; i++)
            {
                icons[i] = PendingIcons[i].icon;
            }

            // Allocated before the work is queued, so Tick can index it as soon as the count
            // moves.
            _iconPixels = new Color32[icons.Length][];

            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // Icons are drawn in list order. If one throws, the loop stops, and the icons
                    // drawn before it stay counted.
                    for (int i = 0; i < icons.Length; i++)
                    {
                        _iconPixels[i] = IconPixels(icons[i], IconSize);
                        // Published AFTER the array: a tick that sees
                        // this count already sees what it counts.
                        Interlocked.Increment(ref _iconsDrawn);
                    }
                }
                catch (Exception ex)
                {
                    _iconError = ex;
                }
            });
        }

        // Applies icons whose pixels have arrived; the placeholder holds
        // until then.
        internal static void Tick()
        {
            // A failure is logged once; clearing the list stops any further uploads.
            if (_iconError != null)
            {
                Plugin.Log.LogError($"The minimap's icons could not be drawn: {_iconError}");
                _iconError = null;
                PendingIcons.Clear();
            }

            // The count the worker has published, read before touching
            // _iconPixels: every drawn slot is filled before its count.
            int uploaded = Interlocked.CompareExchange(ref _iconsDrawn, 0, 0);

            for (int i = 0; i < PendingIcons.Count && i < uploaded; i++)
            {
                Texture2D texture = PendingIcons[i].texture;
                // The texture may have been destroyed in the meantime.
                if (texture == null)
                {
                    continue;
                }

                // Each slot is applied once and then released. This Apply builds the mipmaps and
                // drops the CPU copy.
                if (_iconPixels[i] != null)
                {
                    texture.SetPixels32(_iconPixels[i]);
                    texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
                    _iconPixels[i] = null;
                }
            }

            // Everything uploaded, so the list can go.
            if (PendingIcons.Count > 0 && uploaded >= PendingIcons.Count)
            {
                PendingIcons.Clear();
            }
        }

        // The icon's pixels, supersampled, with y flipped so the shape
        // stands upright in the texture.
        internal static Color32[] IconPixels(Icon icon, int size)
        {
            // Maps texel coordinates to icon units across -1.2..1.2 rather than -1..1, leaving
            // room for outlines beyond the shape. At size 64, x 0 maps to -1.2, x 32 to 0, and y 0
            // (the bottom row) to +1.2.
            return Supersample(size, (x, y) => IconPixel(icon,
                x / size * 2.4f - 1.2f, 1.2f - y / size * 2.4f));
        }

        // How much of a rounded box, less its inner part when outlined,
        // covers the texel, measured at the texel's centre.
        internal static float Coverage(int x, int y, int size, float radius, float outline)
        {
            // p is measured in texels from the centre of the texture.
            var p = new Vector2(x + .5f - size * .5f, y + .5f - size * .5f);
            float half = size * .5f;
            // Turns the signed distance into a one-texel ramp: -0.5 or deeper inside gives 1, +0.5
            // or further out gives 0, and a point on the edge gives 0.5.
            float c = Mathf.Clamp01(.5f - RoundedBoxDistance(p, half, radius));

            if (outline > 0f)
            {
                // Multiplies by how far the texel lies outside an inner box shrunk by outline,
                // leaving only a rim outline texels wide. The inner corner radius shrinks by
                // outline but not below 0.
                c *= Mathf.Clamp01(.5f + RoundedBoxDistance(p, half - outline, Mathf.Max(radius - outline, 0)));
            }

            return c;
        }

        /// <summary>
        /// Signed distance to an axis-aligned rounded box centred on the origin, negative inside.
        /// E.g. the centre of a box with half 32 and radius 16 gives 0 + (-16) - 16 = -32.
        /// </summary>
        private static float RoundedBoxDistance(Vector2 p, float half, float radius)
        {
            float ax = Mathf.Abs(p.x) - (half - radius);
            float ay = Mathf.Abs(p.y) - (half - radius);

            return new Vector2(Mathf.Max(ax, 0), Mathf.Max(ay, 0)).magnitude
                   + Mathf.Min(Mathf.Max(ax, ay), 0) - radius;
        }

        private static Sprite MakeRounded(int size, float radius, float outline = 0f)
        {
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp
            };

            // Raw texels, not supersampled, so a thin rim stays crisp.
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Coverage in 0..1 becomes alpha, truncated to a byte.
                    byte a = (byte)(Coverage(x, y, size, radius, outline) * 255f);

                    // White, so the colour comes from whatever draws it.
                    pixels[y * size + x] = new Color32(255, 255, 255, a);
                }
            }

            t.SetPixels32(pixels);
            t.Apply(false, true);

            // Nine-slice border just past the corner radius or the
            // outline, whichever is wider.
            float floor = Mathf.Max(radius, outline) + 1f;
            // 100 pixels per unit, no extrusion and a full-rect mesh. The nine-slice border comes
            // to 17 on each side for Rounded and 4 for RoundedOutline.
            return Sprite.Create(t, new Rect(0, 0, size, size), new Vector2(.5f, .5f), 100f, 0,
                SpriteMeshType.FullRect, new Vector4(floor, floor, floor, floor));
        }
    }
}
