// Stand-in for the golf game's course objects (global namespace, and Brimstone.Level): the hole, tee
// platforms, item spawners with their visuals, checkpoints and jump pads. Their Awake and OnDestroy
// run as the level creates and removes them.
using System.Runtime.CompilerServices;
using UnityEngine;

public class GolfHole : MonoBehaviour { }

public class TeeingPlatform : MonoBehaviour { }

public class ItemSpawner : MonoBehaviour
{
    internal ItemSpawnerVisuals visuals;

    public bool NetworkhasItemBox { get; internal set; }
    public float NetworkvisualsFill { get; internal set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() => visuals = GetComponent<ItemSpawnerVisuals>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnDestroy() => visuals = null;
}

public class ItemSpawnerVisuals : MonoBehaviour
{
    internal ItemSpawnerVisualType type;
}

public class Checkpoint : MonoBehaviour
{
    internal bool isVisuallyActive;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() => CheckpointManager.checkpoints.Add(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnDestroy() => CheckpointManager.checkpoints.Remove(this);
}

// Launches the way the pad faces, at the player jump's pitch.
public class JumpPad : MonoBehaviour
{
    internal Brimstone.Level.JumpPadSpawner.JumpSettings playerJump;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() => playerJump.pitch = 45f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnDestroy() { }
}

namespace Brimstone.Level
{
    public class JumpPadSpawner
    {
        public struct JumpSettings
        {
            public float pitch;
        }
    }
}
