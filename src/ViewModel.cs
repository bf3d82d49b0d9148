/*
 * Turns one frame's snapshot of the game into the map frame and the list of markers that ViewState
 * holds. Build clears the state, sets the frame and adds markers in a fixed order: tee, then other
 * golfers through the optional sink, then own ball, flag and heading arrow. AddPlaces appends
 * course features to the same state, so it must run after Build has set the frame. Every point
 * goes through AddPoint, which either keeps it, pins it to the rim or drops it. The easing helpers
 * smooth zoom and yaw from frame to frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Minimap;

internal static class ViewModel
{
    /// <summary>
    /// Pixels kept between a rim-pinned marker and the map edge; passed to EdgeClamp.Clamp.
    /// </summary>
    private const float RimInset = 10f;
    private const float YawSmoothingSeconds = 0.08f;
    /// <summary>
    /// An opponent within 6 px of a covering marker is drawn at 0.8 scale.
    /// </summary>
    private const float OverlapPixels = 6f;
    private const float OverlapScale = 0.8f;

    /// <summary>
    /// The map is drawn only when all four hold, so any one of them hides it.
    /// </summary>
    internal static bool Shows(bool enabled, bool hiddenByKey, bool hasView, bool gamePaused) =>
        enabled && !hiddenByKey && hasView && !gamePaused;

    /// <summary>
    /// Ground distance on the XZ plane, so height is ignored; it reads FollowedWorld, so Build must
    /// have run first.
    /// </summary>
    internal static float PinMetres(ViewState state, Vector3 cup) =>
        Vector2.Distance(state.FollowedWorld, new Vector2(cup.x, cup.z));

    // The optional sink adds the other golfers' markers after the tee.
    internal static void Build(in ViewInputs inputs, ViewState state, Action<ViewState> addOthers = null)
    {
        // Without a local golfer the call ends here, leaving a cleared state with no markers.
        state.Clear();
        if (!inputs.HasLocal) { return; }

        state.Visible = true;
        // Spectating with nobody to follow falls back to the local golfer.
        bool spectating = inputs.IsSpectating && inputs.HasSpectated;
        Vector3 followed = spectating ? inputs.SpectatedPos : inputs.LocalPos;
        state.FollowedWorld = new Vector2(followed.x, followed.z);
        // A fixed view uses its own centre and yaw; otherwise the map follows the golfer and turns
        // with the camera or keeps yaw 0.
        state.Frame = new MapFrame
        {
            CentreWorld = inputs.FixedView ? inputs.FixedCentre : state.FollowedWorld,
            YawDeg = inputs.FixedView ? inputs.FixedYawDeg
                : inputs.RotateWithCamera ? inputs.CameraYawDeg : 0f,
            MetresAcross = inputs.MetresAcross,
            SizePx = inputs.SizePx,
            CentreOffsetY = inputs.OffsetFraction * inputs.SizePx.y,
        };
        // Half the map size, the bounds the rim clamp tests against.
        Vector2 half = inputs.SizePx * 0.5f;

        if (inputs.Tee is { } teeOnMap)
        {
            // The tee is never pinned, so it vanishes once it is off the map.
            AddPoint(state, MarkerKind.Tee, teeOnMap, half, pinToRim: false);
        }
        // Others go in before the ball, flag and arrow because ShrinkCoveredOpponents compares
        // each opponent only with later markers.
        addOthers?.Invoke(state);

        if (inputs.ShowOwnBall && (spectating ? inputs.SpectatedBall : inputs.OwnBall) is { } ownBall)
        {
            // The ball is dropped when it is off the map and edge pointers are off, so Moving is
            // set only if a marker was really added.
            int before = state.MarkerCount;
            AddPoint(state, MarkerKind.OwnBall, ownBall, half, inputs.EdgePointers);
            if (state.MarkerCount > before) { state.Markers[before].Moving = spectating ? inputs.SpectatedBallMoving : inputs.BallMoving; }
        }
        if (inputs.HasCup)
        {
            AddPoint(state, MarkerKind.Flag, inputs.Cup, half, inputs.EdgePointers);
        }
        // No arrow while spectating with nobody to follow.
        if (!inputs.IsSpectating || spectating)
        {
            state.Add(new MarkerState
            {
                Kind = MarkerKind.LocalArrow,
                MapPos = state.Frame.WorldToMap(state.FollowedWorld),
                RotationDeg = HeadingRotation(spectating ? inputs.SpectatedYawDeg : inputs.CameraYawDeg, state.Frame.YawDeg),
                Scale = 1f,
                Alpha = 1f,
            });
        }

        ShrinkCoveredOpponents(state);
    }

    // Item boxes, checkpoints and jump pads in list order, at most 88 of them, never pinned to the rim.
    internal static void AddPlaces(ViewState state, IReadOnlyList<PlaceSnapshot> places, in PlaceOptions options)
    {
        if (places == null
            || !(options.ShowItemBoxes || options.ShowCheckpoints || options.ShowJumpPads))
        {
            return;
        }
        Vector2 half = state.Frame.SizePx * 0.5f;
        // The cap of 88 counts from the markers already present, so it limits only this call's
        // additions.
        int limit = state.MarkerCount + ViewState.PlaceBudget;
        for (int index = 0; index < places.Count && state.MarkerCount < limit; index++)
        {
            PlaceSnapshot snapshot = places[index];
            int before = state.MarkerCount;
            if (snapshot.Kind == PlaceKind.ItemBox && options.ShowItemBoxes)
            {
                // A box that isn't ready fades from 0.3 to 0.6 with its fill; a fill of 0.5 gives
                // 0.45.
                AddPoint(state, MarkerKind.ItemBox, snapshot.Pos, half, false,
                    alpha: snapshot.Ready ? 1f : 0.3f + 0.3f * Mathf.Clamp01(snapshot.Fill));
            }
            else if (snapshot.Kind == PlaceKind.Checkpoint && options.ShowCheckpoints)
            {
                AddPoint(state, snapshot.Active ? MarkerKind.CheckpointActive : MarkerKind.Checkpoint, snapshot.Pos, half, false,
                    alpha: snapshot.Active ? 1f : 0.7f);
            }
            else if (snapshot.Kind == PlaceKind.JumpPad && options.ShowJumpPads)
            {
                // Upright pads get no rotation; the others point along their yaw relative to the
                // map.
                AddPoint(state, snapshot.Vertical ? MarkerKind.JumpPadUp : MarkerKind.JumpPad, snapshot.Pos, half, false,
                    rotationDeg: snapshot.Vertical ? 0f : HeadingRotation(snapshot.YawDeg, state.Frame.YawDeg));
            }
            // Places that were dropped off the map get no Variant.
            if (state.MarkerCount > before) { state.Markers[before].Variant = snapshot.Variant; }
        }
    }

    // Other golfers and their balls, from the table's smoothed positions and yaws. The spectated
    // golfer is skipped, as the map already follows them; only teammates are pinned to the rim.
    internal static void AddOthers(ViewState state, PlayerTable table, in OthersOptions options, Vector3 followedWorld)
    {
        if (!options.ShowOthers) { return; }
        Vector2 half = state.Frame.SizePx * 0.5f;
        for (int index = 0; index < table.Count; index++)
        {
            ref readonly TrackedPlayer player = ref table[index];
            if (!Shown(in player.Snapshot) || IsSpectated(in player.Snapshot, in options)) { continue; }
            bool teammate = IsTeammate(player.Snapshot.Team, options.LocalTeam);
            if (options.TeammatesOnly && !teammate) { continue; }
            // 1 and 2 are MarkerLayer.ColourOf's red and blue; any other team is neutral.
            byte team = player.Snapshot.Team == Team.Red ? (byte)1 : player.Snapshot.Team == Team.Blue ? (byte)2 : (byte)0;
            float rotation = HeadingRotation(player.SmoothYaw, state.Frame.YawDeg);
            if (teammate)
            {
                AddPoint(state, MarkerKind.Teammate, player.SmoothPos, half, options.EdgePointers, rotationDeg: rotation, team: team);
            }
            else
            {
                float metres = Vector2.Distance(new Vector2(player.SmoothPos.x, player.SmoothPos.z), new Vector2(followedWorld.x, followedWorld.z));
                AddPoint(state, MarkerKind.Opponent, player.SmoothPos, half, false, rotationDeg: rotation, alpha: OpponentAlpha(metres));
            }
            if (options.ShowOtherBalls && player.Snapshot.HasBall)
            {
                AddPoint(state, MarkerKind.OtherBall, player.Snapshot.Ball, half, false, team: team);
            }
        }
    }

    internal static bool Shown(in PlayerSnapshot player) => player.Visible && !player.Invisible;

    /// <summary>
    /// A SpectatedId of 0 means nobody is spectated, so no golfer matches.
    /// </summary>
    private static bool IsSpectated(in PlayerSnapshot player, in OthersOptions options) =>
        options.SpectatedId != 0 && player.Id == options.SpectatedId;

    /// <summary>
    /// Team.Player never counts as a teammate, even when both golfers have it.
    /// </summary>
    internal static bool IsTeammate(Team theirs, Team mine) =>
        theirs != Team.Player && theirs == mine;

    // Fully opaque up to 50 m, 60 percent from 300 m on.
    internal static float OpponentAlpha(float metres) => Mathf.Lerp(1f, 0.6f, Mathf.InverseLerp(50f, 300f, metres));

    // An opponent close to any later marker other than opponents and other balls shrinks
    // 20 percent, without moving.
    private static void ShrinkCoveredOpponents(ViewState state)
    {
        // Squared distances avoid a square root; 6 px gives 36.
        float radiusSq = OverlapPixels * OverlapPixels;
        for (int index = 0; index < state.MarkerCount; index++)
        {
            if (state.Markers[index].Kind != MarkerKind.Opponent) { continue; }
            // Only later markers are checked, and the first close one is enough.
            for (int later = index + 1; later < state.MarkerCount; later++)
            {
                MarkerKind kind = state.Markers[later].Kind;
                bool isOpponentOrBall = kind == MarkerKind.Opponent || kind == MarkerKind.OtherBall;
                if (isOpponentOrBall) { continue; }
                if ((state.Markers[later].MapPos - state.Markers[index].MapPos).sqrMagnitude > radiusSq) { continue; }
                state.Markers[index].Scale = OverlapScale;
                break;
            }
        }
    }

    internal static void AddPoint(ViewState state, MarkerKind kind, Vector3 world, Vector2 half, bool pinToRim,
        float rotationDeg = 0f, float scale = 1f, float alpha = 1f, byte team = 0)
    {
        Vector2 map = state.Frame.WorldToMap(new Vector2(world.x, world.z));
        // Clamp reports whether the point had to be pinned and gives the pinned position and its
        // angle.
        bool onRim = EdgeClamp.Clamp(map, half, RimInset, out Vector2 pinned, out float angle);
        if (onRim && !pinToRim) { return; } // off screen and not pinned: no marker at all
        state.Add(new MarkerState
        {
            Kind = kind,
            MapPos = onRim ? pinned : map,
            RotationDeg = onRim ? angle - 90f : rotationDeg,
            OnRim = onRim,
            Scale = scale,
            Alpha = alpha,
            TeamColour = team,
        });
    }

    // Zoom easing: faster in than out, framerate independent.
    internal static float EaseZoom(float current, float target, float dt)
    {
        // Moving toward a larger value uses rate 3 and toward a smaller one 1.5; with dt 0.1 the
        // first covers about 26 percent of the gap. A negative dt counts as 0 and gives no change.
        float rate = target > current ? 3f : 1.5f;
        return current + (target - current) * (1f - Mathf.Exp(-rate * Mathf.Max(0f, dt)));
    }

    /// <summary>
    /// The signed gap in the range -180 to 180, negated: a map yaw of 350 and a heading of 10 give
    /// -20.
    /// </summary>
    internal static float HeadingRotation(float yawDeg, float mapYawDeg) => -Mathf.DeltaAngle(mapYawDeg, yawDeg);

    // Yaw easing: an 80 ms time constant, seam free over the zero crossing.
    internal static float SmoothYaw(float current, float target, float dt)
    {
        float blend = 1f - Mathf.Exp(-Mathf.Max(0f, dt) / YawSmoothingSeconds);
        // From 350 toward 10 with dt 0.08 the blend is about 0.63, so the yaw moves 12.6 of the 20
        // degree gap and wraps to about 2.6.
        return Mathf.Repeat(current + Mathf.DeltaAngle(current, target) * blend, 360f);
    }
}
