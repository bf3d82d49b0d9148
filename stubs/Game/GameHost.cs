// Stand-in for the golf game's own setup and flow, for the host (example/ and tests/): Load puts a
// level's scene together (managers, golfers and balls, course objects, HUD, camera), Apply carries
// out one script event as the player, the other golfers or the game would, and RunFrame applies a
// frame's events and steps the engine once.
using System;
using System.Collections.Generic;
using BepInEx;
using TMPro;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;
using UnityEngine.Splines;
using UnityEngine.UI;

public static class GameHost
{
    public const float FrameSeconds = 1f / 60f;

    public static Level Level { get; private set; }
    // Frames run so far; RunFrame applies the events stamped with this number.
    public static int Frame { get; private set; }

    // The local golfer first, then the others in the level's order.
    static readonly List<PlayerInfo> Golfers = new();
    static readonly List<Move> Moves = new();

    sealed class Move
    {
        public Transform Target;
        public GolfBall Ball;
        public Vector3 From, To;
        public float Lift;
        public int Frames, Done;
    }

    // Loads the level's scene as the game does: the previous scene's objects are destroyed (those kept
    // by DontDestroyOnLoad, like BepInEx's plug-in object, stay), then the level is put together.
    public static void Load(Level level)
    {
        FreeStatics();
        PlayerInput.UsingGamepad = false;
        Golfers.Clear();
        Moves.Clear();
        SceneManager.LoadScene(level.Scene);
        CheckpointManager.checkpoints.Clear();
        Level = level;
        Frame = 0;
        AllocateStatics();
        Build(level);
    }

    public static void RunFrame()
    {
        StepMoves();
        foreach (var e in Level.Script)
            if (e.Frame == Frame) Apply(e);
        UnityHost.Step(FrameSeconds);
        Frame++;
    }

    public static void Apply(ScriptEvent e)
    {
        switch (e.Do)
        {
            case "key": InputHost.SetKey(Enum.Parse<Key>(e.Key, true), e.Down); break;
            case "mouse": InputHost.SetMousePosition(V2(e.At)); break;
            case "mouseButton": InputHost.SetMouseButton(e.Button, e.Down); break;
            case "wheel": InputHost.SetScroll(V2(e.Scroll)); break;
            case "stick":
                InputHost.SetGamepadConnected(true);
                InputHost.SetStick(e.Left, V2(e.Value));
                break;
            case "pad":
                InputHost.SetGamepadConnected(true);
                InputHost.SetGamepadButton(Enum.Parse<GamepadButton>(e.Pad, true), e.Down);
                break;
            case "aim": Golfers[e.Golfer].AsGolfer.StartAiming(); break;
            case "power": Golfers[e.Golfer].AsGolfer.SetPower(e.Power); break;
            case "stopAim": Golfers[e.Golfer].AsGolfer.StopAiming(); break;
            case "move": MoveGolfer(e); break;
            case "water":
                if (e.Pool is int i)
                {
                    var pools = BoundsManager.Instance.pools;
                    var pool = pools[i];
                    pool.worldHeight = e.Height;
                    pools[i] = pool;
                }
                else MainOutOfBoundsHazard.Instance.height = e.Height;
                break;
            case "spectate":
                GameManager.LocalPlayerAsSpectator.IsSpectating = true;
                GameManager.LocalPlayerAsSpectator.TargetPlayer = Golfers[e.Golfer];
                break;
            case "stopSpectating":
                GameManager.LocalPlayerAsSpectator.IsSpectating = false;
                GameManager.LocalPlayerAsSpectator.TargetPlayer = null;
                break;
            case "pause": PauseMenu.Instance.paused = true; break;
            case "unpause": PauseMenu.Instance.paused = false; break;
            case "camera":
                var cameras = CameraModuleController.Instance;
                cameras.current = e.Module;
                if (e.Yaw is float yaw)
                {
                    if (e.Module == CameraModuleType.Orbit) cameras.orbit.Yaw = yaw;
                    else cameras.firstPerson.Yaw = yaw;
                }
                break;
            case "setting": ApplySetting(e.Setting); break;
            default: throw new ArgumentException($"Unknown script event '{e.Do}' at frame {e.Frame}.");
        }
    }

    // "Section.Key = value", set on every loaded plug-in's config as the in-game configuration
    // manager would: the text converted to the entry's type, SettingChanged raised, the file saved.
    static void ApplySetting(string setting)
    {
        int eq = setting.IndexOf('=');
        string name = setting.Substring(0, eq).Trim(), value = setting.Substring(eq + 1).Trim();
        int dot = name.IndexOf('.');
        string section = name.Substring(0, dot), key = name.Substring(dot + 1);
        foreach (var plugin in UnityEngine.Object.FindObjectsByType<BaseUnityPlugin>(FindObjectsSortMode.None))
            plugin.Config._entries[(section, key)].SetSerializedValue(value);
    }

    static void MoveGolfer(ScriptEvent e)
    {
        var info = Golfers[e.Golfer];
        var ball = e.Ball ? info.AsGolfer.OwnBall : null;
        var target = ball != null ? ball.transform : info.transform;
        if (e.Yaw is float yaw && ball == null) target.eulerAngles = new Vector3(0f, yaw, 0f);
        if (e.To == null) return;
        float lift = ball != null ? ball.Collider.radius : 0f;
        var move = new Move { Target = target, Ball = ball, From = target.position, To = Ground(e.To, lift), Lift = lift, Frames = e.Over };
        if (move.Frames <= 0) { target.position = move.To; return; }
        if (ball != null) ball.IsStationary = false;
        Moves.RemoveAll(m => m.Target == target);
        Moves.Add(move);
    }

    // Moves along the ground, a step per frame; a ball rests again when it arrives.
    static void StepMoves()
    {
        foreach (var m in Moves)
        {
            m.Done++;
            Vector3 p = Vector3.Lerp(m.From, m.To, (float)m.Done / m.Frames);
            m.Target.position = new Vector3(p.x, Level.GroundAt(p.x, p.z) + m.Lift, p.z);
            if (m.Done >= m.Frames && m.Ball != null) m.Ball.IsStationary = true;
        }
        Moves.RemoveAll(m => m.Done >= m.Frames);
    }

    static void Build(Level level)
    {
        var game = new GameObject("Game");
        var manager = game.AddComponent<GameManager>();
        manager.courses = new GameManager.CourseData { allHoles = { new GameManager.HoleData { IsNight = level.Night } } };
        manager.hazardSettings = new GameManager.HazardSettingsData { globalTerrainLayerIndicesPerLevelHazard = Native<int>() };
        game.AddComponent<CourseManager>().matchState = level.MatchState;
        if (level.DrivingRange) game.AddComponent<DrivingRangeManager>();
        game.AddComponent<InputManager>();
        game.AddComponent<CursorManager>();
        game.AddComponent<PauseMenu>();
        game.AddComponent<CheckpointManager>();
        game.AddComponent<CameraModuleController>();
        var wind = game.AddComponent<WindManager>();
        float windRad = level.Wind.Direction * Mathf.Deg2Rad;
        wind.direction = new Vector3(Mathf.Sin(windRad), 0f, Mathf.Cos(windRad));
        wind.speed = level.Wind.Speed;
        var water = game.AddComponent<MainOutOfBoundsHazard>();
        water.height = level.Water.Height;
        water.type = level.Water.Type;
        game.AddComponent<LevelHazardHeightControllerManager>();
        BuildTerrain(game.AddComponent<TerrainManager>(), level);
        BuildBounds(game.AddComponent<BoundsManager>(), level);

        var hole = new GameObject("Hole");
        hole.transform.position = Ground(level.Cup);
        game.AddComponent<GolfHoleManager>().mainHole = hole.AddComponent<GolfHole>();
        var tees = game.AddComponent<GolfTeeManager>();
        if (level.Tee != null)
        {
            var tee = new GameObject("Tee");
            tee.transform.position = Ground(level.Tee);
            tees.platforms.Add(tee.AddComponent<TeeingPlatform>());
        }

        var camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();

        manager.localPlayer = AddGolfer(level.Player, "Local player", true);
        for (int i = 0; i < level.Others.Count; i++)
            manager.remotePlayers.Add(AddGolfer(level.Others[i], "Player " + (i + 1), false));

        foreach (var s in level.ItemSpawners)
        {
            var go = new GameObject("Item spawner");
            go.transform.position = Ground(s.Position);
            go.AddComponent<ItemSpawnerVisuals>().type = s.Visual;
            var spawner = go.AddComponent<ItemSpawner>();
            spawner.NetworkhasItemBox = s.HasBox;
            spawner.NetworkvisualsFill = s.Fill;
        }
        foreach (var c in level.Checkpoints)
        {
            var go = new GameObject("Checkpoint");
            go.transform.position = Ground(c.Position);
            go.AddComponent<Checkpoint>().isVisuallyActive = c.Lit;
        }
        foreach (var j in level.JumpPads)
        {
            var go = new GameObject("Jump pad");
            go.transform.position = Ground(j.Position);
            go.transform.eulerAngles = new Vector3(0f, j.Yaw, 0f);
            go.AddComponent<JumpPad>().playerJump.pitch = j.Pitch;
        }

        BuildHud(level);
    }

    static PlayerInfo AddGolfer(Level.Golfer g, string name, bool local)
    {
        var go = new GameObject(name);
        go.transform.position = Ground(g.Position);
        go.transform.eulerAngles = new Vector3(0f, g.Yaw, 0f);
        go.AddComponent<PlayerMovement>().IsVisible = g.Visible;
        go.AddComponent<PlayerSpectator>().IsSpectating = g.Spectating;
        var golfer = go.AddComponent<PlayerGolfer>();
        golfer.SwingPitch = g.Pitch;
        var info = go.AddComponent<PlayerInfo>();
        info.team = g.Team;
        info.IsSmokeBombInvisibilityActive = g.Invisible;
        if (local) go.AddComponent<PlayerInput>();
        if (g.Ball != null)
        {
            var ball = new GameObject(name + "'s ball");
            ball.AddComponent<Rigidbody>().mass = 0.0459f;
            var collider = ball.AddComponent<SphereCollider>();
            collider.radius = 0.0214f;
            ball.transform.position = Ground(g.Ball, collider.radius);
            golfer.OwnBall = ball.AddComponent<GolfBall>();
        }
        Golfers.Add(info);
        return info;
    }

    // Copies of the regions for the jobs' terrain inputs: index, layer, weight and centre height.
    static void BuildTerrain(TerrainManager terrain, Level level)
    {
        var regions = level.Terrain.Regions;
        terrain.terrains = Native(regions.ConvertAll(r => regions.IndexOf(r)).ToArray());
        terrain.layers = Native(regions.ConvertAll(r => (int)r.Layer).ToArray());
        terrain.weights = Native(regions.ConvertAll(r => 1f).ToArray());
        terrain.heights = Native(regions.ConvertAll(r => r.Height).ToArray());
        terrain.overrides = Native<int>();
        terrain.heightOverrides = Native<float>();
    }

    // Each bounds loop as one straight Bezier curve per edge (closing back to its first corner),
    // at ground height; each pool framed by its centre and yaw at its surface.
    static void BuildBounds(BoundsManager bounds, Level level)
    {
        var curves = new List<BezierCurve>();
        var starts = new List<int>();
        foreach (var loop in level.Bounds)
        {
            starts.Add(curves.Count);
            for (int i = 0; i < loop.Length; i++)
            {
                float3 a = Ground(loop[i]), b = Ground(loop[(i + 1) % loop.Length]);
                curves.Add(new BezierCurve(a, a + (b - a) / 3f, a + (b - a) * (2f / 3f), b));
            }
        }
        bounds.curves = Native(curves.ToArray());
        bounds.starts = Native(starts.ToArray());
        bounds.levelHazards = Native<int>();
        bounds.pools = Native(level.Pools.ConvertAll(p => new SecondaryOutOfBoundsHazardInstance
        {
            worldToLocal = Matrix4x4.TRS(new Vector3(p.Centre[0], p.Height, p.Centre[1]), Quaternion.Euler(0f, p.Yaw, 0f), Vector3.one).inverse,
            localHorizontalMin = new float2(-p.Size[0] / 2f, -p.Size[1] / 2f),
            localHorizontalMax = new float2(p.Size[0] / 2f, p.Size[1] / 2f),
            worldHeight = p.Height,
            type = p.Type,
        }).ToArray());
    }

    // The HUD canvas (its CanvasGroup is the HUD fade), the power bar and, when the level has it, the
    // wind readout: a badge with an arrow, its outline and the speed label.
    static void BuildHud(Level level)
    {
        var hud = new GameObject("Hud", typeof(RectTransform));
        hud.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        var group = hud.AddComponent<CanvasGroup>();
        group.alpha = level.Hud.Alpha;
        hud.AddComponent<HudManager>().canvasGroup = group;
        hud.AddComponent<SwingPowerBarUi>();
        if (!level.Hud.WindReadout) return;

        var readout = new GameObject("Wind", typeof(RectTransform));
        readout.transform.SetParent(hud.transform, false);
        var ui = readout.AddComponent<WindInfoUi>();
        var texture = new Texture2D(8, 8, TextureFormat.RGBA32, false);
        var sprite = Sprite.Create(texture, new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f));
        ui.background = UiPart<Image>("Background", readout.transform, new Vector2(140f, 48f), Vector2.zero);
        ui.arrowOutline = UiPart<Image>("Arrow outline", ui.background.transform, new Vector2(30f, 30f), new Vector2(-45f, 0f));
        ui.arrow = UiPart<Image>("Arrow", ui.background.transform, new Vector2(24f, 24f), new Vector2(-45f, 0f));
        foreach (var image in new[] { ui.background, ui.arrowOutline, ui.arrow }) image.sprite = sprite;
        ui.background.type = Image.Type.Sliced;
        ui.background.color = new Color32(40, 150, 90, 255);
        ui.arrow.color = new Color32(130, 220, 250, 255);
        ui.arrowOutline.color = new Color32(20, 50, 70, 255);
        ui.windSpeedLabel = UiPart<TextMeshProUGUI>("Speed", ui.background.transform, new Vector2(80f, 40f), new Vector2(20f, 0f));
        ui.windSpeedLabel.font = new TMP_FontAsset { name = "HudFont" };
        ui.windSpeedLabel.color = new Color32(240, 240, 240, 255);
    }

    static T UiPart<T>(string name, Transform parent, Vector2 size, Vector2 at) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        rect.sizeDelta = size;
        rect.anchoredPosition = at;
        return go.AddComponent<T>();
    }

    static void AllocateStatics()
    {
        PlayerGolfer.estimatedDistances = new NativeArray<PlayerGolfer.SwingDistanceEstimation>(301, Allocator.Persistent);
        var speeds = new float[301];
        for (int i = 0; i < speeds.Length; i++) speeds[i] = i / 300f;
        PlayerGolfer.distanceEstimationNormalizedInitialSpeeds = Native(speeds);
        PlayerGolfer.desiredDistanceRequiredNormalizedSpeed = new NativeReference<float>(-1f, Allocator.Persistent);
        var friction = new float[256];
        Array.Fill(friction, 0.15f);
        TerrainSettings.JobsBallTerrainCollisionMaterialPerTerrainLayer = Native(friction);
    }

    static void FreeStatics()
    {
        if (PlayerGolfer.estimatedDistances.IsCreated) PlayerGolfer.estimatedDistances.Dispose();
        if (PlayerGolfer.distanceEstimationNormalizedInitialSpeeds.IsCreated) PlayerGolfer.distanceEstimationNormalizedInitialSpeeds.Dispose();
        if (PlayerGolfer.desiredDistanceRequiredNormalizedSpeed.IsCreated) PlayerGolfer.desiredDistanceRequiredNormalizedSpeed.Dispose();
        if (TerrainSettings.JobsBallTerrainCollisionMaterialPerTerrainLayer.IsCreated) TerrainSettings.JobsBallTerrainCollisionMaterialPerTerrainLayer.Dispose();
    }

    static NativeArray<T> Native<T>(params T[] values) where T : struct
    {
        var array = new NativeArray<T>(values.Length, Allocator.Persistent);
        for (int i = 0; i < values.Length; i++) array[i] = values[i];
        return array;
    }

    static Vector3 Ground(float[] xz, float lift = 0f) => new(xz[0], Level.GroundAt(xz[0], xz[1]) + lift, xz[1]);

    static Vector2 V2(float[] v) => new(v[0], v[1]);
}
