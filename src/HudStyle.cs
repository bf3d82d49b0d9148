/*
 * Adopts the game's wind badge as the overlay's HUD style source and keeps its colours in step.
 * Tick finds a badge, one announced by hooks or, without hooks, by a throttled scene search, and
 * Borrow copies its font, text colour, sprites, image types and part geometry once per adoption,
 * bumping Version so drawers restyle. After that each Tick only re-reads the three image colours,
 * and drops the badge to be found again if any image is gone.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Minimap;

/// The game's HUD look, copied from its wind badge: font, text colour, the badge's sprites, their colours and
/// geometry. Until a badge is found the fallback palette is used.
internal sealed class HudStyle {
    /// The announced live instance; Tick prefers it to a scene search.
    internal static WindInfoUi Announced;
    internal static bool Hooked;

    internal int Version { get; private set; }

    internal TMP_FontAsset Font { get; private set; }

    internal Material FontMaterial { get; private set; }

    internal Color TextColour { get; private set; } = new Color32(235, 235, 235, 255);

    internal static readonly Color FallbackBackground = new Color32(52, 168, 92, 255);

    internal static readonly Color FallbackArrow = new Color32(120, 226, 255, 255);

    internal static readonly Color FallbackOutline = new Color32(18, 52, 72, 255);

    internal Color BackgroundColour { get; private set; } = FallbackBackground;

    internal Color ArrowColour { get; private set; } = FallbackArrow;

    internal Color OutlineColour { get; private set; } = FallbackOutline;

    internal Sprite BackgroundSprite { get; private set; }

    internal Sprite ArrowSprite { get; private set; }

    internal Sprite OutlineSprite { get; private set; }

    internal Image.Type BackgroundType { get; private set; }

    internal Image.Type ArrowType { get; private set; }

    internal Image.Type OutlineType { get; private set; }

    internal Rect BackgroundRect { get; private set; }

    internal Rect ArrowRect { get; private set; }

    internal Rect OutlineRect { get; private set; }

    internal bool FromGame { get; private set; }

    private WindInfoUi _ui;
    private Image _background;
    private Image _arrow;
    private Image _outline;
    private float _nextLook;
    /// <summary>
    /// Static, so the adoption message is logged once per process, not once per instance.
    /// </summary>
    private static bool _logged;

    /// Main-thread adopter: takes the announced badge or, without hooks, searches the scene every two seconds.
    internal void Tick(float now) {
        if (!GameAccess.FeatureWorks(GameAccess.HudStyleFeature)) return;
        if (_ui == null) {
            if (Announced != null) _ui = Announced;
            else {
                // With hooks in place, adoption waits for an announcement instead of searching.
                if (Hooked || now < _nextLook) return;
                _nextLook = now + 2f;
                // Includes inactive objects, so a hidden badge can still be adopted.
                _ui = UnityEngine.Object.FindAnyObjectByType<WindInfoUi>(FindObjectsInactive.Include);
            }
            // Nothing is adopted unless every part is present; the next try starts over.
            if (_ui == null || !Borrow()) { _ui = null; return; }
        }
        // A destroyed image drops the badge for re-adoption; the copied style and FromGame stay as
        // they were.
        if (_background == null || _arrow == null || _outline == null) { _ui = null; return; }

        // Colours follow the game's badge every tick.
        BackgroundColour = _background.color;
        ArrowColour = _arrow.color;
        OutlineColour = _outline.color;
    }

    /// Copies the font, text colour, the three images' sprites and types, and the parts' geometry relative to the
    /// background. Returns false and copies nothing when any part is missing.
    private bool Borrow() {
        if (!GameAccess.TryWindParts(_ui, out var text, out _background, out _arrow, out _outline)) return false;
        if (text.font == null || _background.sprite == null || _arrow.sprite == null || _outline.sprite == null)
            return false;
        Font = text.font;
        FontMaterial = text.fontSharedMaterial;
        TextColour = text.color;
        BackgroundSprite = _background.sprite;
        ArrowSprite = _arrow.sprite;
        OutlineSprite = _outline.sprite;
        BackgroundType = _background.type;
        ArrowType = _arrow.type;
        OutlineType = _outline.type;

        // Arrow and outline are measured in the background's local frame.
        var bg = _background.rectTransform;
        BackgroundRect = bg.rect;
        ArrowRect = Measure(_arrow.rectTransform, bg);
        OutlineRect = Measure(_outline.rectTransform, bg);
        FromGame = true;
        Version++;
        if (!_logged) Plugin.Log.LogInfo("Info strip: using the game's HUD font and wind badge.");
        _logged = true;
        return true;
    }

    /// Where the part's rect centre lands in the background's local frame, and its size scaled into that frame.
    private static Rect Measure(RectTransform part, RectTransform bg) {
        // Maps the part's centre through world space into the background's local frame.
        var centre = (Vector2)bg.InverseTransformPoint(part.TransformPoint(part.rect.center));
        var partScale = part.lossyScale;
        var bgScale = bg.lossyScale;
        // Scaled by the ratio of lossy scales: a part 10 wide at scale 2 under a background at
        // scale 1 measures 20.
        var size = new Vector2(part.rect.width * SafeRatio(partScale.x, bgScale.x), part.rect.height * SafeRatio(partScale.y, bgScale.y));
        return new Rect(centre - size * 0.5f, size);
    }

    /// |a/b|, or 1 when b is near zero.
    private static float SafeRatio(float a, float b) {
        // The absolute value also turns a mirrored (negative) scale into a positive size.
        return Mathf.Abs(b) < 1e-6f ? 1f : Mathf.Abs(a / b);
    }
}
