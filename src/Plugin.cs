/*
 * Wires the minimap into the game's frame loop as a BepInEx plugin. Awake binds the settings and
 * runs GameAccess.Init to learn which game members exist, then adds only the Harmony patches those
 * checks allow; each patch method catches its own failure and logs its fallback. Update and
 * LateUpdate run fixed arrays of GuardedStep jobs that are built on the first Update, each
 * reporting errors through Report and some carrying a cleanup action. The view, layout editor and
 * info strip are created together in LateUpdate, and they read hole, map and estimate state from
 * shared static classes such as HoleContext, MapBuilder, EstimateReader and Settings. Once
 * creation or drawing fails, _viewOff stays set and LateUpdate skips all view work for the rest of
 * the session.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Minimap;

// Flow guide for this class, in the order the game reaches each part:
//   Awake      - load settings, check the game (GameAccess), and patch what it allows
//   Update     - edit-toggle input; follow the hole; build the map; read the shot estimate;
//                the reach area; the minimap toggle key
//   LateUpdate - finish the reach area, create the view once, then the editor, full map, trackers,
//                drawing and info strip
//   OnDestroy  - unhook and tear everything down
[BepInPlugin(Guid, Name, Version)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "com.dorraria.minimap";
    public const string Name = "Minimap";
    public const string Version = "0.1.0";

    /// <summary>
    /// Assigned first thing in Awake; Report and every patch method log through it, so nothing here
    /// may log before Awake runs.
    /// </summary>
    internal static ManualLogSource Log;
    /// <summary>
    /// Static so the static patch methods can reach it; UnpatchSelf removes every patch made under
    /// this plugin's Guid.
    /// </summary>
    internal static Harmony Harmony;

    /// <summary>
    /// A single static delegate handed to every GuardedStep.Run, so reporting allocates nothing per
    /// frame.
    /// </summary>
    static readonly Action<string> Report = m => Log.LogError(m);
    readonly PlayerTracker _players = new PlayerTracker();
    readonly PlaceTracker _places = new PlaceTracker();
    readonly ReachFan _fan = new ReachFan();
    MinimapView _view;
    LayoutEditor _editor;
    InfoStrip _strip;
    Action<ViewState> _addOthers;   // built once
    /// <summary>
    /// Setting this to Vector2.zero forces the next ApplyLayout to place the map and strip again
    /// even if the settings have not changed.
    /// </summary>
    Vector2 _lastSize;    // skip relayout when the layout has not changed
    /// <summary>
    /// Starts off screen at (-1,-1), so the first ApplyLayout never matches and always places the
    /// view.
    /// </summary>
    Vector2 _lastAnchor = new Vector2(-1, -1);
    static bool _gamepadLookGate;       // the look hooks are in
    /// <summary>
    /// Refitted only when _fullMapKey changes; between refits, only the zoom is applied on top of
    /// it.
    /// </summary>
    FullMapView _fullMap;               // the full map fitted for the current key
    readonly FullMapInput _fullMapInput = new FullMapInput();
    readonly FullMapZoom _fullMapZoom = new FullMapZoom();
    (int gen, bool bounds, Vector2 canvas, Vector2? tee, Vector2 cup, Rect world) _fullMapKey;

    // One step per job, with its own safety net, so one failure cannot take the rest of the frame
    // with it. Arrays rather than per-frame lambdas - this runs on every single frame.
    GuardedStep[] _updateSteps;
    /// <summary>
    /// Run in order by LateUpdate; EditKeys reads _lateSteps[0].Off, so the editing step must stay
    /// first.
    /// </summary>
    GuardedStep[] _lateSteps;
    /// <summary>
    /// Kept apart from _lateSteps because it runs only while _view is null.
    /// </summary>
    GuardedStep _createStep;
    /// <summary>
    /// Set only by TurnViewOff and never cleared here, so once it is true LateUpdate returns early
    /// for the rest of the session.
    /// </summary>
    bool _viewOff;

    void Awake()
    {
        Log = Logger;
        Settings.Bind(Config);
        ApplyTeamColours();
        // Hitches timings follow the setting live through the handler below, not just at load.
        Hitches.Enabled = Settings.LogTimings.Value;     // the console timings, when asked for
        Settings.LogTimings.SettingChanged += (_, _) => Hitches.Enabled = Settings.LogTimings.Value;
        // Both colour settings reapply the pair together, because TeamColours.Apply takes both
        // colours at once.
        Settings.RedTeamColour.SettingChanged += (_, _) => ApplyTeamColours();
        Settings.BlueTeamColour.SettingChanged += (_, _) => ApplyTeamColours();
        GameAccess.Init();               // before any patch below - it decides what is safe to patch
        foreach (var missing in GameAccess.Missing)
            Log.LogWarning($"Not found in this version of the game: {missing}");

        Harmony = new Harmony(Guid);
        // The power bar hooks come first, before any other patch, which is what makes the
        // UnpatchSelf in PatchPowerBar remove only its own hooks.
        if (GameAccess.ShotEstimateReady)
            PatchPowerBar();

        // Editing the layout pauses the game's input. If neither the menu input mode nor skipping
        // the game's player input is usable, say so.
        if (GameAccess.FeatureWorks(GameAccess.InputBlockFeature))
            PatchInputGate();
        // The warning is logged only when neither way of pausing input works; if either one works,
        // nothing is logged.
        if (!GameAccess.FeatureWorks(GameAccess.MenuInputFeature) &&
            !GameAccess.FeatureWorks(GameAccess.InputBlockFeature))
            Log.LogWarning("Game input is not paused while editing the layout in this version of the game; clicks and movement there may also reach the game.");

        // Item boxes, checkpoints and jump pads: picked up when they turn up, with the scene search
        // as the fallback.
        if (GameAccess.FeatureWorks(GameAccess.PlaceHooksFeature))
            PatchPlaces();

        // The game's HUD: its font and wind badge for the info strip.
        if (GameAccess.FeatureWorks(GameAccess.HudStyleFeature) &&
            GameAccess.FeatureWorks(GameAccess.HudHookFeature))
            PatchHudStyle();

        // The full map pauses swing pitch and gamepad look while it is up.
        if (GameAccess.FeatureWorks(GameAccess.FullMapGateFeature))
            PatchFullMapGate();
        else
            Log.LogWarning("While the full map is up, the mouse wheel may also change swing pitch and the right stick may also turn the camera in this version of the game.");

        // PatchHazardSkip runs before MapBuilder.Init, so TerrainSampler.HazardSkipReady is
        // already decided when the builder is initialised.
        if (GameAccess.FeatureWorks(GameAccess.MapFeature))
        {
            PatchHazardSkip();
            MapBuilder.Init();
        }

        Log.LogInfo($"{Name} {Version} loaded.");
    }

    /// <summary>
    /// Runs at load and again whenever either team colour setting changes.
    /// </summary>
    static void ApplyTeamColours()
        => TeamColours.Apply(Settings.RedTeamColour.Value, Settings.BlueTeamColour.Value);

    // The power bar's terrain strips and power, read for the shot estimate.
    static void PatchPowerBar()
    {
        try
        {
            var bar = typeof(SwingPowerBarUi);
            var patches = typeof(Patches.PowerBarPatches);
            // Postfixes only, so the bar's own code always runs and the hooks just read what it
            // was given.
            Harmony.Patch(AccessTools.Method(bar, "SetTerrainLayers"),
                postfix: new HarmonyMethod(patches, nameof(Patches.PowerBarPatches.SetTerrainLayersPostfix)));
            Harmony.Patch(AccessTools.Method(bar, "HideTerrainLayers"),
                postfix: new HarmonyMethod(patches, nameof(Patches.PowerBarPatches.HideTerrainLayersPostfix)));
            Harmony.Patch(AccessTools.Method(bar, "SetNormalizedPower"),
                postfix: new HarmonyMethod(patches, nameof(Patches.PowerBarPatches.SetNormalizedPowerPostfix)));
        }
        catch (Exception ex)
        {
            Log.LogError($"The shot line is off: the power bar hooks could not be added ({ex.Message}).");
            // Nothing else has been patched yet at this point, so this removes only the power bar
            // hooks that went in before the failure, and the bar ends up either fully hooked or
            // not hooked at all.
            Harmony.UnpatchSelf();
        }
    }

    // Whether the game sees the player on a gamepad.
    [MethodImpl(MethodImplOptions.NoInlining)]
    static bool UsingGamepad() => PlayerInput.UsingGamepad;

    // Item boxes, checkpoints and jump pads: postfix Awake/OnDestroy, so whatever their setup does is
    // kept - only its reference is picked up.
    static void PatchPlaces()
    {
        try
        {
            var patches = typeof(Patches.PlacePatches);
            // Every hook is a postfix from PlacePatches on the named method of the given game
            // type.
            void Hook(Type type, string method, string postfix)
                => Harmony.Patch(AccessTools.Method(type, method),
                    postfix: new HarmonyMethod(patches, postfix));
            Hook(typeof(ItemSpawner), "Awake", nameof(Patches.PlacePatches.SpawnerAwakePostfix));
            Hook(typeof(ItemSpawner), "OnDestroy", nameof(Patches.PlacePatches.SpawnerDestroyPostfix));
            Hook(typeof(Checkpoint), "Awake", nameof(Patches.PlacePatches.CheckpointAwakePostfix));
            Hook(typeof(Checkpoint), "OnDestroy", nameof(Patches.PlacePatches.CheckpointDestroyPostfix));
            Hook(typeof(JumpPad), "Awake", nameof(Patches.PlacePatches.JumpPadAwakePostfix));
            Hook(typeof(JumpPad), "OnDestroy", nameof(Patches.PlacePatches.JumpPadDestroyPostfix));
            // Reached only when all six hooks went in, so a throw partway through leaves Hooked
            // false and the scene search on.
            PlaceHooks.Hooked = true;   // tells PlaceTracker to believe them and stop searching
        }
        catch (Exception ex)
        {
            Log.LogWarning($"Item boxes, checkpoints and jump pads will be searched for in the scene ({ex.Message}).");
        }
    }

    // The game's wind readout is picked up when its script Starts.
    static void PatchHudStyle()
    {
        try
        {
            Harmony.Patch(AccessTools.Method(typeof(WindInfoUi), "Start"),
                postfix: new HarmonyMethod(typeof(Patches.HudStylePatches), nameof(Patches.HudStylePatches.StartPostfix)));
            // Set only after the patch succeeds; otherwise HudStyle keeps searching the scene, as
            // the warning says.
            HudStyle.Hooked = true;
        }
        catch (Exception ex)
        {
            Log.LogWarning($"The info strip will search the scene for the game's wind readout ({ex.Message}).");
            // Nothing was patched before the failure.
        }
    }

    // The pitch gate and the camera modules' look step, so the full map can pause both.
    static void PatchFullMapGate()
    {
        try
        {
            var gate = typeof(Patches.FullMapGate);
            // CanChangePitch is a local function, so only the compiler's own name can find it:
            var pitch = GameAccess.MethodByPrefix(typeof(PlayerInput), GameAccess.CanChangePitchPrefix);
            Harmony.Patch(pitch, postfix: new HarmonyMethod(gate, nameof(Patches.FullMapGate.CanChangePitchPostfix)));
            // One prefix is shared by both camera modules, because both Rotate methods are gated
            // the same way.
            var rotate = new HarmonyMethod(gate, nameof(Patches.FullMapGate.RotatePrefix));
            Harmony.Patch(AccessTools.Method(typeof(OrbitCameraModule), "Rotate"), rotate);
            Harmony.Patch(AccessTools.Method(typeof(FirstPersonCameraModule), "Rotate"), rotate);
            // Set last, so gamepad look is gated only when the pitch hook and both Rotate hooks
            // all went in.
            _gamepadLookGate = true;
        }
        catch (Exception ex)
        {
            Log.LogWarning($"Swing pitch and gamepad look will not be paused while the full map is up ({ex.Message}).");
        }
    }

    // Height reading asks the level hazard system for raised terrain pieces; this skips its check
    // where it would get in the way. See TerrainSampler for what the pieces change.
    static void PatchHazardSkip()
    {
        // When the feature check fails, no patch is tried and HazardSkipReady stays false.
        if (!GameAccess.FeatureWorks(GameAccess.HazardSkipFeature))
        {
            Log.LogWarning("Map heights leave out raised terrain pieces in this version of the game (the hazard check could not be skipped).");
            return;
        }

        try
        {
            Harmony.Patch(AccessTools.Method(typeof(BoundsManager), "TryGetLevelHazardHeightAt"),
                prefix: new HarmonyMethod(typeof(Patches.HazardSkip), nameof(Patches.HazardSkip.TryGetLevelHazardHeightAtPrefix)));
            // Only after this does TerrainSampler rely on the skip.
            TerrainSampler.HazardSkipReady = true;
        }
        catch (Exception ex)
        {
            // PatchHazardSkip patches nothing before its failure, so there is nothing to unwind -
            // the maps just keep leaving out raised pieces.
            Log.LogWarning($"Map heights leave out raised terrain pieces: the hazard check could not be skipped ({ex.Message}).");
        }
    }

    // Skips the game's player input while the layout is being edited.
    static void PatchInputGate()
    {
        try
        {
            // A prefix, so the game's Update can be skipped whole while editing rather than
            // patched after the fact.
            Harmony.Patch(AccessTools.Method(typeof(PlayerInput), "Update"),
                prefix: new HarmonyMethod(typeof(Patches.InputGate), nameof(Patches.InputGate.UpdatePrefix)));
        }
        catch (Exception ex)
        {
            Log.LogWarning($"Game input will not be paused while editing the layout ({ex.Message}).");
        }
    }

    // Each job gets its own safety net, so one failure cannot stop the rest.
    void Update()
    {
        // Frame time is passed in milliseconds, for example 0.016 s unscaled becomes 16 ms.
        Hitches.FrameStart(Time.frameCount, Time.unscaledDeltaTime * 1000f);
        if (_updateSteps == null) MakeSteps();     // after GameAccess.Init, so the feature checks are decided
        // Read once per frame and shared by the four hole steps below, so they are either all
        // gated on or all off.
        var hole = GameAccess.FeatureWorks(GameAccess.MapFeature);
        // The edit keys run whatever the game supports, so editing can always be left.
        _updateSteps[0].Run(Report);
        if (hole)
        {
            _updateSteps[1].Run(Report);
            _updateSteps[2].Run(Report);
            _updateSteps[3].Run(Report);
            _updateSteps[4].Run(Report);
        }
        // The estimate is read (step 5) before the reach area updates (step 6), since the fan uses
        // that frame's estimate.
        if (GameAccess.ShotEstimateReady)
            _updateSteps[5].Run(Report);
        if (GameAccess.ReachFanReady)
            _updateSteps[6].Run(Report);
        _updateSteps[7].Run(Report);
    }

    void MakeSteps()
    {
        // Update picks these by index, so reordering the array changes which feature check guards
        // which job.
        _updateSteps = new[]
        {
            new GuardedStep("layout editing keys", EditKeys, ReleaseEditing),
            new GuardedStep("following the hole", HoleContext.Tick),
            new GuardedStep("building or loading the hole map", MapBuilder.Tick),
            new GuardedStep("detail tiles", DetailTiles.Tick),
            new GuardedStep("map dump key", DumpKey),
            new GuardedStep("reading the shot estimate", EstimateReader.Sync),
            new GuardedStep("reach area", _fan.Update),   // after the estimate is read
            new GuardedStep("minimap toggle key", ToggleKey),
        };
        // CreateView's safety net is TurnViewOff, so a failed build shuts the view down instead of
        // being retried.
        _createStep = new GuardedStep("creating the minimap", CreateView, TurnViewOff);
        _lateSteps = new[]
        {
            new GuardedStep("layout editing", TickEditor, ReleaseEditing),
            new GuardedStep("full map", UpdateFullMap, CloseFullMap),
            new GuardedStep("tracking players", TickPlayers),
            new GuardedStep("finding item boxes, checkpoints and jump pads", TickPlaces),
            new GuardedStep("drawing the minimap", DrawView, TurnViewOff),
            new GuardedStep("info strip", TickStrip, HideStrip),
        };
    }

    void EditKeys()
    {
        if (_editor == null) return;
        // The edit key does nothing once the late editing step is marked Off, so a broken editor
        // cannot be re-entered.
        if (!_lateSteps[0].Off && Keys.Pressed(Settings.EditLayoutKey.Value)) _editor.Toggle();
        // Our own safety net could have left editing on while LayoutEditor.Update stops being called,
        // which would hold the UI mode forever. If that happened, give the input back.
        if (LayoutEditor.Active && !LayoutEditor.Live)
        {
            Log.LogWarning("Layout editing stopped updating; leaving it so the game gets its input back.");
            _editor.Exit();
        }
    }

    // The step's safety net: drop the editing input, and its cursor.
    void ReleaseEditing()
    {
        // The finally makes sure EditInput.Tick(false) releases the input and cursor even when
        // Exit throws.
        try { _editor?.Exit(); }
        finally { EditInput.Tick(false); }
    }

    void DumpKey()
    {
        if (!Keys.Pressed(Settings.DebugDumpKey.Value)) return;
        MapBuilder.Dump();
        // Runs after the map dump on the same key press, so both diagnostics come from the same
        // frame.
        _fan.ParityCheck();
    }

    void ToggleKey()
    {
        // Does nothing until the view exists; Hidden is also checked by TickEditor to leave
        // editing.
        if (_view != null && Keys.Pressed(Settings.ToggleKey.Value)) _view.Hidden = !_view.Hidden;
    }

    void LateUpdate()
    {
        // Runs before every view check, so the reach area finishes even when the view is off or
        // was never created.
        using (Hitches.Measure("reach area (finishing)")) _fan.LateUpdate();
        // _lateSteps is still null until the first Update has run MakeSteps.
        if (!GameAccess.FeatureWorks(GameAccess.ViewFeature) || _viewOff || _lateSteps == null) return;
        if (_view == null && !_createStep.Run(Report)) return;   // nothing else can work without the view it builds
        // Runs only once a view exists, so a reset asked for before then waits until the view is
        // created.
        if (Settings.ResetLayout.Value)
        {
            LayoutEditor.ResetLayout();
            Settings.ResetLayout.Value = false;   // one-shot
        }
        foreach (var step in _lateSteps)
        {
            step.Run(Report);
            // Checked after every step, because any step whose net is TurnViewOff can end the view
            // partway through the list.
            if (_viewOff) return;   // the map and its editor are gone - nothing after needs doing
        }
    }

    // The first build: the icons, the canvas with every marker, the map picture, the layout editor,
    // and the info strip. If any part fails, the view built so far is destroyed again.
    void CreateView()
    {
        // Held locally so a failure after construction can still destroy the part already built.
        MinimapView view = null;
        try
        {
            using (Hitches.Measure("creating the minimap: icons")) Sprites.Create();
            using (Hitches.Measure("creating the minimap: canvas and markers")) view = new MinimapView { Fan = _fan };
            using (Hitches.Measure("creating the minimap: map picture")) view.PrepareMapPicture();
            LayoutEditor editor;
            using (Hitches.Measure("creating the minimap: layout editor")) editor = new LayoutEditor(view);
            InfoStrip strip;
            using (Hitches.Measure("creating the minimap: info strip")) strip = new InfoStrip(view.Frame);
            // The fields are set only after every part has succeeded, so a failed build leaves all
            // three null and _view == null lets LateUpdate try again.
            _view = view;
            _editor = editor;
            _strip = strip;
        }
        catch
        {
            view?.Destroy();
            // Rethrown so GuardedStep sees the failure and runs its safety net.
            throw;
        }
    }

    void TurnViewOff()
    {
        // Set first so the LateUpdate loop stops right after this step, whatever happens below.
        _viewOff = true;
        // A failure after the editor step could leave it listening and the UI locked, so drop its
        // input and cursor before anything else that could be the thing that failed.
        try { ReleaseEditing(); }
        finally
        {
            // Runs in the finally, so the full map gates close and the view is torn down even if
            // releasing editing throws.
            CloseFullMapGates();
            _view?.Destroy();
            _view = null;
            _editor = null;
            _strip = null;
        }
    }

    // Leave editing when there is no local player, the minimap is off, or it is hidden.
    void TickEditor()
    {
        // Editing is left when there is no local player, the minimap is disabled, or it is hidden.
        if (LayoutEditor.Active && (GameManager.LocalPlayerInfo == null || !Settings.Enabled.Value || _view.Hidden))
            _editor.Exit();
        // Runs even right after Exit, so the editor sees its exit in the same frame.
        _editor.Tick();
    }

    // The full map step's safety net: shut the gates and put the normal layout back.
    void CloseFullMap()
    {
        CloseFullMapGates();
        // The layout is put back only when a full map was actually shown, which avoids an extra
        // relayout on every failure.
        if (_view?.FullMap != null)
        {
            _view.FullMap = null;
            _lastSize = Vector2.zero;   // put back the corner the shrunk map was wearing
            ApplyLayout();
        }
    }

    // Both gates go shut for the current frame.
    static void CloseFullMapGates()
    {
        // Each gate is given the current frame number along with its value.
        Patches.FullMapGate.Open.Set(false, Time.frameCount);
        Patches.FullMapGate.BlockLook.Set(false, Time.frameCount);
    }

    /// <summary>
    /// Players advance by the frame's delta, while places below get absolute unscaled time.
    /// </summary>
    void TickPlayers() => _players.Tick(Time.unscaledDeltaTime);
    void TickPlaces() => _places.Tick(Time.unscaledTime);

    void DrawView()
    {
        _addOthers ??= AddOthers;       // closes over this, so the delegate is built once for the whole session
        _view.Tick(Time.unscaledDeltaTime, _addOthers);
    }

    void TickStrip()
    {
        _strip.SetShown(_view.FullMap == null);   // the full map has no room for it
        // The strip's active flag needs both a current hole and a visible view; the cup and shot
        // model are passed through for it to use.
        _strip.Tick(_view.State, HoleContext.Hole != null && _view.State.Visible,
            HoleContext.Cup, EstimateReader.Model, Time.unscaledTime);
    }

    void HideStrip() => _strip?.SetShown(false);

    void AddOthers(ViewState state)
    {
        // Rebuilt on every draw from the current setting values, so a changed setting shows on the
        // next frame.
        var options = new OthersOptions
        {
            LocalTeam = _players.LocalTeam, ShowOthers = Settings.ShowOtherPlayers.Value,
            TeammatesOnly = Settings.TeammatesOnly.Value,
            ShowOtherBalls = Settings.ShowOtherBalls.Value, EdgePointers = Settings.EdgePointers.Value,
        };
        var spectated = MinimapView.Spectated();
        // Left at its default when nobody is being spectated.
        if (spectated != null) options.SpectatedId = spectated.GetInstanceID();
        // The followed point in world space, on the ground plane.
        var followedWorld = new Vector3(state.FollowedWorld.x, 0, state.FollowedWorld.y);
        var places = new PlaceOptions
        {
            ShowItemBoxes = Settings.ShowItemBoxes.Value,
            ShowCheckpoints = Settings.ShowCheckpoints.Value,
            ShowJumpPads = Settings.ShowJumpPads.Value,
        };
        // Places are added before other players and balls, both into the same view state.
        ViewModel.AddPlaces(state, _places.Places, in places);
        ViewModel.AddOthers(state, _players.Table, in options, followedWorld);
    }

    // The enlarged map, shown by its key or gamepad button in the chosen mode, while the layout is
    // not being edited and a hole is up. While it is up, swing pitch and gamepad look are paused,
    // and the mouse wheel and right stick zoom it.
    void UpdateFullMap()
    {
        // A hole, the minimap setting and no layout editing are all needed before the full map can
        // open.
        var available = !LayoutEditor.Active && HoleContext.Hole != null && Settings.Enabled.Value;
        var held = Keys.Held(Settings.FullMapKey.Value) || Keys.ButtonHeld(Settings.FullMapButton.Value);
        var pressed = Keys.Pressed(Settings.FullMapKey.Value) || Keys.ButtonPressed(Settings.FullMapButton.Value);
        // FullMapInput turns held and pressed input into show or hide according to FullMapMode.
        var show = _fullMapInput.Update(available, held, pressed, Settings.FullMapMode.Value);
        // The pitch gate follows show exactly, so swing pitch resumes on the frame the map closes.
        Patches.FullMapGate.Open.Set(show, Time.frameCount);
        // look is only blocked when its hooks are in and a gamepad is in use
        Patches.FullMapGate.BlockLook.Set(show && _gamepadLookGate && UsingGamepad(), Time.frameCount);
        if (!show)
        {
            _fullMapZoom.Update(false, 0f, 0f, 0f, 0f);   // drops any drag
            if (_view.FullMap != null)
            {
                _view.FullMap = null;
                _lastSize = Vector2.zero;   // put back the corner the shrunk map was wearing
            }
            // Runs every frame the full map is hidden, but returns early while nothing has
            // changed.
            ApplyLayout();
            return;
        }
        // The map is fitted again only when the hole, its bounds, the canvas or the map area change.
        var canvas = _view.CanvasSize;
        // World x and z become map x and y; the tee stays null when the hole has none.
        var tee = HoleContext.Tee.HasValue ? (Vector2?)new Vector2(HoleContext.Tee.Value.x, HoleContext.Tee.Value.z) : null;
        var cup = new Vector2(HoleContext.Cup.x, HoleContext.Cup.z);
        var key = (HoleContext.Generation, HoleContext.BoundsReady, canvas, tee, cup, MapBuilder.CurrentWorldRect);
        // Tuple equality compares every field, so moving the cup or resizing the canvas triggers a
        // refit, while panning does not.
        if (!_fullMapKey.Equals(key))
        {
            _fullMapKey = key;
            _fullMap = FullMap.Fit(tee, cup, HoleContext.Polygons, MapBuilder.CurrentWorldRect, canvas);
        }
        var mouse = Mouse.current;
        var gamepad = Gamepad.current;
        // The wheel is converted to notches and the right stick's vertical axis is added; each
        // input reads 0 when its device is missing.
        var wheel = mouse != null ? FullMapZoom.Notches(mouse.scroll.ReadValue().y) : 0f;
        var stickY = gamepad != null ? gamepad.rightStick.ReadValue().y : 0f;
        _fullMapZoom.Update(true, wheel, stickY, Time.unscaledDeltaTime, _fullMap.MetresAcross);
        // The fitted map is zoomed around the followed point on every frame, without refitting.
        _view.FullMap = FullMap.Zoomed(_fullMap, _fullMapZoom.Zoom, _view.State.FollowedWorld);
        _view.SetLayout(FullMap.PanelRect(_fullMap.PanelSize, canvas, Settings.FullMapPosition.Value));
        // Zeroing the size makes ApplyLayout run in full once the full map closes.
        _lastSize = Vector2.zero;       // put the strip back once when the normal placement runs again
    }

    // The normal placement from the settings; the strip is fitted under the map. Skipped while
    // nothing has changed.
    void ApplyLayout()
    {
        var canvasSize = _view.CanvasSize;
        // The anchor, height percent and aspect from the settings are turned into a screen rect
        // for the current canvas size.
        var r = LayoutMath.ToScreen(new Vector2(Settings.AnchorX.Value, Settings.AnchorY.Value),
            Settings.HeightPercent.Value, Settings.Aspect.Value, canvasSize);
        // For example, if the anchor and size match the previous frame, neither the view nor the
        // strip is placed again.
        if (r.position == _lastAnchor && r.size == _lastSize) return;
        _lastAnchor = r.position;
        _lastSize = r.size;
        _view.SetLayout(r);
        // The strip is placed from the same rect as the map; it is skipped while the strip does
        // not exist yet.
        _strip?.Place(r);
    }

    void OnDestroy()
    {
        // Editing is left first so the game's input is handed back before anything is torn down.
        _editor?.Exit();
        _fan.Dispose();
        DetailTiles.Shutdown();
        MapBuilder.Shutdown();
        _view?.Destroy();
        // Unpatching comes last, after the view and the map builders are gone.
        Harmony?.UnpatchSelf();
    }
}
