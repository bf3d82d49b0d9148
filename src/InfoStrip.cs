/*
 * Builds and refreshes a three-cell text strip attached to the minimap frame: distance to the pin,
 * wind with a turning arrow badge, and the carry or roll of the current shot. Each Tick first
 * advances the shared HudStyle and applies it to at most one of the four parts. It then reads
 * settings, wind and ribbon state, showing or hiding each cell. A cell's text is rebuilt only when
 * an integer key changes; the key is built from the rounded value, the unit and, for carry, the
 * putt flag, so an unchanged reading costs no string work. Labels start as legacy Text and switch
 * to TextMeshPro once the style supplies the game's font.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Image = UnityEngine.UI.Image;

namespace Minimap
{
    internal sealed class InfoStrip
    {
        private const float  Height = 22f;
        private const float  BadgeSize = 18f;
        private const float  Border = 3f;
        /// <summary>
        /// Minimum height the frame's bottom edge must sit above to hang the strip below it. Height
        /// 22 plus Border 3 is 25, so 26 leaves one unit spare.
        /// </summary>
        private const float  LabelClearance = 26f;

        private readonly RectTransform _root;
        private readonly StripLabel    _pin;
        private readonly StripLabel    _wind;
        private readonly StripLabel    _carry;
        private readonly WindBadge     _badge;

        private readonly HudStyle   _style = new HudStyle();
        /// <summary>
        /// Four stages, one for each case in Tick's switch: pin, wind, carry, badge.
        /// </summary>
        private readonly StagedApply _styleParts = new StagedApply(4);
        /// <summary>
        /// Last key each cell's text was built for; starting at int.MinValue forces a first build
        /// for any non-negative reading.
        /// </summary>
        private int _pinKey = int.MinValue, _windKey = int.MinValue, _carryKey = int.MinValue;

        internal InfoStrip(RectTransform frame)
        {
            // Anchored to the frame's bottom edge and stretched across its width, with the pivot
            // at the strip's top, so the -Border offset hangs it 3 units below the frame; Place
            // may flip this.
            _root = MinimapView.NewRect("InfoStrip", frame);
            _root.anchorMin = new Vector2(0f, 0f);
            _root.anchorMax = new Vector2(1f, 0f);
            _root.pivot = new Vector2(0.5f, 1f);
            _root.anchoredPosition = new Vector2(0f, -Border);
            _root.sizeDelta = new Vector2(0f, Height);

            // Cells split the width at 33% and 64%. The wind cell's 27-unit left inset clears the
            // badge, which spans 4 to 22 units from the cell's left edge (centred at 4 + 18/2 =
            // 13). Only the carry cell is right-aligned.
            _pin   = new StripLabel("Pin",   _root, 0f,    0.33f, 4f,  false);
            _wind  = new StripLabel("Wind",  _root, 0.33f, 0.64f, 27f, false);
            _carry = new StripLabel("Carry", _root, 0.64f, 1f,    4f,  true);

            _badge = new WindBadge(_wind.Rect, BadgeSize);
            // Styled at once so the badge has sprites before the first Tick; the labels already
            // show legacy Text and wait for their turn in the staged apply.
            _badge.Apply(_style);
        }

        internal static string WindText(int speed, DistanceUnit unit)
        {
            // Zero or negative speed reads CALM; Tick also passes 0 when the wind direction is
            // near zero length.
            return speed > 0 ? Units.FormatWind(speed, unit) : "CALM";
        }

        internal void SetShown(bool shown)
        {
            // Checks activeSelf first so SetActive is only called on a real change.
            if (_root.gameObject.activeSelf != shown) _root.gameObject.SetActive(shown);
        }

        internal void Place(Rect frame)
        {
            // The strip flips above the frame when the frame's bottom edge is below
            // LabelClearance. Example: yMin 10 is under 26, so the anchors move to the top edge,
            // the pivot moves to the strip's bottom and the offset becomes +3.
            bool above = frame.yMin < LabelClearance;
            _root.anchorMin = new Vector2(0f, above ? 1f : 0f);
            _root.anchorMax = new Vector2(1f, above ? 1f : 0f);
            _root.pivot = new Vector2(0.5f, above ? 0f : 1f);
            _root.anchoredPosition = new Vector2(0f, above ? Border : -Border);
        }

        internal void Tick(ViewState state, bool hasCup, Vector3 cup, RibbonModel ribbon, float now)
        {
            // The style only advances while a cup is known. The switch below applies at most one
            // part per tick, and a value outside 0 to 3 applies none.
            if (hasCup) _style.Tick(now);
            switch (_styleParts.Next(_style.Version))
            {
                case 0: _pin.Apply(_style);   break;
                case 1: _wind.Apply(_style);  break;
                case 2: _carry.Apply(_style); break;
                case 3: _badge.Apply(_style); break;
            }

            DistanceUnit unit = Settings.Units.Value;
            // The unit code is the low bit of each key, so switching between yards and metres
            // rebuilds the text even when the rounded number is the same.
            int unitCode = unit == DistanceUnit.Yards ? 1 : 0;

            bool pinOn = Settings.ShowDistanceToPin.Value && hasCup;
            SetActive(_pin, pinOn);
            if (pinOn)
            {
                float pin = ViewModel.PinMetres(state, cup);
                // Example: 152.4 m in yards is 166.67, which rounds to 167; Quantise gives 100167
                // and the key is 100167 * 2 + 1 = 200335.
                int key = Quantise(pin, unit) * 2 + unitCode;
                if (key != _pinKey) { _pinKey = key; _pin.SetText("PIN " + Units.Format(pin, unit)); }
            }

            bool windOn = Settings.ShowWind.Value;
            SetActive(_wind, windOn);
            if (windOn)
            {
                Vector3 wind = WindManager.CurrentWindDirection;
                int speed = WindManager.CurrentWindSpeed;
                // Calm when the speed is not positive or the direction is near zero length, so no
                // heading is derived from a zero vector.
                bool calm = speed <= 0 || wind.sqrMagnitude < 1e-6f;
                // Atan2(x, z) gives the wind's heading in degrees measured from +z towards +x;
                // ViewModel.HeadingRotation combines it with the view's yaw into the badge's turn.
                float turn = calm ? 0f : ViewModel.HeadingRotation(Mathf.Atan2(wind.x, wind.z) * Mathf.Rad2Deg,
                                                                   state.Frame.YawDeg);
                _badge.Tick(_style, !calm, turn);
                // Calm collapses to speed 0, so every calm state shares one key and one CALM
                // string.
                int key = (calm ? 0 : speed) * 2 + unitCode;
                if (key != _windKey) { _windKey = key; _wind.SetText(WindText(calm ? 0 : speed, unit)); }
            }

            bool carryOn = Settings.ShowCarry.Value && ribbon.State(now) == RibbonState.Live;
            SetActive(_carry, carryOn);
            if (carryOn)
            {
                // While the charge is visible, the sample at ChargeIndex is read; otherwise the
                // fixed index 300 is read.
                float distance = ribbon.Sample(ribbon.ChargeVisible(now) ? ribbon.ChargeIndex : 300)
                                  .Distance;
                // Two low bits, the unit code and then the putt flag, so a switch between ROLL and
                // CARRY rebuilds the text even at the same distance.
                int key = (Quantise(distance, unit) * 2 + unitCode) * 2 + (ribbon.IsPutt ? 1 : 0);
                if (key != _carryKey) { _carryKey = key; _carry.SetText((ribbon.IsPutt ? "ROLL " : "CARRY ") + Units.Format(distance, unit)); }
            }
        }

        // The rounding grain the reading actually reflects. Below 9.95 it's tenths, so a string
        // rebuild only happens when the readout visibly changes; past that whole metres / yards.
        private static int Quantise(float metres, DistanceUnit unit)
        {
            // Yards are metres divided by 0.9144. Example: 9.9 m gives 99, and 12.3 m gives
            // 100012. Tenths keys top out at 99 because display * 10 stays under 99.5, so the
            // 100,000 offset keeps whole-unit keys clear of them.
            float display = unit == DistanceUnit.Yards ? metres / Units.MetresPerYard : metres;
            return display >= 9.95f ? 100_000 + Mathf.RoundToInt(display) : Mathf.RoundToInt(display * 10f);
        }

        private static void SetActive(StripLabel label, bool on)
        {
            if (label.Rect.gameObject.activeSelf != on) label.Rect.gameObject.SetActive(on);
        }

        // ---- one third: a label drawn with the game's font once it is available ---------------

        // Keeps its string so whichever backend is live can be refreshed. A right-aligned label hugs the right
        // edge so figures line up in a column across rows.
        private sealed class StripLabel
        {
            internal readonly RectTransform Rect;
            private readonly Text _legacy;
            private readonly bool _right;
            private readonly float _left;
            private TextMeshProUGUI _tmp;
            /// <summary>
            /// Latest text, copied into the TextMeshPro label when Apply creates or refreshes it.
            /// </summary>
            private string _text = "";

            internal StripLabel(string name, RectTransform parent, float from, float to, float left, bool right)
            {
                _right = right;
                _left = left;
                Rect = MinimapView.NewRect(name, parent);
                Rect.anchorMin = new Vector2(from, 0f);
                Rect.anchorMax = new Vector2(to, 1f);
                Rect.offsetMin = Rect.offsetMax = Vector2.zero;

                // Text sits in a child inset by _left on the left and 4 units on the right; the
                // TextMeshPro box gets the same inset, so both backends line up.
                RectTransform inner = Inset(MinimapView.NewRect("Text", Rect));

                _legacy = inner.gameObject.AddComponent<Text>();
                _legacy.font = Sprites.Font;
                _legacy.fontSize = 15;

                // A figure has to read as a figure without leaning on hue alone.
                _legacy.fontStyle = FontStyle.Bold;
                _legacy.alignment = right ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft;
                _legacy.color = new Color32(240, 240, 240, 255);
                _legacy.raycastTarget = false;
                // Overflow rather than wrapping keeps a long reading on one line.
                _legacy.horizontalOverflow = HorizontalWrapMode.Overflow;

                // A heavy black shadow plus a black outline keeps the figure readable over any ground.
                Shadow s = inner.gameObject.AddComponent<Shadow>();
                s.effectColor = new Color(0f, 0f, 0f, 0.5f);
                s.effectDistance = new Vector2(2f, -2f);
                Outline o = inner.gameObject.AddComponent<Outline>();
                o.effectColor = new Color(0f, 0f, 0f, 0.9f);
                o.effectDistance = new Vector2(1.5f, -1.5f);
            }

            /// <summary>
            /// Stretches the rect over its parent and then insets it. It reads _left, so the
            /// constructor must set that field before calling it.
            /// </summary>
            private RectTransform Inset(RectTransform r)
            {
                r.anchorMin = Vector2.zero;
                r.anchorMax = Vector2.one;
                r.offsetMin = new Vector2(_left, 0f);
                r.offsetMax = new Vector2(-4f, 0f);
                return r;
            }

            internal void SetText(string text)
            {
                _text = text;
                // Writes only to the live backend; a TextMeshPro label created later picks the
                // text up from _text in Apply.
                if (_tmp != null) _tmp.text = text; else _legacy.text = text;
            }

            internal void Apply(HudStyle style)
            {
                // With no font yet, the label stays on the legacy Text and the call does nothing.
                if (style.Font == null) return;

                // The TextMeshPro child is created only once; later calls only refresh the font,
                // material, colour and text.
                if (_tmp == null)
                {
                    RectTransform box = Inset(MinimapView.NewRect("GameText", Rect));
                    _tmp = box.gameObject.AddComponent<TextMeshProUGUI>();
                    _tmp.raycastTarget = false;
                    _tmp.textWrappingMode = TextWrappingModes.NoWrap;
                    _tmp.overflowMode = TextOverflowModes.Overflow;
                    _tmp.alignment = _right ? TextAlignmentOptions.Right : TextAlignmentOptions.Left;
                    _tmp.fontSize = 17f;
                }

                _tmp.font = style.Font;
                // The material is overwritten only when the style has one.
                if (style.FontMaterial != null) _tmp.fontSharedMaterial = style.FontMaterial;
                _tmp.color = style.TextColour;
                _tmp.text = _text;
                // Hiding the legacy child leaves one visible backend; SetText stops updating it
                // from here on.
                _legacy.gameObject.SetActive(false);
            }
        }

        // ---- the compass badge: present, but not a dashboard button ----------------------------------

        private sealed class WindBadge
        {
            private readonly float _size;
            /// <summary>
            /// Three stacked images, drawn in creation order: the disc, the arrow outline, and the
            /// arrow on top.
            /// </summary>
            private readonly Image _background, _outline, _arrow;

            internal WindBadge(RectTransform cell, float size)
            {
                _size = size;
                RectTransform root = MinimapView.NewRect("WindBadge", cell);
                root.anchorMin = root.anchorMax = new Vector2(0f, 0.5f);
                root.pivot = new Vector2(0.5f, 0.5f);
                root.sizeDelta = new Vector2(size, size);
                // The centre sits 4 + size/2 from the cell's left edge, so the badge's left edge
                // is 4 units in, the same margin the pin label uses.
                root.anchoredPosition = new Vector2(4f + size * 0.5f, 0f);
                _background = Part("Background", root);
                _outline = Part("ArrowOutline", root);
                _arrow = Part("Arrow", root);
            }

            private static Image Part(string name, RectTransform root)
            {
                RectTransform r = MinimapView.NewRect(name, root);
                r.pivot = r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
                Image img = r.gameObject.AddComponent<Image>();
                img.raycastTarget = false;
                return img;
            }

            internal void Apply(HudStyle style)
            {
                // Game sprites are sized and placed relative to the game's background rect through
                // BadgeLayout.Fit. Otherwise the built-in sprites are used, with the arrow and
                // outline at 78% of the badge (about 14 units for 18).
                if (style.FromGame)
                {
                    Place(_background, style.BackgroundSprite, style.BackgroundType, style.BackgroundRect, style.BackgroundRect);
                    Place(_outline, style.OutlineSprite, style.OutlineType, style.OutlineRect, style.BackgroundRect);
                    Place(_arrow, style.ArrowSprite, style.ArrowType, style.ArrowRect, style.BackgroundRect);
                }
                else
                {
                    Own(_background, Sprites.WindDisc, 1f);
                    Own(_outline, Sprites.WindArrowOutline, 0.78f);
                    Own(_arrow, Sprites.WindArrow, 0.78f);
                }
            }

            private void Place(Image img, Sprite sprite, Image.Type type, Rect part, Rect background)
            {
                img.sprite = sprite;
                img.type = type;
                BadgeLayout.Fit(part, background, _size, out Vector2 size, out Vector2 position);
                img.rectTransform.sizeDelta = size;
                img.rectTransform.anchoredPosition = position;
            }

            private void Own(Image img, Sprite sprite, float scale)
            {
                img.sprite = sprite;
                img.type = Image.Type.Simple;
                img.rectTransform.sizeDelta = new Vector2(_size * scale, _size * scale);
                img.rectTransform.anchoredPosition = Vector2.zero;
            }

            internal void Tick(HudStyle style, bool showArrow, float turnDeg)
            {
                // Colours are written every tick, so colour changes in the style show even before
                // the staged Apply reaches the badge.
                _background.color = style.BackgroundColour;
                _outline.color = style.OutlineColour;
                _arrow.color = style.ArrowColour;
                // Only the arrow's state is tested, and the outline follows it, so both hide
                // together when the wind is calm.
                if (_arrow.gameObject.activeSelf != showArrow)
                {
                    _arrow.gameObject.SetActive(showArrow);
                    _outline.gameObject.SetActive(showArrow);
                }

                // Only the arrow and its outline turn; the disc stays put.
                Vector3 euler = new Vector3(0f, 0f, turnDeg);
                _arrow.rectTransform.localEulerAngles = euler;
                _outline.rectTransform.localEulerAngles = euler;
            }
        }
    }
}
