/*
 * Runs the in-place layout mode for the minimap. While it is active, Tick reads the mouse each
 * frame: left drags on the body move the anchor, drags near the top-right corner change the
 * height, right-clicks open a one-item reset menu and scrolling zooms. All results are written
 * straight into Settings values, and a release snaps the anchor to a screen edge or the 1% grid
 * through LayoutMath. Enter and Exit switch the outline, the handle, input capture and the forced
 * cursor unlock on and off, and Exit saves the settings file.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Image = UnityEngine.UI.Image;

namespace Minimap
{
    /// <summary>
    /// Move and resize the minimap by dragging it where it is: drag the body to move it, drag the corner handle
    /// to resize, scroll to zoom, right-click to offer a reset. Coordinates live in the settings file, resolution
    /// independent, so a move on this monitor is the same move on any other.
    /// The cursor is forced unlocked while this is active.
    /// </summary>
    internal sealed class LayoutEditor
    {
        private const float HandleSize = 18f;

        internal static bool Active { get; private set; }

        /// <summary>
        /// A frame gate rather than the flag above, so readers that run before or after the editor's tick in the
        /// same frame agree on whether it is live.
        /// </summary>
        private static FrameGate _live;

        /// <summary>
        /// Enter, Exit and each active Tick stamp the gate with the current frame count.
        /// </summary>
        internal static bool Live => _live.On(Time.frameCount);

        private static readonly Color32 Highlight = new Color32(255, 196, 46, 255);

        private enum Mode { None, Move, Resize }

        private readonly MinimapView _view;
        private readonly RectTransform _outline;
        private readonly RectTransform _handle;
        private readonly RectTransform _menu;

        private Mode _mode;
        /// <summary>
        /// Press state captured on left-button down. Each frame recomputes the drag from these
        /// starting values, so clamping never builds up error.
        /// </summary>
        private Vector2 _pressAt;
        private Vector2 _startAnchor;
        private float _startHeight;

        internal LayoutEditor(MinimapView view)
        {
            _view = view;

            // The outline covers the whole frame and ignores raycasts; like the handle, it is only
            // shown while editing.
            _outline = MinimapView.NewRect("EditOutline", view.Frame);
            _outline.anchorMin = Vector2.zero;
            _outline.anchorMax = Vector2.one;
            _outline.offsetMin = _outline.offsetMax = Vector2.zero;
            var outline = _outline.gameObject.AddComponent<Image>();
            outline.sprite = Sprites.RoundedOutline;
            outline.type = Image.Type.Sliced;
            outline.color = Highlight;
            outline.raycastTarget = false;
            _outline.gameObject.SetActive(false);

            _handle = MinimapView.NewRect("ResizeHandle", view.Frame);
            // Centred on the frame's top-right corner, so half the handle sits outside the frame.
            _handle.anchorMin = _handle.anchorMax = new Vector2(1f, 1f);
            _handle.pivot = new Vector2(0.5f, 0.5f);
            _handle.sizeDelta = new Vector2(HandleSize, HandleSize);
            var handle = _handle.gameObject.AddComponent<Image>();
            handle.sprite = Sprites.Dot;
            handle.color = Highlight;
            handle.raycastTarget = false;
            _handle.gameObject.SetActive(false);

            _menu = MinimapView.NewRect("ResetMenu", view.Frame);
            // Anchored at the frame's bottom-left with a top-left pivot, so anchoredPosition is
            // the menu's top-left corner relative to the frame's origin; Tick relies on this when
            // hit-testing the menu.
            _menu.anchorMin = _menu.anchorMax = Vector2.zero;
            _menu.pivot = new Vector2(0f, 1f);
            _menu.sizeDelta = new Vector2(132f, 26f);
            var menuBg = _menu.gameObject.AddComponent<Image>();
            menuBg.sprite = Sprites.Rounded;
            menuBg.type = Image.Type.Sliced;
            menuBg.color = new Color32(30, 32, 36, 240);
            menuBg.raycastTarget = false;

            var label = MinimapView.NewRect("Label", _menu);
            label.anchorMin = Vector2.zero;
            label.anchorMax = Vector2.one;
            label.offsetMin = label.offsetMax = Vector2.zero;
            var text = label.gameObject.AddComponent<Text>();
            text.font = Sprites.Font;
            text.text = "Reset position";
            text.fontSize = 14;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = Color.white;
            text.raycastTarget = false;
            _menu.gameObject.SetActive(false);
        }

        internal void Toggle()
        {
            if (Active) Exit();
            else Enter();
        }

        internal void Enter()
        {
            // Repeat calls are ignored, so input capture and the cursor unlock are not applied
            // twice.
            if (Active) return;
            Active = true;
            _live.Set(true, Time.frameCount);

            EditInput.Tick(true);
            // The cursor unlock is skipped when GameAccess reports the feature unavailable, and
            // Exit makes the same check before undoing it.
            if (GameAccess.FeatureWorks(GameAccess.LayoutFeature)) CursorManager.SetCursorForceUnlocked(true);
            _outline.gameObject.SetActive(true);
            _handle.gameObject.SetActive(true);
            _mode = Mode.None;
        }

        internal void Exit()
        {
            if (!Active) return;
            Active = false;
            _live.Set(false, Time.frameCount);
            EditInput.Tick(false);
            if (GameAccess.FeatureWorks(GameAccess.LayoutFeature)) CursorManager.SetCursorForceUnlocked(false);
            _outline.gameObject.SetActive(false);
            _handle.gameObject.SetActive(false);
            _menu.gameObject.SetActive(false);
            _mode = Mode.None;
            // Values changed while dragging are persisted here, on exit, if a settings file
            // exists.
            Settings.File?.Save();
        }

        internal static void ResetLayout()
        {
            // Static, so it can run without an editor instance; it writes the same three settings
            // that dragging does.
            Vector2 anchor = LayoutMath.DefaultAnchor();
            Settings.AnchorX.Value = anchor.x;
            Settings.AnchorY.Value = anchor.y;
            Settings.HeightPercent.Value = LayoutMath.DefaultHeightPercent;
        }

        internal void Tick()
        {
            if (!Active) return;
            // The gate and EditInput are set again on every active frame, not just on Enter.
            _live.Set(true, Time.frameCount);

            EditInput.Tick(true);

            Mouse mouse = Mouse.current;
            if (mouse == null) return;

            // The mouse position is in screen pixels; dividing by the canvas scale factor gives
            // canvas units. Example: pixel (960, 540) at scale 2 becomes (480, 270).
            float scale = _view.Canvas.scaleFactor > 0f ? _view.Canvas.scaleFactor : 1f;
            Vector2 point = mouse.position.ReadValue() / scale;
            Vector2 canvas = _view.CanvasSize;
            // Takes anchoredPosition as the rect's corner, in the same units as point.
            Rect frame = new Rect(_view.Frame.anchoredPosition, _view.Frame.sizeDelta);
            // A 36-unit square centred on the frame's top-right corner that reaches 18 units
            // outside it.
            Rect handleArea = new Rect(frame.xMax - HandleSize, frame.yMax - HandleSize, HandleSize * 2f, HandleSize * 2f);

            // A left-click closes an open menu; on the menu itself it resets the layout.
            if (_menu.gameObject.activeSelf && mouse.leftButton.wasPressedThisFrame)
            {
                // The menu hangs down from its anchored point, so its rect starts one menu height
                // below that point.
                Rect menuRect = new Rect(frame.position + _menu.anchoredPosition
                                                       - new Vector2(0f, _menu.sizeDelta.y), _menu.sizeDelta);
                _menu.gameObject.SetActive(false);
                // Returning here keeps the same click from also starting a drag.
                if (menuRect.Contains(point)) { ResetLayout(); return; }
            }

            if (mouse.rightButton.wasPressedThisFrame && frame.Contains(point))
            {
                // Opens at the cursor; the return skips drag handling for this frame.
                _menu.anchoredPosition = point - frame.position;
                _menu.gameObject.SetActive(true);
                return;
            }

            if (mouse.leftButton.wasPressedThisFrame)
            {
                _pressAt = point;
                _startAnchor = new Vector2(Settings.AnchorX.Value, Settings.AnchorY.Value);
                _startHeight = Settings.HeightPercent.Value;
                // Resize is tested first because the handle area overlaps the frame's corner. A
                // press outside both leaves the mode at None, so the drag is ignored.
                _mode = handleArea.Contains(point) ? Mode.Resize : frame.Contains(point) ? Mode.Move : Mode.None;
            }

            if (_mode != Mode.None && mouse.leftButton.isPressed)
            {
                Vector2 delta = point - _pressAt;
                if (_mode == Mode.Move)
                {
                    // The whole map, not just the dial, is kept inside the screen.
                    Vector2 anchor = LayoutMath.Drag(_startAnchor, delta, Settings.HeightPercent.Value,
                                                     Settings.Aspect.Value, canvas);
                    Settings.AnchorX.Value = anchor.x;
                    Settings.AnchorY.Value = anchor.y;
                }
                else
                {
                    // The dominant axis wins, with horizontal motion scaled by the aspect ratio.
                    float deltaY = Mathf.Abs(delta.y) >= Mathf.Abs(delta.x / Settings.Aspect.Value)
                                       ? delta.y : delta.x / Settings.Aspect.Value;
                    Settings.HeightPercent.Value = LayoutMath.Resize(_startHeight, deltaY, canvas);
                }
            }

            if (_mode != Mode.None && mouse.leftButton.wasReleasedThisFrame)
            {
                // One more clamp on release (the size may have changed under a move), then settle against any edge
                // it came within a notch of. Between edges the grid still applies.
                Vector2 anchor = new Vector2(Settings.AnchorX.Value, Settings.AnchorY.Value);
                // ToScreen gives an on-screen rect, and Snap tests its edges in canvas units.
                Rect rect = LayoutMath.ToScreen(anchor, Settings.HeightPercent.Value, Settings.Aspect.Value, canvas);
                Vector2 settled = LayoutMath.Snap(anchor, rect, canvas);
                Settings.AnchorX.Value = settled.x;
                Settings.AnchorY.Value = settled.y;
                _mode = Mode.None;
            }

            float wheel = mouse.scroll.ReadValue().y;
            if (wheel != 0f && frame.Contains(point))
                Settings.ZoomMeters.Value = Settings.ZoomMeters.Value * (wheel > 0f ? 0.8f : 1.25f);
        }
    }
}
