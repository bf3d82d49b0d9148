/*
 * Owns the minimap's overlay canvas and drives it once per frame. The constructor builds the
 * hierarchy: Frame, then the masked Content, then inside it the map RawImage, the shot-line ribbon
 * and the marker pool. SetLayout later places Frame, and everything inside follows it. Tick
 * settles the zoom (or takes the world map's), reads the game into ViewInputs, and lets
 * ViewModel.Build fill the shared ViewState. It then decides whether to show, and if so updates
 * the map picture, ribbon and markers from that state, in that order. The eased zoom, the eased
 * yaw and the watched player's aim are kept in fields between frames and advance by dt each Tick.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Minimap;

/// <summary>
/// The Minimap, as a screen-space overlay canvas the game does not own, drawn over the game's HUD.
/// </summary>
internal sealed class MinimapView
{
    /// <summary>Inset of the content from the instrument frame's edge.</summary>
    private const float Padding = 0f;

    /// <summary>
    /// How far behind the ball the picture sits, as a fraction of the shown stretch —
    /// 20%, so that forward of the ball is visible.
    /// </summary>
    private const float OffsetFraction = 0.2f;

    private readonly GameObject _root;
    private readonly Canvas _canvas;
    private readonly CanvasGroup _group;
    private readonly RectTransform _canvasRect;

    /// <summary>The instrument's area, placed and sized by <see cref="SetLayout"/>.</summary>
    private readonly RectTransform _frame;

    private readonly RectTransform _content;

    internal RectTransform Frame => _frame;
    internal RectTransform Content => _content;
    internal bool Hidden { get; set; }
    /// <summary>
    /// Shows the compositor's texture; it stays disabled until a map picture exists.
    /// </summary>
    private readonly RawImage _map;

    /// <summary>
    /// Where the map comes from: a Minimap picture of its own, built from the terrain in the game's mesh colours,
    /// because MapCamera's target is not usable. See <see cref="MapCompositor"/>.
    /// </summary>
    private MapCompositor _compositor;
    /// <summary>
    /// Carried between frames, because TileGrid.ShouldShow takes the previous answer as an input.
    /// </summary>
    private bool _tilesShown;
    private readonly MarkerLayer _markers;
    private readonly RibbonGraphic _ribbon;

    /// <summary>Set by the host section: the open menu's own map, which moves the view the way the minimap does.</summary>
    internal ReachFan Fan { get; set; }
    internal ViewState State => _state;
    internal Canvas Canvas => _canvas;

    /// <summary>Metres across; set by the menu from the setting, read by the per-frame tick.</summary>
    internal float MetresAcross { get; set; }

    /// <summary>Set while the world map is open: the same view, fixed on what it names, at the camera's angle and reach.</summary>
    internal FullMapView? FullMap { get; set; }

    /// <summary>
    /// One ViewState reused every frame: Build overwrites it, and State exposes it to other
    /// readers.
    /// </summary>
    private readonly ViewState _state = new();

    internal MinimapView()
    {
        Sprites.Create();   // the overlay's authored pixel art, once

        _root = new GameObject("Minimap", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster), typeof(CanvasGroup));
        // The canvas survives scene loads, so only Destroy removes it.
        UnityEngine.Object.DontDestroyOnLoad(_root);

        try
        {
            _canvas = _root.GetComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;   // the ranking overlay's canvas mode
            _canvas.sortingOrder = 50;                            // above the ranking overlays, below eInGameMenu (1000)

            // Pixel-accurate shapes and border width across resolutions.
            var scaler = _root.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Scales against a 1920 x 1080 reference, weighted halfway between width and height;
            // the resulting scaleFactor is what UpdateMap uses to size the picture in pixels.
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;

            // Raycasting is off on both the raycaster and the group, so the overlay never takes
            // input meant for the game.
            _root.GetComponent<GraphicRaycaster>().enabled = false;
            _group = _root.GetComponent<CanvasGroup>();
            _group.interactable = false;
            _group.blocksRaycasts = false;

            _canvasRect = _root.GetComponent<RectTransform>();

            // The instrument laid out in place of the game's compass; everything anchors inside it, so a later
            // resize or relocation of the instrument repositions everything frame to frame.
            _frame = NewRect("Frame", _canvasRect);
            // Anchored and pivoted at the canvas's bottom-left, so SetLayout's rect is measured in
            // canvas units from that corner.
            _frame.anchorMin = _frame.anchorMax = Vector2.zero;
            _frame.pivot = Vector2.zero;

            _content = NewRect("Content", _frame);
            _content.anchorMin = Vector2.zero;
            _content.anchorMax = Vector2.one;
            _content.offsetMin = new Vector2(Padding, Padding);
            _content.offsetMax = new Vector2(-Padding, -Padding);
            _content.gameObject.AddComponent<RectMask2D>();   // never draws outside the bezel

            var mapRt = NewRect("Map", _content);
            mapRt.anchorMin = Vector2.zero;
            mapRt.anchorMax = Vector2.one;
            mapRt.offsetMin = mapRt.offsetMax = Vector2.zero;
            _map = mapRt.gameObject.AddComponent<RawImage>();
            _map.raycastTarget = false;
            _map.enabled = false;

            var ribbonRt = NewRect("ShotLine", _content);
            // A zero-size holder anchored at the content's centre, so the ribbon, and the markers
            // below, draw at offsets from the map's middle.
            ribbonRt.anchorMin = ribbonRt.anchorMax = new Vector2(0.5f, 0.5f);
            ribbonRt.sizeDelta = Vector2.zero;
            _ribbon = ribbonRt.gameObject.AddComponent<RibbonGraphic>();
            _ribbon.raycastTarget = false;

            var markersRt = NewRect("Markers", _content);
            markersRt.anchorMin = markersRt.anchorMax = new Vector2(0.5f, 0.5f);
            markersRt.sizeDelta = Vector2.zero;
            _markers = new MarkerLayer(markersRt);
        }
        catch
        {
            // A half-built canvas must not linger.
            UnityEngine.Object.Destroy(_root);
            // The same exception is rethrown after cleanup, so the caller still sees the failure.
            throw;
        }
    }

    internal static RectTransform NewRect(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        // worldPositionStays false keeps the new rect's local values as they are, rather than
        // adjusting them for the parent.
        go.transform.SetParent(parent, false);
        return go.GetComponent<RectTransform>();
    }

    /// <summary>Creates the map's picture compositor ahead of its first use.</summary>
    internal void PrepareMapPicture()
    {
        // Optional: UpdateMap also creates the compositor on first use if this was never called.
        if (_compositor == null) _compositor = new MapCompositor();
    }

    internal void Destroy()
    {
        // The compositor's objects are not children of the root, so they must be destroyed
        // separately.
        _compositor?.Destroy();
        _compositor = null;
        if (_root != null) UnityEngine.Object.Destroy(_root);
    }

    /// <summary>Places and sizes the instrument frame on the canvas.</summary>
    internal void SetLayout(Rect rect)
    {
        _frame.anchoredPosition = rect.position;
        _frame.sizeDelta = rect.size;
    }

    internal Vector2 CanvasSize => _canvasRect.rect.size;

    internal void Tick(float dt, System.Action<ViewState> addOthers)
    {
        Sprites.Tick();

        // While the world map is open UpdateZoom is skipped, so _zoom keeps its last value and
        // eases on from there once the map closes.
        if (FullMap.HasValue) MetresAcross = FullMap.Value.MetresAcross;
        else UpdateZoom(dt);   // once per frame, here: it owns the zoom's step state

        // Runs after the zoom step, because ReadGame copies MetresAcross into the inputs.
        ViewInputs inputs = ReadGame(dt);
        ViewModel.Build(inputs, _state, addOthers);

        // The Hidden flag counts only while the world map is closed.
        bool should = ViewModel.Shows(Settings.Enabled.Value, Hidden && FullMap == null, _state.Visible, GameAccess.GamePaused());
        // Showing and hiding go through the group alpha, which is opacity times the game's HUD
        // alpha; e.g. 0.8 opacity with the HUD at 0.5 gives 0.4.
        _group.alpha = should ? Settings.Opacity.Value * GameAccess.HudAlpha() : 0f;
        if (!should)
        {
            DetailTiles.Request(default, 0f, 0f, false, false);   // releases the cache with the instrument
            return;
        }

        // The map, ribbon and markers all read the _state.Frame that Build has just written.
        UpdateMap();
        _ribbon.SetAimLine(_aimShow, _aimBall, _aimYaw);
        _ribbon.Refresh(EstimateReader.Model, Fan == null ? null : Fan.Model, Fan != null && Fan.Visible, _state.Frame, Time.unscaledTime, Settings.ShowFlagTick.Value, Settings.ShowRibbon.Value);
        _markers.Apply(_state, Time.unscaledTime);
    }

    // Zoom easing: smooth glide plus asymmetric step snap, frame-rate independent.
    private float _zoom;
    /// <summary>
    /// The eased camera yaw; it is seeded from the first raw value rather than eased up from zero.
    /// </summary>
    private float _yaw;
    private bool _yawInitialised;

    /// <summary>Whether a watched player is aiming a swing — probing their golfer network view; on the net mod so a host failure shows.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool IsAimingSwing(PlayerGolfer golfer) => golfer.IsAimingSwingNetworked();

    /// <summary>What this frame's ribbon belongs to, set by <see cref="ReadGame"/>: a watched player's aim rather than the local estimate's.</summary>
    private bool _aimShow;
    /// <summary>
    /// The ball's position on the ground plane as (x, z), and the watched player's body yaw, for
    /// the ribbon's aim line.
    /// </summary>
    private Vector2 _aimBall;
    private float _aimYaw;

    private void UpdateZoom(float dt)
    {
        float manual = Settings.ZoomMeters.Value;
        float target = manual;
        var model = EstimateReader.Model;
        // Auto zoom needs the setting, a shown ribbon and a live estimate. In that case the target
        // comes from FitMetres with the manual reach, the estimate's MaxDistance, the 20% lead and
        // 1.25; otherwise it is the manual setting.
        if (Settings.AutoZoomWhileAiming.Value && Settings.ShowRibbon.Value && model.State(Time.unscaledTime) == RibbonState.Live)
            target = MapFrame.FitMetres(manual, model.MaxDistance, OffsetFraction, 1.25f);
        // The first frame is the setting, not a ramp from zero.
        _zoom = _zoom <= 0f ? target : ViewModel.EaseZoom(_zoom, target, dt);
        MetresAcross = _zoom;
    }

    private ViewInputs ReadGame(float dt)
    {
        // Cleared every frame; only the watched-player branch below sets it again, so the aim line
        // lapses as soon as that player stops aiming.
        _aimShow = false;
        var inputs = new ViewInputs
        {
            RotateWithCamera = Settings.RotateWithCamera.Value,
            SizePx = _content.rect.size,
            MetresAcross = MetresAcross > 0f ? MetresAcross : Settings.ZoomMeters.Value,
            OffsetFraction = OffsetFraction,
            EdgePointers = Settings.EdgePointers.Value,
            ShowOwnBall = Settings.ShowOwnBall.Value,
        };

        if (FullMap is { } fm)
        {
            // The world map's view: the course wholly, not at the minimap's reach and its 20% lead, fixed at the
            // centre the big map had.
            inputs.FixedView = true;
            inputs.FixedCentre = fm.CentreWorld;
            inputs.FixedYawDeg = fm.YawDeg;
            inputs.MetresAcross = fm.MetresAcross;
            inputs.OffsetFraction = 0f;
        }

        PlayerInfo local = GameManager.LocalPlayerInfo;
        // Without a local player only the settings and the fixed view are filled, and HasLocal
        // stays false.
        if (local == null) return inputs;
        inputs.HasLocal = true;

        // Position: the main camera's while spectating, the local player's own transform otherwise.
        var spectator = GameManager.LocalPlayerAsSpectator;
        inputs.IsSpectating = spectator != null && spectator.IsSpectating;
        Camera main = Camera.main;
        // While spectating, the camera's position stands in for the local position.
        inputs.LocalPos = inputs.IsSpectating && main != null ? main.transform.position : local.transform.position;

        PlayerInfo spectated = Spectated();
        if (spectated != null)
        {
            inputs.HasSpectated = true;
            inputs.SpectatedPos = spectated.transform.position;
            inputs.SpectatedYawDeg = spectated.transform.eulerAngles.y;
            // Ball fields stay unset when the watched player is not a golfer or has no ball.
            var ball = spectated.AsGolfer != null ? spectated.AsGolfer.OwnBall : null;
            if (ball != null)
            {
                inputs.SpectatedBall = ball.transform.position;
                inputs.SpectatedBallMoving = !ball.IsStationary;
                // The watched player's aim line shows only while they are aiming a swing.
                if (Settings.ShowRibbon.Value && GameAccess.FeatureWorks(GameAccess.AimLineFeature) && IsAimingSwing(spectated.AsGolfer))
                {
                    _aimShow = true;
                    _aimBall = new Vector2(ball.transform.position.x, ball.transform.position.z);
                    _aimYaw = inputs.SpectatedYawDeg;
                }
            }
        }

        // The yaw that rotates the picture is eased so a camera turn does not snap it.
        float rawYaw = GameAccess.TryGetCameraYaw(out float cameraYaw) ? cameraYaw : main != null ? main.transform.eulerAngles.y : 0f;
        if (!_yawInitialised) { _yaw = rawYaw; _yawInitialised = true; }
        // On the first frame _yaw already equals rawYaw, so the picture starts with no swing.
        _yaw = ViewModel.SmoothYaw(_yaw, rawYaw, dt);
        inputs.CameraYawDeg = _yaw;

        if (HoleContext.Hole != null)
        {
            // Cup and tee are filled only while a hole is known.
            inputs.HasCup = true;
            inputs.Cup = HoleContext.Cup;
            inputs.Tee = HoleContext.Tee;    // the hole's marked box centre, always
        }
        var golfer = GameManager.LocalPlayerAsGolfer;
        var own = golfer != null ? golfer.OwnBall : null;
        if (own != null)
        {
            inputs.OwnBall = own.transform.position;
            inputs.BallMoving = !own.IsStationary;
        }
        return inputs;
    }

    /// <summary>The spectated golfer, or null (the local spectator state and that player's transform).</summary>
    internal static PlayerInfo Spectated()
    {
        PlayerSpectator sp = GameManager.LocalPlayerAsSpectator;
        if (sp == null || !sp.IsSpectating) return null;
        PlayerInfo t = sp.TargetPlayer;
        // Watching oneself counts as watching no one.
        return t != null && t != GameManager.LocalPlayerInfo ? t : null;
    }

    private void UpdateMap()
    {
        var picture = MapBuilder.Current;
        if (picture == null)
        {
            _map.enabled = false;   // the ground shows through, neutral as before
            _tilesShown = false;
            // Detail tiles are released as well while there is no picture.
            DetailTiles.Request(default, 0f, 0f, false, false);
            return;
        }

        MapFrame frame = _state.Frame;
        Rect world = MapBuilder.CurrentWorldRect;
        // scaleFactor turns canvas units into screen pixels, so the picture is drawn at the
        // screen's own resolution.
        float scale = _canvas.scaleFactor;
        Vector2 sizeCanvas = _content.rect.size;
        float heightPx = sizeCanvas.y * scale;

        // Which detail level is wanted follows the zoom setting, or a fixed reach on the world map.
        float detailLevel = TileGrid.Level(FullMap != null ? FullMapZoom.MinMetres : Settings.ZoomMeters.Value, heightPx);
        // world.width / picture.width is the base picture's metres per pixel; last frame's answer
        // is passed back in.
        _tilesShown = TileGrid.ShouldShow(world.width / picture.width, detailLevel, frame.MetresAcross, heightPx, _tilesShown);
        // Requests tiles around the world point under the map's centre, within half the view's
        // diagonal in metres, so a rotated view's corners are covered; e.g. a 300 x 400 px view at
        // 2 px per metre gives 125 m.
        DetailTiles.Request(frame.MapToWorld(Vector2.zero), 0.5f * frame.SizePx.magnitude / frame.PixelsPerMetre, detailLevel, _tilesShown, FullMap != null);

        _compositor ??= new MapCompositor();
        var tiles = _tilesShown ? DetailTiles.Shown : null;
        _compositor.Render(frame, sizeCanvas, scale, picture, world, tiles, Time.unscaledTime);
        _map.texture = _compositor.Texture;
        // The UV rectangle flips the image when the compositor measured this GPU as drawing upside
        // down.
        _map.uvRect = _compositor.UvRect;
        _map.enabled = true;
    }
}
