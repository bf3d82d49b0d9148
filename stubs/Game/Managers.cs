// Stand-in for the golf game's managers (global namespace): singleton behaviours that GameHost puts
// in the scene from the level, with the static members src/ reads. Each static answers from the live
// instance (neutral values while there is none), and from the level for terrain and bounds.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Splines;

public abstract class SingletonBehaviour<T> : MonoBehaviour where T : SingletonBehaviour<T>
{
    public static T Instance { get; private set; }
    public static bool HasInstance => Instance != null;

    protected virtual void Awake() => Instance = (T)this;
}

public class GameManager : SingletonBehaviour<GameManager>
{
    internal PlayerInfo localPlayer;
    internal readonly List<PlayerInfo> remotePlayers = new();
    internal CourseData courses;
    internal HazardSettingsData hazardSettings;

    public static PlayerInfo LocalPlayerInfo => HasInstance ? Instance.localPlayer : null;
    public static PlayerGolfer LocalPlayerAsGolfer => LocalPlayerInfo != null ? LocalPlayerInfo.AsGolfer : null;
    public static PlayerSpectator LocalPlayerAsSpectator => LocalPlayerInfo != null ? LocalPlayerInfo.AsSpectator : null;
    public static List<PlayerInfo> RemotePlayers => HasInstance ? Instance.remotePlayers : null;
    public static CourseData AllCourses => HasInstance ? Instance.courses : null;
    public static GolfBallSettingsData GolfBallSettings { get; } = new();
    public static HazardSettingsData HazardSettings => HasInstance ? Instance.hazardSettings : null;

    void OnDestroy()
    {
        if (hazardSettings != null && hazardSettings.globalTerrainLayerIndicesPerLevelHazard.IsCreated)
            hazardSettings.globalTerrainLayerIndicesPerLevelHazard.Dispose();
    }

    public sealed class CourseData
    {
        public List<HoleData> allHoles = new();
    }

    public sealed class HoleData
    {
        public bool IsNight;
    }

    public sealed class GolfBallSettingsData
    {
        public float LinearAirDragFactor = 0.05f;
        public float RocketDriverSwingLinearAirDragFactor = 0.04f;
        public float JumboBurgerGiantSwingLinearAirDragFactor = 0.06f;
        public float FullStopMinDampingSpeed = 0.3f;
        public float FullStopMaxDampingSpeed = 1.5f;
        public float FullStopLinearDamping = 2f;
    }

    public sealed class HazardSettingsData
    {
        public NativeArray<int> globalTerrainLayerIndicesPerLevelHazard;
    }
}

public class CourseManager : SingletonBehaviour<CourseManager>
{
    internal MatchState matchState;

    public static int CurrentHoleGlobalIndex => HasInstance ? 0 : -1;
    public static MatchState MatchState => HasInstance ? Instance.matchState : default;
}

public class DrivingRangeManager : SingletonBehaviour<DrivingRangeManager> { }

public static class MatchSetupRules
{
    public enum Rule { SwingPower }

    public static float GetValue(Rule rule) => 1f;
}

public class GolfHoleManager : SingletonBehaviour<GolfHoleManager>
{
    internal GolfHole mainHole;

    public static GolfHole MainHole => HasInstance ? Instance.mainHole : null;
}

public class GolfTeeManager : SingletonBehaviour<GolfTeeManager>
{
    internal readonly List<TeeingPlatform> platforms = new();

    public static List<TeeingPlatform> ActiveTeeingPlaforms => HasInstance ? Instance.platforms : null;
}

// The terrain answers from the level's regions; the jobs' arrays are small copies of them.
public class TerrainManager : SingletonBehaviour<TerrainManager>
{
    internal NativeArray<int> terrains, layers, overrides;
    internal NativeArray<float> weights, heights, heightOverrides;

    public static Vector2 TerrainSize =>
        HasInstance ? new Vector2(GameHost.Level.Terrain.Size[0], GameHost.Level.Terrain.Size[1]) : Vector2.zero;
    public static NativeArray<int> SpatiallyHashedJobsTerrains => HasInstance ? Instance.terrains : default;
    public static NativeArray<int> GlobalTerrainLayerIndicesPerLevelTerrainLayer => HasInstance ? Instance.layers : default;
    public static NativeArray<float> AllTerrainLayerWeights => HasInstance ? Instance.weights : default;
    public static NativeArray<float> AllTerrainHeights => HasInstance ? Instance.heights : default;
    public static NativeArray<int> AllTerrainOverrides => HasInstance ? Instance.overrides : default;
    public static NativeArray<float> AllTerrainHeightOverrides => HasInstance ? Instance.heightOverrides : default;

    // The region under a point, null off the terrain.
    public static Level.Region GetTerrainAtPoint(Vector3 point)
    {
        if (!HasInstance) return null;
        if (point.x != _lastX || point.z != _lastZ || _lastLevel != GameHost.Level)
            (_lastRegion, _lastX, _lastZ, _lastLevel) = (GameHost.Level.RegionAt(point.x, point.z), point.x, point.z, GameHost.Level);
        return _lastRegion;
    }

    // The last point asked about, per thread: a sample asks for the terrain, layer and height there in turn.
    [System.ThreadStatic] static Level.Region _lastRegion;
    [System.ThreadStatic] static float _lastX, _lastZ;
    [System.ThreadStatic] static Level _lastLevel;

    public static TerrainLayer GetDominantGlobalLayerAtPoint(Vector3 point) =>
        GetTerrainAtPoint(point)?.Layer ?? TerrainLayer.Unknown;

    // NaN off the terrain; with the level hazards unless told to ignore them.
    public static float GetWorldHeightAtPoint(Vector3 point, bool ignoreLevelHazards, bool includeHeightOverrides)
    {
        var region = GetTerrainAtPoint(point);
        if (region == null) return float.NaN;
        float h = region.HeightAt(point.x, point.z);
        if (!ignoreLevelHazards && BoundsManager.TryGetLevelHazardHeightAt(point, out float hazard)) h = Mathf.Max(h, hazard);
        return h;
    }

    void OnDestroy()
    {
        if (terrains.IsCreated) terrains.Dispose();
        if (layers.IsCreated) layers.Dispose();
        if (overrides.IsCreated) overrides.Dispose();
        if (weights.IsCreated) weights.Dispose();
        if (heights.IsCreated) heights.Dispose();
        if (heightOverrides.IsCreated) heightOverrides.Dispose();
    }
}

public static class TerrainSettings
{
    // Rolling friction per terrain layer, for the roll estimate.
    public static NativeArray<float> JobsBallTerrainCollisionMaterialPerTerrainLayer;
}

// A pool of water or lava: its frame, horizontal extent in that frame, surface height and kind.
public struct SecondaryOutOfBoundsHazardInstance
{
    public Matrix4x4 worldToLocal;
    public Unity.Mathematics.float2 localHorizontalMin, localHorizontalMax;
    public float worldHeight;
    public OutOfBoundsHazard type;
}

// The level bounds as straight Bezier curves (one per edge) with each loop's first curve index,
// and the pools.
public class BoundsManager : SingletonBehaviour<BoundsManager>
{
    internal NativeArray<BezierCurve> curves;
    internal NativeArray<int> starts, levelHazards;
    internal NativeArray<SecondaryOutOfBoundsHazardInstance> pools;

    public static NativeArray<BezierCurve> LevelBoundsWorldCurves => HasInstance ? Instance.curves : default;
    public static NativeArray<int> LevelBoundsCurveStartIndices => HasInstance ? Instance.starts : default;
    public static NativeArray<SecondaryOutOfBoundsHazardInstance> SecondaryOutOfBoundsHazardInstances => HasInstance ? Instance.pools : default;
    public static NativeArray<int> LevelHazardInstances => HasInstance ? Instance.levelHazards : default;

    // The level has no raised hazard pieces, so nothing is found.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool TryGetLevelHazardHeightAt(Vector3 worldPoint, out float height)
    {
        height = 0f;
        return false;
    }

    void OnDestroy()
    {
        if (curves.IsCreated) curves.Dispose();
        if (starts.IsCreated) starts.Dispose();
        if (levelHazards.IsCreated) levelHazards.Dispose();
        if (pools.IsCreated) pools.Dispose();
    }
}

public class MainOutOfBoundsHazard : SingletonBehaviour<MainOutOfBoundsHazard>
{
    internal float height;
    internal OutOfBoundsHazard type;

    public static float Height => HasInstance ? Instance.height : 0f;
    public static OutOfBoundsHazard Type => HasInstance ? Instance.type : default;
}

public class LevelHazardHeightControllerManager : SingletonBehaviour<LevelHazardHeightControllerManager>
{
    // No controller raises the main hazard above its own height.
    public static float MaxControllerHeight => MainOutOfBoundsHazard.Height;
}

public class WindManager : SingletonBehaviour<WindManager>
{
    internal Vector3 direction;
    internal int speed;

    public static Vector3 CurrentWindDirection => HasInstance ? Instance.direction : Vector3.zero;
    public static int CurrentWindSpeed => HasInstance ? Instance.speed : 0;
}

public class CheckpointManager : SingletonBehaviour<CheckpointManager>
{
    internal static readonly List<Checkpoint> checkpoints = new();

    // The local player's active checkpoint: the lit one.
    public static bool TryGetLocalPlayerActiveCheckpoint(out Checkpoint checkpoint)
    {
        foreach (var c in checkpoints)
            if (c != null && c.isVisuallyActive) { checkpoint = c; return true; }
        checkpoint = null;
        return false;
    }
}

// The camera modules; the current one turns with the right stick, and the main camera sits at the
// followed golfer facing the module's yaw.
public class CameraModuleController : SingletonBehaviour<CameraModuleController>
{
    internal CameraModuleType current;
    internal readonly OrbitCameraModule orbit = new();
    internal readonly FirstPersonCameraModule firstPerson = new();

    public static CameraModuleType CurrentModuleType => HasInstance ? Instance.current : default;

    public static bool TryGetOrbitModule(out OrbitCameraModule module)
    {
        module = HasInstance ? Instance.orbit : null;
        return module != null;
    }

    public static bool TryGetFirstPersonModule(out FirstPersonCameraModule module)
    {
        module = HasInstance ? Instance.firstPerson : null;
        return module != null;
    }

    internal float Yaw => current == CameraModuleType.Orbit ? orbit.Yaw : firstPerson.Yaw;

    void Update()
    {
        var pad = Gamepad.current;
        if (pad == null) return;
        Vector2 look = pad.rightStick.ReadValue();
        if (current == CameraModuleType.Orbit) orbit.Rotate(look);
        else firstPerson.Rotate(look);
    }

    void LateUpdate()
    {
        var cam = Camera.main;
        var local = GameManager.LocalPlayerInfo;
        if (cam == null || local == null) return;
        var spectator = local.AsSpectator;
        var followed = spectator.IsSpectating && spectator.TargetPlayer != null ? spectator.TargetPlayer : local;
        cam.transform.position = followed.transform.position;
        cam.transform.eulerAngles = new Vector3(0f, Yaw, 0f);
    }
}

public class OrbitCameraModule
{
    public float Yaw { get; internal set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Rotate(Vector2 rotation) => Yaw = Mathf.Repeat(Yaw + rotation.x * 180f * Time.deltaTime, 360f);
}

public class FirstPersonCameraModule
{
    public float Yaw { get; internal set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Rotate(Vector2 rotation) => Yaw = Mathf.Repeat(Yaw + rotation.x * 180f * Time.deltaTime, 360f);
}

public class InputManager : SingletonBehaviour<InputManager>
{
    internal InputMode mask;

    public static InputMode CurrentModeMask => HasInstance ? Instance.mask : default;
    public static void EnableMode(InputMode mode) => Instance.mask |= mode;
    public static void DisableMode(InputMode mode) => Instance.mask &= ~mode;
}

public static class InputModeExtensions
{
    public static bool HasMode(this InputMode mask, InputMode mode) => (mask & mode) == mode;
}

public class CursorManager : SingletonBehaviour<CursorManager>
{
    internal bool forceUnlocked;

    public static void SetCursorForceUnlocked(bool unlocked) => Instance.forceUnlocked = unlocked;
}

public class PauseMenu : SingletonBehaviour<PauseMenu>
{
    internal bool paused;

    public static bool IsPaused => HasInstance && Instance.paused;
}

public class HudManager : SingletonBehaviour<HudManager>
{
    internal CanvasGroup canvasGroup;
}
