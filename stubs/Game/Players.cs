// Stand-in for the golf game's players and balls (global namespace): PlayerInfo with its golfer,
// movement, spectator and (local only) input, and GolfBall. The local golfer's aiming runs the
// game's distance job and feeds SwingPowerBarUi, as the game does while lining up a shot.
using System.Runtime.CompilerServices;
using Brimstone;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.InputSystem;

public class PlayerInfo : MonoBehaviour
{
    internal Team team;
    internal ItemType equipped;

    public PlayerMovement Movement => GetComponent<PlayerMovement>();
    public PlayerGolfer AsGolfer => GetComponent<PlayerGolfer>();
    public PlayerSpectator AsSpectator => GetComponent<PlayerSpectator>();
    public PlayerInventory Inventory => new(this);
    public bool IsInJumboBurgerGiantForm { get; internal set; }
    public bool IsSmokeBombInvisibilityActive { get; internal set; }

    public Team GetEffectiveTeam() => team;
}

public readonly struct PlayerInventory
{
    readonly PlayerInfo _owner;
    internal PlayerInventory(PlayerInfo owner) => _owner = owner;

    public ItemType GetEffectivelyEquippedItem() => _owner.equipped;
}

public class PlayerMovement : MonoBehaviour
{
    public Vector2 moveVector2d;
    public Vector2 rawMoveVector2d;

    public bool IsVisible { get; internal set; } = true;

    // Walks at 4 m/s along the move vector, relative to the way the golfer faces, on the ground.
    void Update()
    {
        if (moveVector2d == Vector2.zero) return;
        Vector3 step = transform.rotation * new Vector3(moveVector2d.x, 0f, moveVector2d.y) * (4f * Time.deltaTime);
        Vector3 p = transform.position + step;
        transform.position = new Vector3(p.x, GameHost.Level.GroundAt(p.x, p.z), p.z);
    }
}

public class PlayerSpectator : MonoBehaviour
{
    public bool IsSpectating { get; internal set; }
    public PlayerInfo TargetPlayer { get; internal set; }
}

// The local player's input: movement from WASD or the left stick, and the mouse wheel changing the
// swing pitch while CanChangePitch allows; nothing while the game's paused input mode is on.
public class PlayerInput : MonoBehaviour
{
    public static bool UsingGamepad { get; internal set; }

    PlayerGolfer golfer;
    PlayerMovement movement;

    void Awake()
    {
        golfer = GetComponent<PlayerGolfer>();
        movement = GetComponent<PlayerMovement>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        var pad = Gamepad.current;
        var keyboard = Keyboard.current;
        var mouse = Mouse.current;
        Vector2 stick = pad != null ? pad.leftStick.ReadValue() : Vector2.zero;
        if (stick != Vector2.zero || (pad != null && pad.rightStick.ReadValue() != Vector2.zero)) UsingGamepad = true;
        else if (mouse.delta.ReadValue() != Vector2.zero || mouse.scroll.ReadValue() != Vector2.zero) UsingGamepad = false;
        if (InputManager.CurrentModeMask.HasMode(InputMode.Paused)) return;

        Vector2 move = stick;
        if (keyboard[Key.W].isPressed) move.y += 1f;
        if (keyboard[Key.S].isPressed) move.y -= 1f;
        if (keyboard[Key.D].isPressed) move.x += 1f;
        if (keyboard[Key.A].isPressed) move.x -= 1f;
        movement.rawMoveVector2d = move;
        movement.moveVector2d = move.sqrMagnitude > 1f ? move.normalized : move;

        float wheel = mouse.scroll.ReadValue().y;
        if (CanChangePitch() && wheel != 0f)
            golfer.SwingPitch = Mathf.Clamp(golfer.SwingPitch + Mathf.Sign(wheel) * 2f, 0f, 60f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        bool CanChangePitch() => golfer.IsAimingSwing;
    }
}

public class PlayerGolfer : MonoBehaviour
{
    public static NativeArray<SwingDistanceEstimation> estimatedDistances;
    // Sample i's initial speed as a fraction of the range: i / 300.
    public static NativeArray<float> distanceEstimationNormalizedInitialSpeeds;
    public static NativeReference<float> desiredDistanceRequiredNormalizedSpeed;

    public struct SwingDistanceEstimation
    {
        public int layer;
        public int levelHazard;
        public int outOfBoundsHazard;
        public bool isOutOfLevelBounds;
        public bool isPotentialHazard;
        public float2 worldPosition2d;
        public float distance;
    }

    public PlayerInfo PlayerInfo => GetComponent<PlayerInfo>();
    public GolfBall OwnBall { get; internal set; }
    public float SwingPitch { get; internal set; }
    public bool IsAimingSwing { get; internal set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsAimingSwingNetworked() => IsAimingSwing;

    (Vector3 ball, float pitch, float yaw, float water)? _estimatedFor;

    internal void StartAiming()
    {
        IsAimingSwing = true;
        _estimatedFor = null;
    }

    internal void SetPower(float normalizedPower)
    {
        if (IsAimingSwing && this == GameManager.LocalPlayerAsGolfer && SwingPowerBarUi.HasInstance)
            SwingPowerBarUi.Instance.SetNormalizedPower(normalizedPower);
    }

    internal void StopAiming()
    {
        bool was = IsAimingSwing;
        IsAimingSwing = false;
        if (was && this == GameManager.LocalPlayerAsGolfer && SwingPowerBarUi.HasInstance) SwingPowerBarUi.Instance.HideTerrainLayers();
    }

    // While the local golfer aims, the estimate is redone whenever the ball, pitch, facing or water moves.
    void Update()
    {
        if (!IsAimingSwing || OwnBall == null || this != GameManager.LocalPlayerAsGolfer) return;
        var key = (OwnBall.transform.position, SwingPitch, transform.eulerAngles.y, MainOutOfBoundsHazard.Height);
        if (_estimatedFor == key) return;
        _estimatedFor = key;
        Estimate(OwnBall);
        if (SwingPowerBarUi.HasInstance) SwingPowerBarUi.Instance.SetTerrainLayers();
    }

    void Estimate(GolfBall ball)
    {
        var hs = ball.AsEntity.AsHittable.SwingSettings;
        bool putt = SwingPitch <= 0f;
        float full = (putt ? hs.MaxPowerPuttHitSpeed : hs.MaxPowerSwingHitSpeed) * MatchSetupRules.GetValue(MatchSetupRules.Rule.SwingPower);
        Vector3 p = ball.transform.position;
        var xy = new float2(p.x, p.z);
        float yawRad = Mathf.Atan2(transform.forward.x, transform.forward.z);
        JobHandle handle;
        if (putt)
            handle = new BallDistanceJobs.CalculateGroundRollStopDistancesJob
            {
                normalizedInitialSpeeds = distanceEstimationNormalizedInitialSpeeds,
                ballTerrainPhysicsSettingsPerTerrainLayer = TerrainSettings.JobsBallTerrainCollisionMaterialPerTerrainLayer,
                secondaryOutOfBoundsHazards = BoundsManager.SecondaryOutOfBoundsHazardInstances,
                estimatedDistances = estimatedDistances, initialWorldPosition2d = xy,
                mainOutOfBoundsHazardHeight = MainOutOfBoundsHazard.Height, mainOutOfBoundsHazardType = MainOutOfBoundsHazard.Type,
                baseInitialSpeed = 0f, fullInitialSpeed = full,
                horizontalDirection = new float2(Mathf.Sin(yawRad), Mathf.Cos(yawRad)),
                absoluteVerticalGravity = -Physics.gravity.y,
                ballFullStopMinDampingSpeed = GameManager.GolfBallSettings.FullStopMinDampingSpeed,
                ballFullStopMaxDampingSpeed = GameManager.GolfBallSettings.FullStopMaxDampingSpeed,
                ballFullStopLinearDamping = GameManager.GolfBallSettings.FullStopLinearDamping,
                deltaTime = Time.fixedDeltaTime
            }.Schedule(301, 1);
        else
            handle = new BallDistanceJobs.CalculateFirstGroundHitDistancesJob
            {
                normalizedInitialSpeeds = distanceEstimationNormalizedInitialSpeeds,
                secondaryOutOfBoundsHazards = BoundsManager.SecondaryOutOfBoundsHazardInstances,
                estimatedDistances = estimatedDistances, initialWorldPosition2d = xy,
                mainOutOfBoundsHazardHeight = MainOutOfBoundsHazard.Height, mainOutOfBoundsHazardType = MainOutOfBoundsHazard.Type,
                yawRad = yawRad, baseInitialSpeed = 0f, fullInitialSpeed = full,
                verticalGravity = Physics.gravity.y, pitchRad = SwingPitch * Mathf.Deg2Rad,
                airDragCoefficient = GameManager.GolfBallSettings.LinearAirDragFactor,
                deltaTime = Time.fixedDeltaTime
            }.Schedule(301, 1);
        handle.Complete();

        // The speed whose sample reaches the cup's distance, between the two samples around it.
        Vector3 cup = GolfHoleManager.MainHole != null ? GolfHoleManager.MainHole.transform.position : p;
        float want = new Vector2(cup.x - p.x, cup.z - p.z).magnitude;
        float required = -1f;
        for (int i = 1; i < estimatedDistances.Length && required < 0f; i++)
        {
            float a = estimatedDistances[i - 1].distance, b = estimatedDistances[i].distance;
            if (b < want) continue;
            float t = b > a ? Mathf.Clamp01((want - a) / (b - a)) : 0f;
            required = Mathf.Lerp(distanceEstimationNormalizedInitialSpeeds[i - 1], distanceEstimationNormalizedInitialSpeeds[i], t);
        }
        desiredDistanceRequiredNormalizedSpeed.Value = required;
    }
}

public class GolfBall : MonoBehaviour
{
    public bool IsStationary { get; internal set; } = true;
    public Entity AsEntity { get; } = new();
    public Rigidbody Rigidbody => GetComponent<Rigidbody>();
    public SphereCollider Collider => GetComponent<SphereCollider>();
}

public sealed class Entity
{
    public Hittable AsHittable { get; } = new();
}

public sealed class Hittable
{
    public HittableSwingSettings SwingSettings { get; } = new();
}

// Hit speeds (m/s) at no and full power, for swings and putts, per swing type; spin in rad/s.
public sealed class HittableSwingSettings
{
    public float MaxPowerSwingHitSpeed = 60f, MaxPowerPuttHitSpeed = 12f, SwingHitSpinSpeed = 30f;
    public float MinPowerRocketDriverSwingHitSpeed = 30f, MaxPowerRocketDriverSwingHitSpeed = 85f;
    public float MinPowerRocketDriverPuttHitSpeed = 4f, MaxPowerRocketDriverPuttHitSpeed = 18f, RocketDriverSwingHitSpinSpeed = 20f;
    public float MinPowerJumboBurgerGiantSwingHitSpeed = 20f, MaxPowerJumboBurgerGiantSwingHitSpeed = 70f;
    public float MinPowerJumboBurgerGiantPuttHitSpeed = 3f, MaxPowerJumboBurgerGiantPuttHitSpeed = 15f, JumboBurgerGiantSwingHitSpinSpeed = 40f;
}
