/*
 * Checks once, by name, that each piece of the game's code the mod reads actually exists, records
 * each missing piece as a readable line, and marks the feature that piece belongs to as broken.
 * Init must run before any accessor. It clears both lists, walks the Needs table through Exists,
 * builds field readers only for features that are still whole, and finally sets the two readiness
 * flags from those readers. The accessors below read through the cached readers. When a reader was
 * never built they return a neutral value such as 0, 1, -1, 45, false or null, so callers get an
 * answer without a crash.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Unity.Collections;
using HarmonyLib;
using TMPro;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;

namespace Minimap
{
    // What the mod reads out of the game by name is listed in
    // this file. When one of those names is renamed or moved the
    // mod should lose that feature and keep the rest, with one
    // line saying which, not throw from a hooked frame. So the
    // inventory lives here, and a feature whose piece is gone
    // simply does not turn on.
    internal static class GameAccess
    {
        /// <summary>
        /// Feature names serve both as keys in the broken set and as the words that finish each
        /// missing line, so every need naming the same string turns off the same feature.
        /// </summary>
        internal const string ShotFeature = "shot ribbon";
        internal const string FanFeature = "reach fan";
        internal const string MapFeature = "hole map";
        internal const string HazardSkipFeature =
            "skipping the game's level hazard check while reading terrain heights (used when building maps on holes with level hazards)";
        internal const string ViewFeature = "minimap view";
        internal const string LayoutFeature = "layout editing";
        internal const string HudFadeFeature = "fading with the game HUD";
        internal const string MenuInputFeature =
            "pausing game input with the game's menu input mode while editing the layout";
        internal const string InputBlockFeature =
            "skipping the game's player input while editing the layout (used when the menu input mode can't be)";
        internal const string PoolsFeature = "pools of water and lava on the map";
        internal const string PlacesFeature = "item boxes and checkpoints on the map";
        internal const string JumpPadsFeature = "jump pads on the map";
        internal const string HudStyleFeature = "matching the game's HUD font and wind badge";
        internal const string PlaceHooksFeature =
            "finding item boxes, checkpoints and jump pads without searching the scene";
        internal const string HudHookFeature = "finding the game's wind readout without searching the scene";
        internal const string AimLineFeature = "the watched player's aim line";
        internal const string FullMapGateFeature = "pausing swing pitch and gamepad look while the full map is up";
        /// <summary>
        /// Matched with StartsWith, so the text after the final '|' may be anything.
        /// </summary>
        internal const string CanChangePitchPrefix = "<Update>g__CanChangePitch|";

        /// <summary>
        /// One named piece of game code and the feature that depends on it; Member is null for
        /// Kind.Type rows, where only the type has to resolve.
        /// </summary>
        internal readonly struct Need
        {
            internal readonly string Type;
            internal readonly string Member;
            internal readonly Kind Kind;
            internal readonly string Feature;
            /// <summary>
            /// The field's type as written, given only on Field and StaticField rows and null on
            /// the others.
            /// </summary>
            internal readonly string FieldType;

            internal Need(string type, string member, Kind kind, string feature, string fieldType = null)
            {
                Type = type;
                Member = member;
                Kind = kind;
                Feature = feature;
                FieldType = fieldType;
            }

            /// <summary>
            /// For example PlayerGolfer.estimatedDistances, or just the type name when Member is
            /// null.
            /// </summary>
            public override string ToString() => Type + (Member == null ? "" : "." + Member);
        }

        /// <summary>
        /// Tells Exists which lookup to run; Field and StaticField share one branch that also
        /// compares the field's staticness.
        /// </summary>
        internal enum Kind
        {
            Type,
            Method,
            Property,
            StaticField,
            Field,
            // A compiler-generated local function, matched by the
            // start of its name because the digits after it are
            // handed out by the compiler.
            MethodPrefix
        }

        // Every name the mod reaches into the game's code by, in
        // one table, so the load-time check and the description of
        // each missing piece read one inventory.
        internal static readonly Need[] Needs =
        {
            new Need("PlayerGolfer", "estimatedDistances", Kind.StaticField, ShotFeature,
                "Unity.Collections.NativeArray`1<PlayerGolfer/SwingDistanceEstimation>"),
            new Need("PlayerGolfer", "distanceEstimationNormalizedInitialSpeeds", Kind.StaticField, FanFeature,
                "Unity.Collections.NativeArray`1<System.Single>"),
            new Need("PlayerGolfer", "desiredDistanceRequiredNormalizedSpeed", Kind.StaticField, ShotFeature,
                "Unity.Collections.NativeReference`1<System.Single>"),
            new Need("SwingPowerBarUi", "SetTerrainLayers", Kind.Method, ShotFeature),
            new Need("SwingPowerBarUi", "HideTerrainLayers", Kind.Method, ShotFeature),
            new Need("SwingPowerBarUi", "SetNormalizedPower", Kind.Method, ShotFeature),
            new Need("Brimstone.BallDistanceJobs+CalculateFirstGroundHitDistancesJob", null, Kind.Type, FanFeature),
            new Need("Brimstone.BallDistanceJobs+CalculateGroundRollStopDistancesJob", null, Kind.Type, FanFeature),
            new Need("TerrainManager", "GetDominantGlobalLayerAtPoint", Kind.Method, MapFeature),
            new Need("TerrainManager", "GetWorldHeightAtPoint", Kind.Method, MapFeature),
            new Need("BoundsManager", "TryGetLevelHazardHeightAt", Kind.Method, HazardSkipFeature),
            new Need("BoundsManager", "LevelBoundsWorldCurves", Kind.Property, MapFeature),
            new Need("BoundsManager", "LevelBoundsCurveStartIndices", Kind.Property, MapFeature),
            // The out-of-bounds plane's height.
            new Need("MainOutOfBoundsHazard", "Height", Kind.Property, MapFeature),
            new Need("CursorManager", "SetCursorForceUnlocked", Kind.Method, LayoutFeature),
            new Need("CameraModuleController", "CurrentModuleType", Kind.Property, ViewFeature),
            new Need("CameraModuleController", "TryGetOrbitModule", Kind.Method, ViewFeature),
            new Need("CameraModuleController", "TryGetFirstPersonModule", Kind.Method, ViewFeature),
            new Need("HudManager", "canvasGroup", Kind.Field, HudFadeFeature, "UnityEngine.CanvasGroup"),
            new Need("BoundsManager", "SecondaryOutOfBoundsHazardInstances", Kind.Property, PoolsFeature),
            new Need("ItemSpawner", "NetworkhasItemBox", Kind.Property, PlacesFeature),
            new Need("ItemSpawner", "NetworkvisualsFill", Kind.Property, PlacesFeature),
            new Need("ItemSpawner", "visuals", Kind.Field, PlacesFeature, "ItemSpawnerVisuals"),
            new Need("ItemSpawnerVisuals", "type", Kind.Field, PlacesFeature, "ItemSpawnerVisualType"),
            new Need("Checkpoint", "isVisuallyActive", Kind.Field, PlacesFeature, "System.Boolean"),
            new Need("JumpPad", "playerJump", Kind.Field, JumpPadsFeature, "Brimstone.Level.JumpPadSpawner/JumpSettings"),
            new Need("PauseMenu", "IsPaused", Kind.Property, HudFadeFeature),
            // The game's own wind readout (font, badge, arrow).
            new Need("WindInfoUi", "windSpeedLabel", Kind.Field, HudStyleFeature, "TMPro.TextMeshProUGUI"),
            new Need("WindInfoUi", "background", Kind.Field, HudStyleFeature, "UnityEngine.UI.Image"),
            new Need("WindInfoUi", "arrow", Kind.Field, HudStyleFeature, "UnityEngine.UI.Image"),
            new Need("WindInfoUi", "arrowOutline", Kind.Field, HudStyleFeature, "UnityEngine.UI.Image"),
            // The way the game pauses player input: one mode on the
            // InputManager, so the golfer stops behind an editor
            // window. Without it the layout editor falls back to
            // skipping PlayerInput.Update.
            new Need("InputManager", "EnableMode", Kind.Method, MenuInputFeature),
            new Need("InputManager", "DisableMode", Kind.Method, MenuInputFeature),
            new Need("InputManager", "CurrentModeMask", Kind.Property, MenuInputFeature),
            new Need("InputModeExtensions", "HasMode", Kind.Method, MenuInputFeature),
            new Need("InputMode", "Paused", Kind.StaticField, MenuInputFeature),
            new Need("PlayerInput", "Update", Kind.Method, InputBlockFeature),
            new Need("PlayerInfo", "Movement", Kind.Property, InputBlockFeature),
            new Need("PlayerMovement", "moveVector2d", Kind.Field, InputBlockFeature, "UnityEngine.Vector2"),
            new Need("PlayerMovement", "rawMoveVector2d", Kind.Field, InputBlockFeature, "UnityEngine.Vector2"),
            new Need("PlayerInput", CanChangePitchPrefix, Kind.MethodPrefix, FullMapGateFeature),
            new Need("PlayerInput", "UsingGamepad", Kind.Property, FullMapGateFeature),
            new Need("OrbitCameraModule", "Rotate", Kind.Method, FullMapGateFeature),
            new Need("FirstPersonCameraModule", "Rotate", Kind.Method, FullMapGateFeature),
            // Who swings right now, asked of the game's own golfer.
            new Need("PlayerGolfer", "IsAimingSwingNetworked", Kind.Method, AimLineFeature),
            // The game's own awake and teardown of each object, so
            // the mod finds them as they appear and go rather than
            // by searching the scene.
            new Need("WindInfoUi", "Start", Kind.Method, HudHookFeature),
            new Need("ItemSpawner", "Awake", Kind.Method, PlaceHooksFeature),
            new Need("ItemSpawner", "OnDestroy", Kind.Method, PlaceHooksFeature),
            new Need("Checkpoint", "Awake", Kind.Method, PlaceHooksFeature),
            new Need("Checkpoint", "OnDestroy", Kind.Method, PlaceHooksFeature),
            new Need("JumpPad", "Awake", Kind.Method, PlaceHooksFeature),
            new Need("JumpPad", "OnDestroy", Kind.Method, PlaceHooksFeature)
        };

        /// <summary>
        /// One readable line per failed need or failed reader, for example "HudManager.canvasGroup
        /// (turns off the fading with the game HUD)".
        /// </summary>
        private static readonly List<string> _missing = new List<string>();
        /// <summary>
        /// Features with at least one missing need; being a set, a feature that loses several needs
        /// is stored once.
        /// </summary>
        private static readonly HashSet<string> _brokenFeatures = new HashSet<string>();

        internal static IReadOnlyList<string> Missing => _missing;

        /// <summary>
        /// True only when the shot feature's needs exist and both of its static readers were built;
        /// set at the end of Init.
        /// </summary>
        internal static bool ShotEstimateReady { get; private set; }
        /// <summary>
        /// Requires the shot estimate as well, so the fan is never ready while the ribbon is not.
        /// </summary>
        internal static bool ReachFanReady { get; private set; }

        // Whether a feature is allowed to run: the needs it leans
        // on were all found by the last check.
        internal static bool FeatureWorks(string feature) => !_brokenFeatures.Contains(feature);

        // Looks up every need, then the field readers behind the
        // features that were found.
        internal static void Init()
        {
            // Cleared first so that a second Init reports only what the newest check finds.
            _missing.Clear();
            _brokenFeatures.Clear();

            foreach (Need need in Needs)
            {
                // Each failing need adds its own line, even when an earlier row has already broken
                // its feature.
                if (!Exists(need))
                {
                    _missing.Add($"{need} (turns off the {need.Feature})");
                    _brokenFeatures.Add(need.Feature);
                }
            }

            // Readers are built only for features whose needs all resolved; StaticRef still
            // returns null and adds a line if binding the field throws.
            if (FeatureWorks(ShotFeature))
            {
                _estimated = StaticRef<NativeArray<PlayerGolfer.SwingDistanceEstimation>>("estimatedDistances");
                _flagSpeed = StaticRef<NativeReference<float>>("desiredDistanceRequiredNormalizedSpeed");
            }

            if (FeatureWorks(FanFeature))
                _speeds = StaticRef<NativeArray<float>>("distanceEstimationNormalizedInitialSpeeds");

            // A failure in this block adds a line but leaves the feature on; with a null reader
            // HudAlpha reports 1 and GamePaused reports false.
            if (FeatureWorks(HudFadeFeature))
            {
                try
                {
                    _hudGroup = AccessTools.FieldRefAccess<HudManager, CanvasGroup>("canvasGroup");
                }
                catch (Exception e)
                {
                    _missing.Add($"HudManager.canvasGroup could not be read ({e.GetType().Name})");
                }

                try
                {
                    // The type is resolved again here because the Need rows keep only names, not
                    // Type objects.
                    MethodInfo pausedGetter = AccessTools.PropertyGetter(
                        AccessTools.TypeByName("PauseMenu"), "IsPaused");
                    // A null getter leaves _isPaused null without adding a line, and GamePaused
                    // then answers false.
                    if (pausedGetter != null)
                        _isPaused = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), pausedGetter);
                }
                catch (Exception e)
                {
                    _missing.Add($"PauseMenu.IsPaused could not be read ({e.GetType().Name})");
                }
            }

            // If one lookup throws, the readers after it stay null; SpawnerType then gives 0 and
            // CheckpointLit falls back to the checkpoint manager.
            if (FeatureWorks(PlacesFeature))
            {
                try
                {
                    _spawnerVisuals = AccessTools.FieldRefAccess<ItemSpawner, ItemSpawnerVisuals>("visuals");
                    _visualType = AccessTools.FieldRefAccess<ItemSpawnerVisuals, ItemSpawnerVisualType>("type");
                    _checkpointLit = AccessTools.FieldRefAccess<Checkpoint, bool>("isVisuallyActive");
                }
                catch (Exception e)
                {
                    _missing.Add($"item box or checkpoint fields could not be read ({e.GetType().Name})");
                }
            }

            // Without this reader JumpPadLaunch uses a pitch of 45.
            if (FeatureWorks(JumpPadsFeature))
            {
                try
                {
                    _playerJump = AccessTools.FieldRefAccess<JumpPad, Brimstone.Level.JumpPadSpawner.JumpSettings>("playerJump");
                }
                catch (Exception e)
                {
                    _missing.Add($"JumpPad.playerJump could not be read ({e.GetType().Name})");
                }
            }

            // Unlike the blocks above, a failure here also marks the feature broken, so
            // TryWindParts refuses even if some parts were already bound.
            if (FeatureWorks(HudStyleFeature))
            {
                try
                {
                    _windLabel = AccessTools.FieldRefAccess<WindInfoUi, TextMeshProUGUI>("windSpeedLabel");
                    _windBackground = AccessTools.FieldRefAccess<WindInfoUi, Image>("background");
                    _windArrow = AccessTools.FieldRefAccess<WindInfoUi, Image>("arrow");
                    _windArrowOutline = AccessTools.FieldRefAccess<WindInfoUi, Image>("arrowOutline");
                }
                catch (Exception e)
                {
                    _missing.Add($"the game's wind badge could not be read ({e.GetType().Name})");
                    _brokenFeatures.Add(HudStyleFeature);
                }
            }

            // Checks the readers as well as the feature, because StaticRef can fail even after the
            // need itself resolved.
            ShotEstimateReady = FeatureWorks(ShotFeature) && _estimated != null && _flagSpeed != null;
            ReachFanReady = ShotEstimateReady && FeatureWorks(FanFeature) && _speeds != null;
        }

        /// <summary>
        /// Resolves the type by name and then the member by its kind; a missing type fails every
        /// kind. For fields, staticness must match the kind, so a Field row that names a static
        /// field counts as missing.
        /// </summary>
        private static bool Exists(Need need)
        {
            Type type = AccessTools.TypeByName(need.Type);
            if (type == null) return false;

            switch (need.Kind)
            {
                case Kind.Type:
                    return true;
                case Kind.Method:
                    return AccessTools.Method(type, need.Member) != null;
                case Kind.Property:
                    return AccessTools.Property(type, need.Member) != null;
                case Kind.MethodPrefix:
                    return MethodByPrefix(type, need.Member) != null;
                default:
                    FieldInfo field = AccessTools.Field(type, need.Member);
                    return field != null
                        && field.IsStatic == (need.Kind == Kind.StaticField);
            }
        }

        // A local function's name as the compiler gave it, found by
        // its start; the digits after the '|' are never written
        // down here.
        internal static MethodInfo MethodByPrefix(Type type, string prefix)
        {
            // Only methods declared on the type itself are searched, and the first name that
            // matches wins.
            foreach (MethodInfo method in AccessTools.GetDeclaredMethods(type))
            {
                if (method.Name.StartsWith(prefix, StringComparison.Ordinal))
                    return method;
            }
            return null;
        }

        /// <summary>
        /// Binds a static field of PlayerGolfer by name. Any exception becomes a missing line and a
        /// null result, which keeps the readiness flags false.
        /// </summary>
        private static AccessTools.FieldRef<T> StaticRef<T>(string field)
        {
            try
            {
                return AccessTools.StaticFieldRefAccess<T>(AccessTools.Field(typeof(PlayerGolfer), field));
            }
            catch (Exception e)
            {
                _missing.Add($"PlayerGolfer.{field} could not be read ({e.GetType().Name})");
                return null;
            }
        }

        /// <summary>
        /// Call only while ShotEstimateReady; otherwise the reader is null.
        /// </summary>
        internal static NativeArray<PlayerGolfer.SwingDistanceEstimation> EstimatedDistances() => _estimated();
        /// <summary>
        /// Call only while ReachFanReady, which is the one flag that checks _speeds.
        /// </summary>
        internal static NativeArray<float> NormalizedInitialSpeeds() => _speeds();

        /// <summary>
        /// Needs ShotEstimateReady. Returns -1 when the game's reference was never allocated
        /// (IsCreated false), so callers can tell that apart from a real speed.
        /// </summary>
        internal static float FlagRequiredSpeed()
        {
            NativeReference<float> value = _flagSpeed();
            return value.IsCreated ? value.Value : -1f;
        }

        // What an item spawner is showing right now, as the game's
        // ItemSpawnerVisualType; 0 when that can't be read.
        internal static byte SpawnerType(ItemSpawner spawner)
        {
            // Both readers are needed; if either is missing, because its feature was off or its
            // lookup threw, the answer is 0.
            if (_spawnerVisuals == null || _visualType == null) return 0;
            ItemSpawnerVisuals visuals = _spawnerVisuals(spawner);
            // A null visuals component also gives 0; otherwise the enum value is narrowed to a
            // byte.
            return visuals == null ? (byte) 0 : (byte) _visualType(visuals);
        }

        // Whether this checkpoint is lit. Without the field, whether
        // it is the local player's active checkpoint.
        internal static bool CheckpointLit(Checkpoint checkpoint)
        {
            if (_checkpointLit != null) return _checkpointLit(checkpoint);
            // This fallback looks only at the local player, so a checkpoint active for another
            // player reads as unlit.
            return CheckpointManager.TryGetLocalPlayerActiveCheckpoint(out Checkpoint active)
                && active == checkpoint;
        }

        // A pad's direction and launch pitch: the pad's facing, and
        // the player jump's pitch setting (45 without the field).
        internal static JumpPadInfo JumpPadLaunch(JumpPad pad)
        {
            // Reads the jump settings stored on this pad.
            float pitch = _playerJump != null ? _playerJump(pad).pitch : 45f;
            return JumpPadInfo.From(pad.transform.forward, pitch);
        }

        /// <summary>
        /// Hands out the game's wind label and three badge images. It returns true only when all
        /// four are non-null, and every out starts as null, so each false return leaves them null.
        /// </summary>
        internal static bool TryWindParts(WindInfoUi ui, out TextMeshProUGUI label, out Image background,
            out Image arrow, out Image outline)
        {
            label = null; background = arrow = outline = null;
            // The ui or the label reader is null when the feature was off or a lookup in Init
            // threw.
            if (ui == null || _windLabel == null) return false;
            if (!FeatureWorks(HudStyleFeature)) return false;
            label = _windLabel(ui);
            background = _windBackground(ui);
            arrow = _windArrow(ui);
            outline = _windArrowOutline(ui);
            return label != null && background != null && arrow != null && outline != null;
        }

        internal static bool GamePaused()
        {
            try
            {
                // Any exception from the game's getter is caught here instead of escaping into the
                // caller's frame.
                return _isPaused != null && _isPaused();
            }
            catch (Exception)
            {
                // The getter threw once; stop asking.
                _isPaused = null;
                return false;
            }
        }

        // The game's whole HUD canvas fade (1 shown, 0 hidden) while
        // the HUD manager is up; 1 otherwise.
        internal static float HudAlpha()
        {
            // HasInstance is checked first, so Instance is read only while a HUD manager exists.
            if (_hudGroup == null || !SingletonBehaviour<HudManager>.HasInstance) return 1f;
            CanvasGroup group = _hudGroup(SingletonBehaviour<HudManager>.Instance);
            return group != null ? group.alpha : 1f;
        }

        // The game's current camera yaw in degrees while the orbit
        // or first-person camera is the eye; false otherwise.
        internal static bool TryGetCameraYaw(out float yawDeg)
        {
            // Any other module type, or a failed module lookup, falls through to a yaw of 0 and
            // false.
            switch (CameraModuleController.CurrentModuleType)
            {
                case CameraModuleType.Orbit:
                    if (CameraModuleController.TryGetOrbitModule(out OrbitCameraModule orbit))
                    {
                        yawDeg = orbit.Yaw;
                        return true;
                    }
                    break;
                case CameraModuleType.FirstPerson:
                    if (CameraModuleController.TryGetFirstPersonModule(out FirstPersonCameraModule first))
                    {
                        yawDeg = first.Yaw;
                        return true;
                    }
                    break;
            }
            yawDeg = 0f;
            return false;
        }

        private static AccessTools.FieldRef<NativeArray<PlayerGolfer.SwingDistanceEstimation>> _estimated;
        private static AccessTools.FieldRef<NativeArray<float>> _speeds;
        private static AccessTools.FieldRef<NativeReference<float>> _flagSpeed;
        private static AccessTools.FieldRef<HudManager, CanvasGroup> _hudGroup;
        private static Func<bool> _isPaused;

        // The item box and checkpoint look: an item spawner's
        // visuals component holds which presentation is up, a
        // checkpoint's isVisuallyActive is the lit flag.
        private static AccessTools.FieldRef<ItemSpawner, ItemSpawnerVisuals> _spawnerVisuals;
        private static AccessTools.FieldRef<ItemSpawnerVisuals, ItemSpawnerVisualType> _visualType;
        private static AccessTools.FieldRef<Checkpoint, bool> _checkpointLit;
        private static AccessTools.FieldRef<JumpPad, Brimstone.Level.JumpPadSpawner.JumpSettings> _playerJump;

        // The game's own wind badge parts.
        private static AccessTools.FieldRef<WindInfoUi, TextMeshProUGUI> _windLabel;
        private static AccessTools.FieldRef<WindInfoUi, Image> _windBackground;
        private static AccessTools.FieldRef<WindInfoUi, Image> _windArrow;
        private static AccessTools.FieldRef<WindInfoUi, Image> _windArrowOutline;
    }
}
