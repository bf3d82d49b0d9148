/*
 * Tracks the current hole's item boxes, checkpoints and jump pads and turns them into per-tick
 * snapshots for the map. Hook-fed registries collect the objects as they come and go, and their
 * summed Version tells the tracker when to recopy; without hooks the tracker finds the objects in
 * the scene itself, on a new hole and every three seconds. Each Tick rebuilds Places from the
 * cached object lists, so positions and network state are read fresh while the lists themselves
 * change only on recopy or rescan.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Minimap;

/// Set of placed objects with a version that changes whenever an item is added or removed.
internal sealed class PlaceRegistry<T> where T : class {
    internal int Version { get; private set; }

    internal void Add(T item) {
        // Null and duplicate adds leave Version unchanged, since HashSet.Add returns false for an
        // item already present.
        if (item != null && _items.Add(item)) Version++;
    }

    internal void Remove(T item) {
        if (item != null && _items.Remove(item)) Version++;
    }

    /// Copies the current items into the given list.
    internal void CopyTo(List<T> into) {
        // The target list is cleared first; its order follows the HashSet and is unspecified.
        into.Clear();
        into.AddRange(_items);
    }

    private readonly HashSet<T> _items = new();
}

/// Registries filled by hooks on the game's placed objects; Hooked says whether the hooks are in place.
internal static class PlaceHooks {
    internal static readonly PlaceRegistry<ItemSpawner> Spawners = new();
    internal static readonly PlaceRegistry<Checkpoint> Checkpoints = new();
    internal static readonly PlaceRegistry<JumpPad> JumpPads = new();
    internal static bool Hooked;
    /// <summary>
    /// Each registry version only ever increases, so the sum changes whenever any registry changes.
    /// </summary>
    internal static int Version => Spawners.Version + Checkpoints.Version + JumpPads.Version;
}

/// Item boxes, checkpoints and jump pads this hole. With hooks the registries are copied when they change;
/// without hooks the scene is scanned at most every few seconds.
internal sealed class PlaceTracker {
    private const float RescanSeconds = 3f;

    internal readonly List<PlaceSnapshot> Places = new();

    private readonly List<ItemSpawner> _spawners = new();
    private readonly List<byte> _spawnerTypes = new();
    private readonly List<Checkpoint> _checkpoints = new();
    private readonly List<JumpPad> _jumpPads = new();
    private int _generation = -1;
    private int _hookVersion = -1;
    private float _nextScan;

    internal void Tick(float now) {
        // Cleared before the early return, so a disabled feature or missing hole leaves the map
        // with no places.
        Places.Clear();
        bool itemBoxes = Settings.ShowItemBoxes.Value && GameAccess.FeatureWorks(GameAccess.PlacesFeature);
        bool checkpoints = Settings.ShowCheckpoints.Value && GameAccess.FeatureWorks(GameAccess.PlacesFeature);
        bool jumpPads = Settings.ShowJumpPads.Value && GameAccess.FeatureWorks(GameAccess.JumpPadsFeature);
        // && binds tighter than ||: this returns when all three kinds are off or when there is no
        // hole.
        if (!itemBoxes && !checkpoints && !jumpPads || HoleContext.Hole == null) return;
        if (PlaceHooks.Hooked) {
            if (_generation != HoleContext.Generation || _hookVersion != PlaceHooks.Version) {
                FromHooks();
                _generation = HoleContext.Generation;
                _hookVersion = PlaceHooks.Version;
            }
        }
        else if (_generation != HoleContext.Generation || now >= _nextScan) {
            Scan();
            _generation = HoleContext.Generation;
            _nextScan = now + RescanSeconds;
        }

        if (itemBoxes) {
            for (int i = 0; i < _spawners.Count; i++) {
                var s = _spawners[i];
                // Cached references can be destroyed or disabled between recopies; they are
                // skipped each tick rather than removed.
                if (s == null || !s.isActiveAndEnabled) continue;
                Places.Add(new PlaceSnapshot {
                    Kind = PlaceKind.ItemBox, Pos = s.transform.position, Variant = _spawnerTypes[i],
                    Ready = s.NetworkhasItemBox, Fill = s.NetworkvisualsFill
                });
            }
        }
        if (checkpoints) {
            foreach (var cp in _checkpoints) {
                if (cp == null || !cp.isActiveAndEnabled) continue;
                Places.Add(new PlaceSnapshot { Kind = PlaceKind.Checkpoint, Pos = cp.transform.position,
                    Active = GameAccess.CheckpointLit(cp) });
            }
        }
        if (jumpPads) AddJumpPads();
    }

    private void AddJumpPads() {
        foreach (var pad in _jumpPads) {
            if (pad == null || !pad.isActiveAndEnabled) continue;
            var launch = GameAccess.JumpPadLaunch(pad);
            Places.Add(new PlaceSnapshot { Kind = PlaceKind.JumpPad, Pos = pad.transform.position,
                YawDeg = launch.YawDeg, Vertical = launch.Vertical });
        }
    }

    private void FromHooks() {
        PlaceHooks.Spawners.CopyTo(_spawners);
        _spawnerTypes.Clear();
        // _spawnerTypes must stay index-aligned with _spawners, so a null entry still gets a
        // placeholder 0.
        foreach (var s in _spawners) _spawnerTypes.Add(s != null ? GameAccess.SpawnerType(s) : (byte)0);
        PlaceHooks.Checkpoints.CopyTo(_checkpoints);
        PlaceHooks.JumpPads.CopyTo(_jumpPads);
    }

    private void Scan() {
        _spawners.Clear();
        _spawnerTypes.Clear();
        _spawners.AddRange(Object.FindObjectsByType<ItemSpawner>(FindObjectsSortMode.None));
        foreach (var s in _spawners) _spawnerTypes.Add(GameAccess.SpawnerType(s));
        _checkpoints.Clear();
        _checkpoints.AddRange(Object.FindObjectsByType<Checkpoint>(FindObjectsSortMode.None));
        _jumpPads.Clear();
        _jumpPads.AddRange(Object.FindObjectsByType<JumpPad>(FindObjectsSortMode.None));
    }
}
