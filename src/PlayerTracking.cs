/*
 * Collects one snapshot per remote player each tick on the main thread and feeds them to a table
 * that eases positions and headings for drawing. PlayerTracker reuses one growing buffer, fills
 * id, pose, team, visibility and ball state, then hands the first n entries to PlayerTable.Update
 * with the frame time. The table matches entries by Id, eases known ones towards the new snapshot,
 * starts new ones at their exact pose, and compacts away players missing from the frame.
 */
using UnityEngine;

namespace Minimap;

/// Eased render table over main-thread player snapshots. Ids are Unity instance ids; a reappeared id whose
/// instance changed or that moved past SnapMetres resets rather than easing across a respawn or spectate.
internal sealed class PlayerTable {
    private const float SmoothingSeconds = 0.15f;
    private const float SnapMetres = 15f;

    private TrackedPlayer[] _items = new TrackedPlayer[32];

    internal int Count { get; private set; }

    internal int Capacity => _items.Length;

    internal ref readonly TrackedPlayer this[int i] => ref _items[i];

    internal void Update(PlayerSnapshot[] current, int count, float dt) {
        for (int i = 0; i < Count; i++) _items[i].Seen = false;
        // Frame-rate independent easing factor: at dt = 1/60 s, a = 1 − e^(−0.111) ≈ 0.105, so
        // about a tenth of the gap closes per frame; a negative dt gives 0.
        float a = 1f - Mathf.Exp(-Mathf.Max(0f, dt) / SmoothingSeconds);
        for (int i = 0; i < count; i++) {
            ref var snap = ref current[i];
            int index = Find(snap.Id);
            if (index < 0) {
                if (Count == _items.Length) System.Array.Resize(ref _items, _items.Length * 2);
                index = Count++;
                Reset(ref _items[index], in snap);
                continue;
            }
            ref var track = ref _items[index];
            // Compared squared: a jump of more than 15 m (225 m²) snaps instead of sliding across
            // the map.
            if (track.Snapshot.InstanceId != snap.InstanceId || (snap.Pos - track.SmoothPos).sqrMagnitude > SnapMetres * SnapMetres) {
                Reset(ref track, in snap);
                continue;
            }
            track.Snapshot = snap;
            track.SmoothPos += (snap.Pos - track.SmoothPos) * a;
            // DeltaAngle takes the short way round: from 350° towards 10° the yaw moves +20°
            // through 360, and Repeat wraps the result into [0, 360).
            track.SmoothYaw = Mathf.Repeat(track.SmoothYaw + Mathf.DeltaAngle(track.SmoothYaw, snap.YawDeg) * a, 360f);
            track.Seen = true;
        }
        // Stable compaction keeps surviving players in their order; clearing the tail drops stale
        // snapshot data.
        int write = 0;
        for (int i = 0; i < Count; i++) {
            if (_items[i].Seen) {
                if (write != i) _items[write] = _items[i];
                write++;
            }
        }
        for (int i = write; i < Count; i++) _items[i] = default;
        Count = write;
    }

    private static void Reset(ref TrackedPlayer t, in PlayerSnapshot s) {
        t.Snapshot = s;
        t.SmoothPos = s.Pos;
        t.SmoothYaw = s.YawDeg;
        t.Seen = true;
    }

    private int Find(int id) {
        for (int i = 0; i < Count; i++) if (_items[i].Snapshot.Id == id) return i;
        return -1;
    }
}

/// Main-thread gather of the remote players, their visibility and their balls.
internal sealed class PlayerTracker {
    internal PlayerTable Table { get; } = new();
    internal Team LocalTeam { get; private set; }

    private PlayerSnapshot[] _frame = new PlayerSnapshot[32];

    internal void Tick(float dt) {
        var local = GameManager.LocalPlayerInfo;
        LocalTeam = local != null ? local.GetEffectiveTeam() : Team.None;
        var remote = GameManager.RemotePlayers;
        int n = 0;
        if (remote != null) {
            for (int i = 0; i < remote.Count; i++) {
                var info = remote[i];
                if (info == null) continue;
                if (n == _frame.Length) System.Array.Resize(ref _frame, _frame.Length * 2);
                ref var p = ref _frame[n++];
                var t = info.transform;
                p.Id = info.GetInstanceID();
                p.InstanceId = p.Id;
                p.Pos = t.position;
                p.YawDeg = t.eulerAngles.y;
                p.Team = info.GetEffectiveTeam();
                bool spectating = info.AsSpectator != null && info.AsSpectator.IsSpectating;
                // Visible only with a Movement component that reports visible, and never while
                // spectating.
                p.Visible = info.Movement != null && info.Movement.IsVisible && !spectating;
                p.Invisible = info.IsSmokeBombInvisibilityActive;
                var ball = info.AsGolfer != null ? info.AsGolfer.OwnBall : null;
                p.HasBall = ball != null;
                p.Ball = ball != null ? ball.transform.position : default;
                p.BallMoving = ball != null && !ball.IsStationary;
            }
        }
        Table.Update(_frame, n, dt);
    }
}
