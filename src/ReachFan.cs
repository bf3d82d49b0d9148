/*
 * Computes the reach fan by running the game's own distance-estimate jobs along evenly spaced
 * bearings from the resting ball. Update schedules one job per direction into persistent buffers
 * and flushes them to the workers. LateUpdate of the same frame waits on those jobs and writes
 * each direction's endpoint into FanModel. A FanKey skips recomputing an unchanged setup, and
 * _scheduled stops a second batch from starting over live buffers. Dispose must run before the
 * buffers are dropped, and ParityCheck reruns the estimate along the golfer's facing to compare it
 * with EstimateReader's copy.
 */
namespace Minimap;

using System;
using System.Diagnostics;
using Brimstone;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;

// The reach area: one BallDistanceJobs estimate per radial direction at the current loft,
// scheduled in Update and collected in LateUpdate of the same frame.
internal sealed class ReachFan
{
    internal readonly FanModel Model = new();

    /// <summary>
    /// One result array of 301 entries per direction, allocated with Allocator.Persistent and
    /// reused across frames until the direction count changes.
    /// </summary>
    NativeArray<PlayerGolfer.SwingDistanceEstimation>[] _results = Array.Empty<NativeArray<PlayerGolfer.SwingDistanceEstimation>>();
    JobHandle[] _handles = Array.Empty<JobHandle>();
    float[] _yaws = Array.Empty<float>();
    /// <summary>
    /// Set by Update and cleared by LateUpdate. While it is set, Update schedules nothing, because
    /// the jobs are still writing into _results.
    /// </summary>
    bool _scheduled;
    int _scheduledDirections;
    /// <summary>
    /// The key, direction count and ball position captured at scheduling time, so LateUpdate files
    /// the fan under what it was actually computed for, even if settings changed in between.
    /// </summary>
    FanKey _scheduledKey;
    Vector2 _scheduledBall;
    ShotSample[] _copy = new ShotSample[RibbonModel.SampleCount];
    /// <summary>
    /// Set by Disable and never cleared, so a failure turns the fan off for the session.
    /// </summary>
    bool _disabled;
    /// <summary>
    /// Restarted when scheduling begins and read after the jobs complete, so the logged time covers
    /// scheduling plus the wait.
    /// </summary>
    readonly Stopwatch _timer = new();

    // Shown while the line-up estimate is live for this hole and the ball rests where
    // the fan was computed.
    internal bool Visible
    {
        get
        {
            // A fan from an earlier hole stays hidden, because its key's generation must match the
            // current one.
            if (_disabled || !Settings.ShowReachFan.Value || !Model.Complete ||
                Model.Key.Generation != HoleContext.Generation) return false;
            if (EstimateReader.Model.State(Time.unscaledTime) != RibbonState.Live) return false;

            var golfer = GameManager.LocalPlayerAsGolfer;
            var ball = golfer != null ? golfer.OwnBall : null;
            if (ball == null) return false;
            Vector3 p = ball.transform.position;
            return Model.ShowsFor(new Vector2(p.x, p.z), ball.IsStationary);
        }
    }

    internal void Update()
    {
        // Returns early while a batch is in flight, and whenever the setting, game access or a
        // failure rules the fan out.
        if (_disabled || _scheduled || !Settings.ShowReachFan.Value || !GameAccess.ReachFanReady) return;

        // Only while the line-up estimate is live.
        if (EstimateReader.Model.State(Time.unscaledTime) != RibbonState.Live) return;

        var golfer = GameManager.LocalPlayerAsGolfer;
        var ball = golfer != null ? golfer.OwnBall : null;
        // A moving ball, no hole, or a zero terrain size leaves nothing to estimate from.
        if (ball == null || !ball.IsStationary || HoleContext.Hole == null ||
            TerrainManager.TerrainSize == Vector2.zero) return;

        try
        {
            int directions = Settings.FanDirections.Value;
            var swing = SwingTypeOf(golfer);
            bool putt = golfer.SwingPitch <= 0f;
            float powerRule = MatchSetupRules.GetValue(MatchSetupRules.Rule.SwingPower);
            Vector3 ballPos = ball.transform.position;

            var key = FanKey.From(ballPos, golfer.SwingPitch, (int)swing, putt, powerRule,
                HoleContext.WaterHeight, HoleContext.Generation, directions);
            // A complete fan with an equal key is reused. An incomplete fan is recomputed even
            // when the key matches.
            if (Model.Complete && Model.Key.Equals(key)) return;

            EnsureBuffers(directions);
            _timer.Restart();
            for (int i = 0; i < directions; i++)
            {
                // Bearings are evenly spaced from 0: 8 directions give 0°, 45°, … 315°.
                _yaws[i] = i * 360f / directions;
                _handles[i] = Schedule(golfer, ball, swing, putt, powerRule,
                    _yaws[i] * Mathf.Deg2Rad, _results[i]);
            }

            // Hands the queued jobs to the workers now rather than at the next sync point.
            JobHandle.ScheduleBatchedJobs();
            // These fields are set only after every direction was scheduled. If scheduling throws,
            // _scheduled stays false and LateUpdate returns at once.
            _scheduled = true;
            _scheduledDirections = directions;
            _scheduledKey = key;
            _scheduledBall = new Vector2(ballPos.x, ballPos.z);
        }
        catch (Exception e) { Disable(e); }
    }

    internal void LateUpdate()
    {
        if (!_scheduled) return;
        // Cleared before the work, so a failure below cannot leave the flag set and block every
        // later Update.
        _scheduled = false;
        try
        {
            // Every handle is completed before any result is read, since the jobs write these
            // arrays.
            for (int i = 0; i < _scheduledDirections; i++) _handles[i].Complete();
            // Begin resets the model only now, so the previous fan stays complete and visible
            // until the new results are in hand.
            Model.Begin(_scheduledKey, _scheduledDirections, _scheduledBall);
            for (int i = 0; i < _scheduledDirections; i++)
            {
                // Each direction is copied into the single _copy buffer and consumed by
                // SetDirection before the next direction overwrites it.
                Copy(_results[i], _copy);
                Model.SetDirection(i, _yaws[i], _copy, HoleContext.Polygons);
            }
            // Timing is logged only when a debug dump key is configured.
            if (Settings.DebugDumpKey.Value.Length > 0)
                Plugin.Log.LogInfo($"Reach fan: {_scheduledDirections} directions in {_timer.Elapsed.TotalMilliseconds:0.00} ms.");
        }
        catch (Exception e) { Disable(e); }
    }

    // Redoes the line-up estimate and logs the largest distance difference from the copy.
    internal void ParityCheck()
    {
        var est = EstimateReader.Model;
        var golfer = GameManager.LocalPlayerAsGolfer;
        var ball = golfer != null ? golfer.OwnBall : null;
        if (ball == null || est.State(Time.unscaledTime) != RibbonState.Live || !GameAccess.ReachFanReady)
        {
            Plugin.Log.LogInfo("Shot check: line up at your ball first.");
            return;
        }

        // A TempJob allocation, released in finally whether or not the job or the comparison
        // throws.
        var results = new NativeArray<PlayerGolfer.SwingDistanceEstimation>(RibbonModel.SampleCount, Allocator.TempJob);
        try
        {
            // Atan2(x, z) turns the golfer's facing into a compass yaw, the inverse of the (sin,
            // cos) bearing the jobs take.
            float yawRad = Mathf.Atan2(golfer.transform.forward.x, golfer.transform.forward.z);
            var swing = SwingTypeOf(golfer);
            bool putt = golfer.SwingPitch <= 0f;
            // Completed at once, so this call blocks until the job finishes.
            Schedule(golfer, ball, swing, putt, MatchSetupRules.GetValue(MatchSetupRules.Rule.SwingPower), yawRad, results).Complete();

            float worst = 0f;
            // Compares distances sample by sample against EstimateReader's copy and keeps the
            // largest absolute difference in metres.
            for (int i = 0; i < RibbonModel.SampleCount; i++)
                worst = Mathf.Max(worst, Mathf.Abs(results[i].distance - est.Sample(i).Distance));
            Plugin.Log.LogInfo($"Shot check: largest difference from the game's estimate is {worst:0.000} m ({(putt ? "putt" : "swing")}).");
        }
        finally { results.Dispose(); }
    }

    internal void Dispose()
    {
        // Handles are completed first, so no job is still writing to an array when it is disposed.
        for (int i = 0; i < _handles.Length; i++) _handles[i].Complete();
        foreach (var buffer in _results) if (buffer.IsCreated) buffer.Dispose();
        // Only the array list is reset. Handles and yaws are replaced when EnsureBuffers next
        // allocates.
        _results = Array.Empty<NativeArray<PlayerGolfer.SwingDistanceEstimation>>();
    }

    void EnsureBuffers(int directions)
    {
        // Buffers are rebuilt only when the direction count changes.
        if (_results.Length == directions) return;
        Dispose();
        _results = new NativeArray<PlayerGolfer.SwingDistanceEstimation>[directions];
        for (int i = 0; i < directions; i++)
            _results[i] = new NativeArray<PlayerGolfer.SwingDistanceEstimation>(RibbonModel.SampleCount, Allocator.Persistent);
        _handles = new JobHandle[directions];
        _yaws = new float[directions];
    }

    static void Copy(NativeArray<PlayerGolfer.SwingDistanceEstimation> from, ShotSample[] to)
    {
        // Reads to.Length entries, so from must hold at least 301.
        for (int i = 0; i < to.Length; i++)
        {
            var e = from[i];
            // Out-of-level is passed as false here. FanModel.SetDirection sets it on the endpoint
            // from the level polygons.
            to[i] = ShotSample.FromGame(e.layer, e.levelHazard, e.outOfBoundsHazard, false, e.isPotentialHazard);
            to[i].PosWorld = new Vector2(e.worldPosition2d.x, e.worldPosition2d.y);
            to[i].Distance = e.distance;
        }
    }

    // Jumbo burger form first, then the rocket driver, else a standard swing.
    static SwingType SwingTypeOf(PlayerGolfer golfer)
    {
        var info = golfer.PlayerInfo;
        // Giant form takes precedence over an equipped rocket driver.
        if (info.IsInJumboBurgerGiantForm) return SwingType.JumboBurgerGiant;
        return info.Inventory.GetEffectivelyEquippedItem() == ItemType.RocketDriver ? SwingType.RocketDriver : SwingType.Standard;
    }

    // Hit speeds for the swing type and power rule, then the game's own estimate job
    // along bearing `yawRad`.
    static JobHandle Schedule(PlayerGolfer golfer, GolfBall ball, SwingType swingType, bool isPutt, float powerRule,
        float yawRad, NativeArray<PlayerGolfer.SwingDistanceEstimation> output)
    {
        // Each swing type picks its min and max hit speeds from the ball's hittable settings,
        // using the putt or swing pair according to isPutt, plus its own air-drag factor.
        var hs = ball.AsEntity.AsHittable.SwingSettings;
        float baseSpeed, fullSpeed, airDragCoefficient;
        switch (swingType)
        {
            case SwingType.RocketDriver:
                baseSpeed = isPutt ? hs.MinPowerRocketDriverPuttHitSpeed : hs.MinPowerRocketDriverSwingHitSpeed;
                fullSpeed = isPutt ? hs.MaxPowerRocketDriverPuttHitSpeed : hs.MaxPowerRocketDriverSwingHitSpeed;
                airDragCoefficient = GameManager.GolfBallSettings.RocketDriverSwingLinearAirDragFactor; break;
            case SwingType.JumboBurgerGiant:
                baseSpeed = isPutt ? hs.MinPowerJumboBurgerGiantPuttHitSpeed : hs.MinPowerJumboBurgerGiantSwingHitSpeed;
                fullSpeed = isPutt ? hs.MaxPowerJumboBurgerGiantPuttHitSpeed : hs.MaxPowerJumboBurgerGiantSwingHitSpeed;
                airDragCoefficient = GameManager.GolfBallSettings.JumboBurgerGiantSwingLinearAirDragFactor; break;
            default:
                // The standard swing starts from zero speed, so its range runs from 0 up to the
                // max hit speed.
                baseSpeed = 0f;
                fullSpeed = isPutt ? hs.MaxPowerPuttHitSpeed : hs.MaxPowerSwingHitSpeed;
                airDragCoefficient = GameManager.GolfBallSettings.LinearAirDragFactor; break;
        }
        // The match's swing-power rule scales both ends; a rule of 0.5 halves them.
        baseSpeed *= powerRule;
        fullSpeed *= powerRule;

        Vector3 p = ball.transform.position;
        var terrains = TerrainManager.SpatiallyHashedJobsTerrains;
        var layers = TerrainManager.GlobalTerrainLayerIndicesPerLevelTerrainLayer;
        var weights = TerrainManager.AllTerrainLayerWeights;
        var heights = TerrainManager.AllTerrainHeights;
        var overrides = TerrainManager.AllTerrainOverrides;
        var heightOverrides = TerrainManager.AllTerrainHeightOverrides;
        var secondary = BoundsManager.SecondaryOutOfBoundsHazardInstances;
        var hazards = BoundsManager.LevelHazardInstances;
        float maxHazard = LevelHazardHeightControllerManager.MaxControllerHeight;
        var xy = new Unity.Mathematics.float2(p.x, p.z);
        float pitchRad = golfer.SwingPitch * Mathf.Deg2Rad;

        // A putt is estimated by ground roll, and every other shot by its first ground hit.
        if (isPutt)
        {
            float spin;
            // Spin is the swing spin speed for the swing type, passed negated as the rightward
            // angular speed.
            switch (swingType)
            {
                case SwingType.RocketDriver: spin = hs.RocketDriverSwingHitSpinSpeed; break;
                case SwingType.JumboBurgerGiant: spin = hs.JumboBurgerGiantSwingHitSpinSpeed; break;
                default: spin = hs.SwingHitSpinSpeed; break;
            }
            // The roll job takes the bearing as a (sin, cos) direction vector, not an angle, and
            // applies the full-stop damping from the game's ball settings.
            return new BallDistanceJobs.CalculateGroundRollStopDistancesJob
            {
                normalizedInitialSpeeds = GameAccess.NormalizedInitialSpeeds(),
                globalTerrainLayerIndicesPerLevelTerrainLayer = TerrainManager.GlobalTerrainLayerIndicesPerLevelTerrainLayer,
                globalTerrainLayerIndicesPerLevelHazard = GameManager.HazardSettings.globalTerrainLayerIndicesPerLevelHazard,
                ballTerrainPhysicsSettingsPerTerrainLayer = TerrainSettings.JobsBallTerrainCollisionMaterialPerTerrainLayer,
                spatiallyHashedTerrains = terrains, allTerrainLayerWeights = weights, allTerrainHeights = heights,
                allTerrainOverrides = overrides, allTerrainHeightOverrides = heightOverrides, secondaryOutOfBoundsHazards = secondary, levelHazards = hazards,
                estimatedDistances = output,
                mainOutOfBoundsHazardMaxHeight = LevelHazardHeightControllerManager.MaxControllerHeight,
                mainOutOfBoundsHazardHeight = MainOutOfBoundsHazard.Height,
                mainOutOfBoundsHazardType = MainOutOfBoundsHazard.Type,
                baseInitialSpeed = baseSpeed, fullInitialSpeed = fullSpeed,
                horizontalDirection = new Unity.Mathematics.float2(Mathf.Sin(yawRad), Mathf.Cos(yawRad)),
                movementDirectionRightInitialAngularSpeed = -spin,
                initialWorldPosition2d = xy,
                terrainSize = TerrainManager.TerrainSize,
                absoluteVerticalGravity = -Physics.gravity.y,
                ballMass = ball.Rigidbody.mass, ballRadius = ball.Collider.radius, ballMaxAngularSpeed = ball.Rigidbody.maxAngularVelocity,
                ballFullStopMinDampingSpeed = GameManager.GolfBallSettings.FullStopMinDampingSpeed,
                ballFullStopMaxDampingSpeed = GameManager.GolfBallSettings.FullStopMaxDampingSpeed,
                ballFullStopLinearDamping = GameManager.GolfBallSettings.FullStopLinearDamping,
                deltaTime = Time.fixedDeltaTime
            }.Schedule(RibbonModel.SampleCount, 1);
        }
        // The flight job takes bearing and loft in radians and gravity as the signed y value. Both
        // jobs run 301 iterations with a batch size of 1, filling output.
        return new BallDistanceJobs.CalculateFirstGroundHitDistancesJob
        {
            normalizedInitialSpeeds = GameAccess.NormalizedInitialSpeeds(), spatiallyHashedTerrains = terrains,
            globalTerrainLayerIndicesPerLevelTerrainLayer = layers, allTerrainLayerWeights = weights,
            allTerrainHeights = heights, allTerrainOverrides = overrides, allTerrainHeightOverrides = heightOverrides, secondaryOutOfBoundsHazards = secondary,
            levelHazards = hazards, estimatedDistances = output, mainOutOfBoundsHazardMaxHeight = maxHazard,
            mainOutOfBoundsHazardHeight = MainOutOfBoundsHazard.Height,
            mainOutOfBoundsHazardType = MainOutOfBoundsHazard.Type,
            terrainSize = TerrainManager.TerrainSize, initialWorldPosition2d = xy,
            yawRad = yawRad, baseInitialSpeed = baseSpeed, fullInitialSpeed = fullSpeed,
            verticalGravity = Physics.gravity.y, pitchRad = pitchRad, airDragCoefficient = airDragCoefficient,
            deltaTime = Time.fixedDeltaTime
        }.Schedule(RibbonModel.SampleCount, 1);
    }

    void Disable(Exception e)
    {
        // Unlike EstimateReader, nothing is hidden here; Visible checks _disabled first.
        _disabled = true;
        Plugin.Log.LogError($"The reach area is turned off for this session ({e.GetType().Name}: {e.Message}).");
    }
}
