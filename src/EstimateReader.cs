/*
 * Holds the game's shot estimate for the ribbon. A terrain-layer hook copies the game's 301
 * samples into a reused buffer and hands them to the shared RibbonModel. Per-frame Sync, the power
 * hook and the hide hook only update the model's state and timing. Any exception while reading
 * turns the reader off for the rest of the session.
 */
namespace Minimap;

using System;
using Unity.Collections;
using UnityEngine;

// The bridge to the game's own shot estimate. Everything the ribbon knows arrives here,
// copied once when the game hands the result over; the rest of the frame re-plots from
// the copy.
internal static class EstimateReader
{
    /// <summary>
    /// Static and shared: the reach fan checks this model's state before computing or showing
    /// anything.
    /// </summary>
    internal static readonly RibbonModel Model = new();

    static bool _disabled;
    static readonly ShotSample[] Buffer = new ShotSample[RibbonModel.SampleCount];

    // Called when the game sets up its terrain layers for the estimate; copies the results.
    internal static void OnSetTerrainLayers()
    {
        // Nothing is read after an earlier failure, or when ShotDisplay reports that neither
        // ribbon nor carry is wanted.
        if (_disabled || !ShotDisplay.ReadEstimate(Settings.ShowRibbon.Value, Settings.ShowCarry.Value)) return;
        try
        {
            var golfer = GameManager.LocalPlayerAsGolfer;
            var ball = golfer != null ? golfer.OwnBall : null;
            if (ball == null) return;

            NativeArray<PlayerGolfer.SwingDistanceEstimation> estimates = GameAccess.EstimatedDistances();
            // An estimate that is not allocated, or that holds fewer than 301 entries, is ignored
            // and the model is left as it was.
            if (!estimates.IsCreated || estimates.Length < RibbonModel.SampleCount) return;

            for (int i = 0; i < RibbonModel.SampleCount; i++)
            {
                var e = estimates[i];
                Buffer[i] = ShotSample.FromGame(e.layer, e.levelHazard, e.outOfBoundsHazard,
                    e.isOutOfLevelBounds, e.isPotentialHazard);
                Buffer[i].PosWorld = new Vector2(e.worldPosition2d.x, e.worldPosition2d.y);
                Buffer[i].Distance = e.distance;
            }
            Vector3 p = ball.transform.position;
            // A non-positive pitch marks a putt. The ball position is flattened to x and z to
            // match the estimate's 2D world positions.
            Model.Replace(Buffer, golfer.SwingPitch <= 0f, new Vector2(p.x, p.z), GameAccess.FlagRequiredSpeed(),
                Time.unscaledTime, HoleContext.Generation);
        }
        catch (Exception e) { Disable(e); }
    }

    // Runs each frame: only what is cheap enough to ask every frame lives here (whether
    // the player is lining up). The estimate itself comes in through the call above.
    internal static void Sync()
    {
        var golfer = GameManager.LocalPlayerAsGolfer;
        bool lining = golfer != null && golfer.IsAimingSwing;
        // Once disabled, reading is reported as off whatever the settings say.
        Model.Sync(lining, !_disabled && ShotDisplay.ReadEstimate(Settings.ShowRibbon.Value, Settings.ShowCarry.Value),
            HoleContext.Generation, Time.unscaledTime);
    }

    // Aiming ended; the copy is kept.
    internal static void OnHide()
    {
        if (!_disabled) Model.MarkHidden(Time.unscaledTime);
    }

    internal static void OnSetNormalizedPower(float normalizedPower)
    {
        if (!_disabled) Model.SetCharge(normalizedPower, Time.unscaledTime);
    }

    /// <summary>
    /// _disabled is static and never cleared, so the line stays off until the process restarts.
    /// </summary>
    static void Disable(Exception e)
    {
        _disabled = true;
        Model.MarkHidden(Time.unscaledTime);
        Plugin.Log.LogError("The shot line is turned off for this session: reading the game's " +
            $"estimate failed ({e.GetType().Name}: {e.Message}).");
    }
}
