// Stand-in for the golf game's ball distance estimate jobs (Brimstone.BallDistanceJobs): for each of
// the 301 normalized initial speeds, where a shot first lands (plain ballistic flight with linear air
// drag) or where a putt stops (plain rolling deceleration), with the terrain layer, hazard and level
// bounds at that point. The terrain is read from the level; the main hazard and pools from the inputs.
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using Estimate = PlayerGolfer.SwingDistanceEstimation;

namespace Brimstone
{
    public static class BallDistanceJobs
    {
        public struct CalculateFirstGroundHitDistancesJob : IJobParallelFor
        {
            public NativeArray<float> normalizedInitialSpeeds;
            public NativeArray<int> spatiallyHashedTerrains, globalTerrainLayerIndicesPerLevelTerrainLayer, allTerrainOverrides, levelHazards;
            public NativeArray<float> allTerrainLayerWeights, allTerrainHeights, allTerrainHeightOverrides;
            public NativeArray<SecondaryOutOfBoundsHazardInstance> secondaryOutOfBoundsHazards;
            public NativeArray<Estimate> estimatedDistances;
            public float mainOutOfBoundsHazardMaxHeight, mainOutOfBoundsHazardHeight;
            public OutOfBoundsHazard mainOutOfBoundsHazardType;
            public Vector2 terrainSize;
            public float2 initialWorldPosition2d;
            public float yawRad, pitchRad, baseInitialSpeed, fullInitialSpeed, verticalGravity, airDragCoefficient, deltaTime;

            public void Execute(int index)
            {
                float speed = baseInitialSpeed + (fullInitialSpeed - baseInitialSpeed) * normalizedInitialSpeeds[index];
                float x = initialWorldPosition2d.x, z = initialWorldPosition2d.y;
                var pools = secondaryOutOfBoundsHazards.ToArray();
                float y = Surface(x, z, pools, mainOutOfBoundsHazardHeight, mainOutOfBoundsHazardType, out int layer, out int hazard);
                float vx = Mathf.Sin(yawRad) * Mathf.Cos(pitchRad) * speed, vz = Mathf.Cos(yawRad) * Mathf.Cos(pitchRad) * speed;
                float vy = Mathf.Sin(pitchRad) * speed;
                float top = Mathf.Max(GameHost.Level.Top, mainOutOfBoundsHazardHeight);
                foreach (var pool in pools) top = Mathf.Max(top, pool.worldHeight);
                for (int step = 0; step < MaxSteps; step++)
                {
                    vx -= airDragCoefficient * vx * deltaTime;
                    vz -= airDragCoefficient * vz * deltaTime;
                    vy += (verticalGravity - airDragCoefficient * vy) * deltaTime;
                    x += vx * deltaTime; y += vy * deltaTime; z += vz * deltaTime;
                    if (y <= top && y <= Surface(x, z, pools, mainOutOfBoundsHazardHeight, mainOutOfBoundsHazardType, out layer, out hazard)) break;
                }
                estimatedDistances[index] = Result(initialWorldPosition2d, x, z, layer, hazard);
            }
        }

        public struct CalculateGroundRollStopDistancesJob : IJobParallelFor
        {
            public NativeArray<float> normalizedInitialSpeeds;
            public NativeArray<int> globalTerrainLayerIndicesPerLevelTerrainLayer, globalTerrainLayerIndicesPerLevelHazard;
            public NativeArray<float> ballTerrainPhysicsSettingsPerTerrainLayer;
            public NativeArray<int> spatiallyHashedTerrains, allTerrainOverrides, levelHazards;
            public NativeArray<float> allTerrainLayerWeights, allTerrainHeights, allTerrainHeightOverrides;
            public NativeArray<SecondaryOutOfBoundsHazardInstance> secondaryOutOfBoundsHazards;
            public NativeArray<Estimate> estimatedDistances;
            public float mainOutOfBoundsHazardMaxHeight, mainOutOfBoundsHazardHeight;
            public OutOfBoundsHazard mainOutOfBoundsHazardType;
            public float baseInitialSpeed, fullInitialSpeed;
            public float2 horizontalDirection;
            public float movementDirectionRightInitialAngularSpeed;
            public float2 initialWorldPosition2d;
            public Vector2 terrainSize;
            public float absoluteVerticalGravity, ballMass, ballRadius, ballMaxAngularSpeed;
            public float ballFullStopMinDampingSpeed, ballFullStopMaxDampingSpeed, ballFullStopLinearDamping, deltaTime;

            // Slows by the layer's rolling friction times gravity, plus the full-stop damping at low
            // speed; stops below the full-stop speed, or where it rolls into a hazard.
            public void Execute(int index)
            {
                float v = baseInitialSpeed + (fullInitialSpeed - baseInitialSpeed) * normalizedInitialSpeeds[index];
                float x = initialWorldPosition2d.x, z = initialWorldPosition2d.y;
                var pools = secondaryOutOfBoundsHazards.ToArray();
                Surface(x, z, pools, mainOutOfBoundsHazardHeight, mainOutOfBoundsHazardType, out int layer, out int hazard);
                for (int step = 0; step < MaxSteps && hazard < 0 && v > ballFullStopMinDampingSpeed; step++)
                {
                    float friction = layer >= 0 && layer < ballTerrainPhysicsSettingsPerTerrainLayer.Length ? ballTerrainPhysicsSettingsPerTerrainLayer[layer] : 0f;
                    v -= friction * absoluteVerticalGravity * deltaTime;
                    if (v < ballFullStopMaxDampingSpeed) v -= ballFullStopLinearDamping * v * deltaTime;
                    x += horizontalDirection.x * v * deltaTime;
                    z += horizontalDirection.y * v * deltaTime;
                    Surface(x, z, pools, mainOutOfBoundsHazardHeight, mainOutOfBoundsHazardType, out layer, out hazard);
                }
                estimatedDistances[index] = Result(initialWorldPosition2d, x, z, layer, hazard);
            }
        }

        const int MaxSteps = 20000;

        // The height a falling ball meets at (x, z): the ground, or the main hazard or a pool above
        // it, with the ground's layer (Unknown off the terrain) and the hazard met (-1 for ground).
        static float Surface(float x, float z, SecondaryOutOfBoundsHazardInstance[] pools, float mainHeight,
            OutOfBoundsHazard mainType, out int layer, out int hazard)
        {
            var region = GameHost.Level.RegionAt(x, z);
            layer = (int)(region?.Layer ?? TerrainLayer.Unknown);
            float surface = region?.HeightAt(x, z) ?? float.NegativeInfinity;
            hazard = -1;
            if (mainHeight > surface) { surface = mainHeight; hazard = (int)mainType; }
            foreach (var pool in pools)
            {
                if (pool.worldHeight <= surface) continue;
                Vector3 local = pool.worldToLocal.MultiplyPoint3x4(new Vector3(x, pool.worldHeight, z));
                if (local.x >= pool.localHorizontalMin.x && local.x <= pool.localHorizontalMax.x
                    && local.z >= pool.localHorizontalMin.y && local.z <= pool.localHorizontalMax.y)
                {
                    surface = pool.worldHeight;
                    hazard = (int)pool.type;
                }
            }
            return surface;
        }

        static Estimate Result(float2 start, float x, float z, int layer, int hazard) => new()
        {
            layer = layer, levelHazard = -1, outOfBoundsHazard = hazard,
            isOutOfLevelBounds = !GameHost.Level.InBounds(x, z),
            worldPosition2d = new float2(x, z),
            distance = new Vector2(x - start.x, z - start.y).magnitude,
        };
    }
}
