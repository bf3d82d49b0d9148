/*
 * FanKey identifies the inputs of a fan computation, and FanModel stores one endpoint and wedge
 * colour per radial direction as results arrive. A fan is started with Begin and filled with
 * SetDirection, and counts as complete only once every direction has been set. Version lets a
 * renderer notice changes, and Inside decides whether an endpoint lies within the level's
 * polygons.
 */
namespace Minimap;

using System.Collections.Generic;
using UnityEngine;

// The identity of what a fan was computed at. Every field that could change the answer
// is in it; the ball position is quantised so it cannot twitch between frames.
internal readonly struct FanKey : System.IEquatable<FanKey>
{
    /// <summary>
    /// A default FanKey has _valid false and so never equals one made by From.
    /// </summary>
    readonly bool _valid;
    readonly int _x, _z, _pitch, _swing, _power, _water, _generation, _directions;
    readonly bool _putt;

    /// <summary>
    /// Fields hold already quantised values: a ball x of 10.37 m is stored as 41 quarter metres, a
    /// pitch of 12.3° as 25 half degrees, and a power rule of 0.85 as 850.
    /// </summary>
    FanKey(int x, int z, int pitch, int swing, bool putt, int power, int water, int generation,
        int directions)
    {
        _valid = true;
        _x = x; _z = z; _pitch = pitch; _swing = swing; _putt = putt;
        _power = power; _water = water; _generation = generation; _directions = directions;
    }

    // Quarter metres for position and water height, half a degree for loft.
    internal static FanKey From(Vector3 ball, float pitchDeg, int swingType, bool isPutt,
        float swingPowerRule, float waterHeight, int holeGeneration, int directions)
        => new(Mathf.RoundToInt(ball.x / 0.25f), Mathf.RoundToInt(ball.z / 0.25f),
               Mathf.RoundToInt(pitchDeg / 0.5f), swingType, isPutt,
               Mathf.RoundToInt(swingPowerRule * 1000f), Mathf.RoundToInt(waterHeight / 0.25f),
               holeGeneration, directions);

    internal int Generation => _generation;

    public bool Equals(FanKey o) => _valid == o._valid && _x == o._x && _z == o._z
        && _pitch == o._pitch && _swing == o._swing && _putt == o._putt && _power == o._power
        && _water == o._water && _generation == o._generation && _directions == o._directions;
    public override bool Equals(object obj) => obj is FanKey o && Equals(o);
    /// <summary>
    /// Only some fields are hashed. Equal keys still hash equally, because every hashed field is
    /// compared in Equals.
    /// </summary>
    public override int GetHashCode() => (_x * 397) ^ (_z * 31) ^ _pitch ^ (_generation << 8);
}

// The reach area: one estimate per radial direction, the contour through their endpoints,
// and a wedge per direction coloured by what the shot ends on there.
internal sealed class FanModel
{
    Vector2[] _outline = new Vector2[32];
    Color32[] _colours = new Color32[32];
    bool[] _set = new bool[32];
    int _setCount;

    internal FanKey Key { get; private set; }
    internal int Directions { get; private set; }
    internal Vector2 BallWorld { get; private set; }

    // Bumped on every change to the outline, so the renderer rebuilds its endpoint array
    // once per batch of new directions instead of every frame.
    internal int Version { get; private set; }

    internal bool Complete => Directions > 0 && _setCount == Directions;

    internal void Begin(FanKey key, int directions, Vector2 ballWorld)
    {
        // The buffers only grow. A smaller fan keeps the larger arrays and uses only the first
        // Directions entries.
        if (_outline.Length < directions)
        {
            _outline = new Vector2[directions];
            _colours = new Color32[directions];
            _set = new bool[directions];
        }
        // Clearing the set flags makes Complete false until every direction arrives again, so an
        // old outline never passes for the new key.
        System.Array.Clear(_set, 0, _set.Length);
        _setCount = 0;
        Key = key;
        Directions = directions;
        BallWorld = ballWorld;
        Version++;
    }

    internal void SetDirection(int i, float yawDeg, ShotSample[] samples,
        IReadOnlyList<IReadOnlyList<Vector2>> levelPolygons)
    {
        // The last sample is the endpoint for this direction, so samples must be non-empty.
        var last = samples[samples.Length - 1];

        // An endpoint outside the level's polygons counts as out of the level.
        if (levelPolygons != null && !Inside(last.PosWorld, levelPolygons))
            last.OutOfLevel = true;

        _outline[i] = last.PosWorld;
        _colours[i] = RibbonModel.ColourFor(last);
        // Setting the same direction again replaces it without counting it twice.
        if (!_set[i]) { _set[i] = true; _setCount++; }
        Version++;
    }

    // Shown only for a complete fan and a stationary ball within a quarter metre of where
    // the fan was computed.
    internal bool ShowsFor(Vector2 ballWorld, bool stationary)
    {
        if (!(Complete && stationary)) return false;
        // Compares the squared distance with 0.0625, the square of a quarter metre.
        return (ballWorld - BallWorld).sqrMagnitude < 0.25f * 0.25f;
    }

    internal Vector2 OutlinePoint(int i) => _outline[i];
    internal Color32 WedgeColour(int i) => _colours[i];

    // Crossing-number test over all polygons together, so inner rings count as holes.
    internal static bool Inside(Vector2 p, IReadOnlyList<IReadOnlyList<Vector2>> polygons)
    {
        // With no polygons, every point counts as inside.
        if (polygons == null || polygons.Count == 0) return true;

        bool inside = false;
        foreach (var polygon in polygons)
        {
            int n = polygon.Count;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                var a = polygon[i];
                var b = polygon[j];
                // The strict greater-than test on both ends skips horizontal edges, so the
                // division never has b.y equal to a.y. Each edge crossed to the right of p flips
                // the result.
                if (a.y > p.y != b.y > p.y && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x)
                    inside = !inside;
            }
        }
        return inside;
    }
}
