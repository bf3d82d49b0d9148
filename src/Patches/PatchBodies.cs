/*
 * Harmony patch bodies that link the game's methods to the map. Postfixes record live places and
 * the wind HUD, and forward power bar events to EstimateReader. A prefix that returns false makes
 * Harmony skip the original method and use any __result set here.
 */
using System;
using TMPro;
using UnityEngine;

namespace Minimap.Patches;

internal static class FullMapGate
{
    internal static FrameGate Open;
    internal static FrameGate BlockLook;

    internal static void CanChangePitchPostfix(ref bool __result)
    {
        // Pitch changes are refused on every frame the full map gate is on.
        if (Open.On(Time.frameCount))
        {
            __result = false;
        }
    }

    internal static void RotatePrefix(ref Vector2 __0)
    {
        if (BlockLook.On(Time.frameCount))
        {
            // __0 is the first argument of the patched rotate call; setting it to zero cancels
            // that frame's turn.
            __0 = Vector2.zero;
        }
    }
}

// Skips the hazard height lookup while the terrain is being sampled.
internal static class HazardSkip
{
    internal static bool TryGetLevelHazardHeightAtPrefix(ref bool __result)
    {
        if (!TerrainSampler.Sampling)
        {
            return true;
        }
        // The lookup reports no hazard, and the original is skipped.
        __result = false;
        return false;
    }
}

internal static class HudStylePatches
{
    internal static void StartPostfix(WindInfoUi __instance)
    {
        HudStyle.Announced = __instance;
    }
}

// While the layout is edited outside menu mode, the local golfer is held still and the
// original update is skipped.
internal static class InputGate
{
    /// <summary>
    /// Set after the first failure, so the stop is never tried again and the warning is logged only
    /// once.
    /// </summary>
    private static bool _stopFailed;

    internal static bool UpdatePrefix()
    {
        if (LayoutEditor.Live && !EditInput.MenuModeOn)
        {
            if (!_stopFailed)
            {
                try { EditInput.StopLocalGolfer(); }
                catch (Exception ex)
                {
                    _stopFailed = true;
                    Plugin.Log.LogWarning("The golfer can't be held still while editing the layout (" + ex.GetType().Name + ": " + ex.Message + ").");
                }
            }
            // The original update is skipped even after stopping has failed.
            return false;
        }
        return true;
    }
}

// Keeps the place registry in step with every live spawner, checkpoint and jump pad.
internal static class PlacePatches
{
    /// <summary>
    /// Awake adds and destroy removes, so each set holds the instances between those two calls.
    /// </summary>
    internal static void SpawnerAwakePostfix(ItemSpawner __instance)
    {
        PlaceHooks.Spawners.Add(__instance);
    }

    internal static void SpawnerDestroyPostfix(ItemSpawner __instance)
    {
        PlaceHooks.Spawners.Remove(__instance);
    }

    internal static void CheckpointAwakePostfix(Checkpoint __instance)
    {
        PlaceHooks.Checkpoints.Add(__instance);
    }

    internal static void CheckpointDestroyPostfix(Checkpoint __instance)
    {
        PlaceHooks.Checkpoints.Remove(__instance);
    }

    internal static void JumpPadAwakePostfix(JumpPad __instance)
    {
        PlaceHooks.JumpPads.Add(__instance);
    }

    internal static void JumpPadDestroyPostfix(JumpPad __instance)
    {
        PlaceHooks.JumpPads.Remove(__instance);
    }
}

internal static class PowerBarPatches
{
    internal static void SetTerrainLayersPostfix() => EstimateReader.OnSetTerrainLayers();
    internal static void HideTerrainLayersPostfix() => EstimateReader.OnHide();
    internal static void SetNormalizedPowerPostfix(float normalizedPower) => EstimateReader.OnSetNormalizedPower(normalizedPower);
}
