/*
 * Builds the map picture each frame into a render texture the compositor owns, drawing with
 * immediate-mode GL and a UI material. Render sizes the target to the map's area on screen and
 * clears it. It then lays a one-pixel out-of-bounds texture over the whole target, draws the
 * whole-hole texture, and draws each detail tile as a quad placed through the MapFrame's
 * world-to-map mapping. The GPU's vertical orientation is measured once, at construction, by
 * drawing into a tiny target and reading it back, and the result is given out as a UV rectangle
 * for the RawImage. Destroy must be called, because the target, material and texture are hidden
 * from scene cleanup.
 */
using UnityEngine;

namespace Minimap;

/// <summary>
/// The Minimap's own picture of the hole. MapCamera's target is not usable: at some
/// resolutions its capture comes back black, so we draw the terrain's mesh texture ourselves, into a target of
/// our own. Drawn pieces: a neutral ground, the mesh texture stretched over the world rectangle it covers
/// (which is the world-to-picture mapping, since the Minimap's own view is what is drawn), and detail tiles on
/// top, each fading in. The picture shows the out-of-bounds colour outside its rectangle, so a camera that
/// reaches past the hole's edge still shows a ground.
/// </summary>
internal sealed class MapCompositor
{
    /// <summary>Seconds a detail tile takes to replace the tile beneath it, so it does not pop in.</summary>
    private const float TileFadeSeconds = 0.25f;

    /// <summary>
    /// Null until the first Render; EnsureTarget recreates it whenever the wanted pixel size
    /// changes.
    /// </summary>
    private RenderTexture _target;
    private readonly Material _material;
    /// <summary>
    /// One pixel in the out-of-bounds colour, stretched over the whole target as the bottom layer.
    /// </summary>
    private readonly Texture2D _outOfBounds;

    /// <summary>Whether the built-in UI shader writes the vertical the wrong way up on this GPU (see <see cref="DrawsUpsideDown"/>).</summary>
    private readonly bool _flipped;

    /// <summary>What to hand to the RawImage on screen.</summary>
    internal Texture Texture => _target;

    /// <summary>The UV rectangle that shows the picture the right way up.</summary>
    internal Rect UvRect => _flipped ? new Rect(0f, 1f, 1f, -1f) : new Rect(0f, 0f, 1f, 1f);

    internal MapCompositor()
    {
        // The UI-based material the overlay canvases use, rather than the scene's standard one.
        _material = new Material(Canvas.GetDefaultCanvasMaterial()) { hideFlags = HideFlags.HideAndDontSave };
        _outOfBounds = new Texture2D(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        _outOfBounds.SetPixel(0, 0, Palette.OutOfBounds);
        // Uploads the single pixel and drops the CPU copy; the pixel is never changed afterwards.
        _outOfBounds.Apply(false, true);
        // DrawsUpsideDown draws with _material, so the material must be created before this check
        // runs.
        _flipped = DrawsUpsideDown();
        if (_flipped) Plugin.Log.LogInfo("Map pictures come out upside down on this GPU; correcting.");
    }

    internal void Destroy()
    {
        // Release frees the GPU memory before the object goes; all three objects are
        // HideAndDontSave, so no scene unload removes them.
        if (_target != null) { _target.Release(); UnityEngine.Object.Destroy(_target); }
        UnityEngine.Object.Destroy(_material);
        UnityEngine.Object.Destroy(_outOfBounds);
    }

    /// <summary>
    /// Draws the picture into the target, sized to the map's area on screen: <paramref name="scale"/> pixels per
    /// canvas unit, so the picture is as sharp as the canvas it stands behind.
    /// </summary>
    internal void Render(MapFrame frame, Vector2 sizeCanvas, float scale, Texture map, Rect mapWorld, System.Collections.Generic.List<DetailTiles.Tile> tiles, float now)
    {
        // The pixel size is the canvas size times the canvas scale, at least 2 per side; e.g. a
        // 300 x 200 canvas area at scale 1.5 gives a 450 x 300 target.
        int w = Mathf.Max(2, Mathf.RoundToInt(sizeCanvas.x * scale));
        int h = Mathf.Max(2, Mathf.RoundToInt(sizeCanvas.y * scale));
        EnsureTarget(w, h);

        // The active target and the sRGB write state are saved here and restored at the end, so
        // drawing that follows this call is not left aimed at this target.
        var prevTarget = RenderTexture.active;
        var prevSrgb = GL.sRGBWrite;
        RenderTexture.active = _target;
        // sRGB writing follows the target's own flag, so the written colours match the colour
        // space the target stores.
        GL.sRGBWrite = _target.sRGB;
        GL.PushMatrix();
        // One unit per target pixel with the origin at the bottom left, so quad corners are given
        // in target pixels.
        GL.LoadPixelMatrix(0f, w, 0f, h);
        // Clears only colour, to transparent; the target has no depth buffer.
        GL.Clear(false, true, Color.clear);

        Vector2 half = new(w * 0.5f, h * 0.5f);    // picture pixels from the recentring
        DrawQuad(_outOfBounds, new Vector2(0f, 0f), new Vector2(w, 0f), new Vector2(w, h), new Vector2(0f, h), 1f);

        // Draw order sets what covers what: the hole's texture goes over the ground, then the
        // tiles in list order, with later tiles over earlier ones.
        DrawWorldRect(map, mapWorld, frame, scale, half, 1f);
        if (tiles != null)
            foreach (var tile in tiles)
                if (tile.Texture != null)
                    DrawWorldRect(tile.Texture, tile.World, frame, scale, half, Mathf.Clamp01((now - tile.Since) / TileFadeSeconds));

        GL.PopMatrix();
        GL.sRGBWrite = prevSrgb;
        RenderTexture.active = prevTarget;
    }

    /// <summary>Draws a piece of picture over the world rectangle it covers, at its place in the picture.</summary>
    private void DrawWorldRect(Texture tex, Rect world, MapFrame frame, float scale, Vector2 half, float alpha)
    {
        // WorldToMap gives canvas units centred on the map; times scale they become target pixels,
        // and adding half moves the centre to the target's middle. Mapping all four corners lets
        // the quad turn with the frame's rotation instead of staying axis-aligned.
        Vector2 P(Vector2 w) => frame.WorldToMap(w) * scale + half;
        DrawQuad(
            tex,
            P(new(world.xMin, world.yMin)),
            P(new(world.xMax, world.yMin)),
            P(new(world.xMax, world.yMax)),
            P(new(world.xMin, world.yMax)),
            alpha);
    }

    /// <summary>
    /// Corners are bottom-left, bottom-right, top-right and top-left of the texture, paired with
    /// UVs (0,0), (1,0), (1,1) and (0,1); alpha goes in through the vertex colour.
    /// </summary>
    private void DrawQuad(Texture tex, Vector2 p00, Vector2 p10, Vector2 p11, Vector2 p01, float alpha)
    {
        _material.mainTexture = tex;
        // SetPass comes after mainTexture is set, so the pass binds this quad's texture.
        _material.SetPass(0);
        GL.Begin(GL.QUADS);
        GL.Color(new Color(1f, 1f, 1f, alpha));
        GL.TexCoord2(0f, 0f); GL.Vertex3(p00.x, p00.y, 0f);
        GL.TexCoord2(1f, 0f); GL.Vertex3(p10.x, p10.y, 0f);
        GL.TexCoord2(1f, 1f); GL.Vertex3(p11.x, p11.y, 0f);
        GL.TexCoord2(0f, 1f); GL.Vertex3(p01.x, p01.y, 0f);
        GL.End();
    }

    private void EnsureTarget(int w, int h)
    {
        // The same target is reused while the size is unchanged, so a steady view allocates
        // nothing per frame.
        if (_target != null && _target.width == w && _target.height == h) return;
        if (_target != null) { _target.Release(); UnityEngine.Object.Destroy(_target); }

        // No depth buffer, since only flat quads are drawn; clamp wrapping keeps the edges from
        // sampling the opposite side when the RawImage scales the picture.
        _target = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default)
        {
            hideFlags = HideFlags.HideAndDontSave,
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            useMipMap = false,
        };
        _target.Create();
    }

    /// <summary>
    /// Whether this GPU's built-in UI shader writes the vertical the wrong way up: the lower half of a small
    /// target is drawn white and read back, so it is measured here rather than assumed from the device.
    /// </summary>
    private bool DrawsUpsideDown()
    {
        // The test draws the lower half of a 4 x 4 target white over black; a read-back with the
        // top row lit and the bottom row dark means rows are written inverted.
        const int N = 4;
        var rt = new RenderTexture(N, N, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
        var rb = new Texture2D(N, N, TextureFormat.RGBA32, false);
        var prev = RenderTexture.active;
        try
        {
            rt.Create();
            RenderTexture.active = rt;
            GL.PushMatrix();
            GL.LoadPixelMatrix(0f, N, 0f, N);
            GL.Clear(false, true, Color.black);
            DrawQuad(Texture2D.whiteTexture, new Vector2(0f, 0f), new Vector2(N, 0f), new Vector2(N, N / 2f), new Vector2(0f, N / 2f), 1f);
            GL.PopMatrix();
            // ReadPixels copies from the active render texture, which is rt at this point.
            rb.ReadPixels(new Rect(0, 0, N, N), 0, 0, false);
            rb.Apply(false);
            // Row 0 is the bottom row in ReadPixels' bottom-up convention.
            bool bottomLit = rb.GetPixel(1, 0).r > 0.5f;
            bool topLit = rb.GetPixel(1, N - 1).r > 0.5f;
            // Any other result, including both rows lit or both dark, counts as the usual way up.
            return !bottomLit && topLit;
        }
        catch (System.Exception e)
        {
            // On failure the picture is drawn unflipped; the finally block still restores the
            // active target and frees the test objects.
            Plugin.Log.LogWarning("Could not check how map pictures are drawn (" + e.Message + "); assuming the usual way up.");
            return false;
        }
        finally
        {
            RenderTexture.active = prev;
            rt.Release();
            UnityEngine.Object.Destroy(rt);
            UnityEngine.Object.Destroy(rb);
        }
    }
}
