/*
 * Holds the predicted shot path as a fixed 301-sample array and groups consecutive samples with
 * the same ground classification into coloured segments. Replace rebuilds everything from a new
 * prediction, and Extend appends a later portion onto the existing runs. MarkHidden and Sync
 * record when the line stops being wanted, and State turns that time into Live, a half-second
 * Stale period, then None. Version increments on every content change so drawers know when to
 * rebuild, and SetCharge places the power marker on the same sample indices.
 */
using UnityEngine;

namespace Minimap;

internal enum RibbonState {
    None,
    Live,
    Stale
}

/// The predicted shot line split into coloured segments, with live/stale visibility and a charge marker.
internal sealed class RibbonModel {
    internal const int SampleCount = 301;
    private const float StaleSeconds = 0.5f;
    private const float ChargeVisibleSeconds = 0.3f;

    private readonly ShotSample[] _samples = new ShotSample[SampleCount];
    private readonly RibbonSegment[] _segments = new RibbonSegment[SampleCount];
    private bool _hasData;
    private float _hiddenAt = -1f;
    private float _chargeAt = float.NegativeInfinity;

    internal int Version { get; private set; }
    internal bool IsPutt { get; private set; }
    internal Vector2 BallWorld { get; private set; }
    internal int SegmentCount { get; private set; }
    internal int ChargeIndex { get; private set; }
    internal int FlagIndex { get; private set; } = -1;
    internal bool Overcharged { get; private set; }
    internal float MaxDistance { get; private set; }
    internal RibbonSegment Segment(int i) => _segments[i];
    internal ShotSample Sample(int i) => _samples[i];
    internal int Generation { get; private set; }

    /// Appends the samples from fromInclusive onward, extending the last segment when the run continues.
    internal void Extend(ShotSample[] src, int fromInclusive) {
        int run = SegmentCount;
        // Segments from the join on are dropped and one across it ends before it, so the new
        // samples are grouped afresh, as Replace groups them.
        while (run > 0 && _segments[run - 1].From >= fromInclusive) run--;
        if (run > 0 && _segments[run - 1].To >= fromInclusive) _segments[run - 1].To = fromInclusive - 1;
        // MaxDistance only grows here, so it keeps the longest distance seen since the last
        // Replace.
        for (int i = fromInclusive; i < SampleCount; i++) {
            _samples[i] = src[i];
            MaxDistance = Mathf.Max(MaxDistance, _samples[i].Distance);
            Group(ref run, i);
        }
        SegmentCount = run;
        Version++;
    }

    internal void Replace(ShotSample[] src, bool isPutt, Vector2 ballWorld, float flagSpeed, float now,
                          int generation = 0) {
        Generation = generation;
        System.Array.Copy(src, _samples, SampleCount);
        IsPutt = isPutt;
        BallWorld = ballWorld;
        // Maps flagSpeed onto a sample index: 0.5 gives 150, values above 1 clamp to 300, and a
        // negative speed means no flag (-1).
        FlagIndex = flagSpeed < 0f ? -1 : Mathf.Clamp(Mathf.RoundToInt(flagSpeed * 300f), 0,
            SampleCount - 1);
        _hasData = true;
        _hiddenAt = -1f;
        float maxD = 0f;
        int n = 0;
        for (int i = 0; i < SampleCount; i++) {
            maxD = Mathf.Max(maxD, _samples[i].Distance);
            Group(ref n, i);
        }
        SegmentCount = n;
        MaxDistance = maxD;
        Version++;
    }

    /// Adds sample i to the last of the n segments when it continues that run, else starts a new one.
    private void Group(ref int n, int i) {
        // Each sample is compared with its segment's first sample, and To is inclusive: layers
        // A, A, B give segments 0..1 and 2..2.
        if (n > 0 && SameRun(in _samples[_segments[n - 1].From], in _samples[i])) _segments[n - 1].To = i;
        else _segments[n++] = new RibbonSegment { From = i, To = i, Colour = ColourFor(in _samples[i]) };
    }

    internal void MarkHidden(float now) {
        if (_hasData && _hiddenAt < 0f) _hiddenAt = now;
    }

    internal void Sync(bool aiming, bool enabled, int generation, float now) {
        if (!_hasData) return;
        // A prediction from another generation is dropped at once, with Version bumped so drawers
        // clear it; otherwise leaving aim or disabling the line starts the stale timer, keeping
        // only the first hide time.
        if (generation != Generation) { _hasData = false; Version++; }
        else if (!aiming || !enabled) MarkHidden(now);
    }

    internal void SetCharge(float normalizedPower, float now = float.NaN) {
        // Power 0.5 lands on sample 150; power 1.3 clamps to sample 300 and sets Overcharged.
        // Without a time, the marker moves but its visibility timer is not refreshed.
        ChargeIndex = Mathf.RoundToInt(Mathf.Clamp01(normalizedPower) * (SampleCount - 1));
        Overcharged = normalizedPower > 1f;
        if (!float.IsNaN(now)) _chargeAt = now;
    }

    internal bool ChargeVisible(float now) => now - _chargeAt < ChargeVisibleSeconds;

    internal RibbonState State(float now) {
        if (!_hasData) return RibbonState.None;
        if (_hiddenAt < 0f || now < _hiddenAt) return RibbonState.Live;
        // Hidden at 10 s: at 10.3 s the line is Stale, and at 10.6 s it is None.
        return now - _hiddenAt < StaleSeconds ? RibbonState.Stale : RibbonState.None;
    }

    private static bool SameRun(in ShotSample a, in ShotSample b) =>
        a.Layer == b.Layer && a.Hazard == b.Hazard && a.OutOfLevel == b.OutOfLevel && a.PotentialHazard == b.PotentialHazard;

    private static readonly Color32 OutOfLevelColour = new(226, 58, 52, 255);

    /// Out-of-level and unknown ground are red, hazards take their hazard colour, otherwise the brightened layer
    /// colour, tinted towards water where a hazard may follow.
    internal static Color32 ColourFor(in ShotSample s) {
        if (s.OutOfLevel) return OutOfLevelColour;
        if (s.Hazard != 0) return HazardColour(s.Hazard);
        if (s.Layer == (byte)TerrainLayer.Unknown) return OutOfLevelColour;
        var c = Brighten(Palette.ForLayer((TerrainLayer)s.Layer, false), 0.45f);
        return s.PotentialHazard ? Mix(c, Palette.Water(OutOfBoundsHazard.OutOfBounds, false), 0.4f) : c;
    }

    internal static Color32 HazardColour(byte hazard) =>
        hazard >= ShotSample.LevelHazardBase ? Brighten(Palette.ForLayer(TerrainLayer.Bumper, false), 0.3f)
            : Brighten(Palette.Water((OutOfBoundsHazard)(hazard - 1), false), 0.25f);

    private static Color32 Brighten(Color32 c, float t) => Mix(c, new Color32(255, 255, 255, 255), t);
    /// <summary>
    /// Per-channel linear blend with alpha forced opaque: brightening a channel of 100 by 0.45
    /// gives 100 + 155 × 0.45 = 169.75, rounded to 170.
    /// </summary>
    private static Color32 Mix(Color32 a, Color32 b, float t) => new(
        (byte)Mathf.RoundToInt(a.r + (b.r - a.r) * t), (byte)Mathf.RoundToInt(a.g + (b.g - a.g) * t),
        (byte)Mathf.RoundToInt(a.b + (b.b - a.b) * t), 255);
}
