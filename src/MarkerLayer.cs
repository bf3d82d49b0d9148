/*
 * Shows the frame's markers on the canvas through a fixed pool of Images, created once under the
 * given parent. Each frame, Apply walks the whole pool. It places, sizes, rotates, scales and
 * tints the first MarkerCount slots from ViewState.Markers, and it disables every slot past that
 * count, or all of them while the view is hidden. A marker's kind decides its sprite id, size and
 * colour through three lookup switches. The sprite id is cached per slot, so a sprite is only
 * assigned when the id changes.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Minimap;

/// <summary>
/// The markers, as a fixed pool of Images whose sprites are set only when a slot's kind of marker changes.
/// </summary>
internal sealed class MarkerLayer
{
    /// <summary>Generous: the rim list can be longer than the eight gameplay rim tips.</summary>
    private const int PoolSize = 128;

    /// <summary>
    /// Parallel arrays indexed by slot; _lastSprite holds the sprite id last assigned to that slot,
    /// or -1 before any.
    /// </summary>
    private readonly Image[] _images = new Image[PoolSize];
    private readonly RectTransform[] _rects = new RectTransform[PoolSize];
    private readonly int[] _lastSprite = new int[PoolSize];

    internal MarkerLayer(RectTransform parent)
    {
        for (int i = 0; i < PoolSize; i++)
        {
            var go = new GameObject("Marker" + i, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            // Centre anchors and pivot make anchoredPosition an offset from the layer's centre, so
            // a marker's MapPos is taken from the map's middle.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            var img = go.GetComponent<Image>();
            // Markers never catch clicks, and each slot stays hidden until Apply gives it a
            // marker.
            img.raycastTarget = false;
            img.enabled = false;
            _images[i] = img;
            _rects[i] = rt;
            _lastSprite[i] = -1;
        }
    }

    /// <summary>
    /// Positions the pool from the frame's model. Colour and scale are per marker, because one class of marker
    /// (a score ball) covers every colour.
    /// </summary>
    internal void Apply(ViewState state, float time)
    {
        // A hidden view counts as zero markers, so every slot is disabled; markers past the pool's
        // 128 slots are not drawn.
        int n = state.Visible ? state.MarkerCount : 0;
        for (int i = 0; i < PoolSize; i++)
        {
            var img = _images[i];
            if (i >= n)
            {
                // enabled is only written when it changes, so idle slots are not touched every
                // frame.
                if (img.enabled) img.enabled = false;
                continue;
            }
            ref var m = ref state.Markers[i];

            // A marker on the rim always uses sprite 0 at size 13, whatever its kind, and is
            // turned by its RotationDeg.
            int sprite = m.OnRim ? 0 : SpriteId(m.Kind);
            if (_lastSprite[i] != sprite) { img.sprite = SpriteFor(sprite); _lastSprite[i] = sprite; }

            float size = m.OnRim ? 13f : SizeOf(m.Kind);
            // Moving markers pulse by 18% either way at 9 radians per second, about 1.4 pulses a
            // second; e.g. sin = 1 gives 1.18, and sin = -1 gives 0.82.
            float pulseMul = m.Moving ? 1f + 0.18f * Mathf.Sin(time * 9f) : 1f;
            var rt = _rects[i];
            rt.sizeDelta = new Vector2(size, size);
            rt.anchoredPosition = m.MapPos;
            rt.localEulerAngles = new Vector3(0f, 0f, m.RotationDeg);
            // A Scale of zero or below counts as 1, so a marker left at its default value shows at
            // full size.
            float sc = (m.Scale <= 0f ? 1f : m.Scale) * pulseMul;
            rt.localScale = new Vector3(sc, sc, 1f);

            var c = ColourOf(m);
            // Alpha follows the same rule, with zero or below counting as 1; it is then clamped to
            // 0..1 and truncated to a byte, e.g. 0.5 gives 127.
            c.a = (byte)(255 * Mathf.Clamp01(m.Alpha <= 0f ? 1f : m.Alpha));
            img.color = c;
            if (!img.enabled) img.enabled = true;
        }
    }

    /// <summary>Which sprite a kind of marker uses.</summary>
    internal static int SpriteId(MarkerKind kind) => kind switch
    {
        MarkerKind.LocalArrow => 0,
        MarkerKind.Teammate or MarkerKind.Opponent => 8,
        MarkerKind.Tee => 9,
        MarkerKind.Flag => 1,
        MarkerKind.OwnBall => 3,
        MarkerKind.ItemBox => 4,
        MarkerKind.CheckpointActive or MarkerKind.Checkpoint => 5,
        MarkerKind.JumpPad => 6,
        MarkerKind.JumpPadUp => 7,
        _ => 2,
    };

    /// <summary>
    /// Id 2 and any id not listed fall to the dot; these ids must agree with those SpriteId
    /// returns.
    /// </summary>
    private static Sprite SpriteFor(int id) => id switch
    {
        0 => Sprites.Arrow,
        1 => Sprites.Flag,
        3 => Sprites.Ring,
        4 => Sprites.ItemBox,
        5 => Sprites.Diamond,
        6 => Sprites.JumpPad,
        7 => Sprites.JumpPadUp,
        8 => Sprites.Player,
        9 => Sprites.Tee,
        _ => Sprites.Dot,
    };

    /// <summary>A marker's size in canvas units.</summary>
    private static float SizeOf(MarkerKind kind) => kind switch
    {
        MarkerKind.LocalArrow => 22f,
        MarkerKind.Flag => 20f,
        MarkerKind.Teammate => 16f,
        MarkerKind.Opponent => 14f,
        MarkerKind.OwnBall => 13f,
        MarkerKind.Tee => 15f,
        MarkerKind.ItemBox => 16f,
        MarkerKind.Checkpoint => 11f,
        MarkerKind.CheckpointActive => 14f,
        MarkerKind.JumpPad or MarkerKind.JumpPadUp => 17f,
        _ => 7f,
    };

    // Colours are chosen to be seen rather than copied from the game's.
    private static readonly Color32 White = new(255, 255, 255, 255);
    private static readonly Color32 TeeGrey = new(190, 190, 196, 255);
    private static readonly Color32 Neutral = new(205, 205, 210, 255);
    /// <summary>Green, for a teammate under the No teams setting.</summary>
    private static readonly Color32 NoTeamGreen = new(96, 204, 124, 255);
    /// <summary>
    /// Indexed by an item box's Variant in ColourOf.
    /// </summary>
    private static readonly Color32[] BoxColours =
    {
        new(166, 130, 250, 255), new(242, 146, 108, 255), new(255, 198, 70, 255),
    };
    private static readonly Color32 CheckpointGrey = new(196, 198, 204, 255);
    private static readonly Color32 CheckpointGreen = new(96, 224, 124, 255);
    private static readonly Color32 JumpPadAmber = new(255, 188, 28, 255);

    /// <summary>
    /// Item boxes pick from BoxColours by Variant, capped at the last entry, so e.g. Variant 7
    /// gives the third colour. Teammates and other balls take the red or blue team colour for
    /// TeamColour 1 or 2.
    /// </summary>
    internal static Color32 ColourOf(in MarkerState m) => m.Kind switch
    {
        MarkerKind.Tee => TeeGrey,
        MarkerKind.Opponent => Neutral,
        MarkerKind.ItemBox => BoxColours[Mathf.Min(m.Variant, (byte)(BoxColours.Length - 1))],
        MarkerKind.Checkpoint => CheckpointGrey,
        MarkerKind.CheckpointActive => CheckpointGreen,
        MarkerKind.JumpPad or MarkerKind.JumpPadUp => JumpPadAmber,
        MarkerKind.Teammate or MarkerKind.OtherBall => m.TeamColour switch
        {
            1 => TeamColours.Red, 2 => TeamColours.Blue,
            // No teams: a teammate stands apart in green, any other ball stays neutral.
            _ => m.Kind == MarkerKind.Teammate ? NoTeamGreen : Neutral,
        },
        _ => White,
    };
}
