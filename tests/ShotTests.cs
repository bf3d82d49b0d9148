/*
 * Checks the shot ribbon and the reach fan in two ways. End to end, Host starts the plugin at the
 * tee, drives aim, power and move commands, and reads the one RibbonGraphic's last mesh. As units,
 * it calls RibbonModel, ShotSample, ShotDisplay, FanKey and FanModel directly with made-up
 * samples. The end-to-end tests share the scene's graphic and EstimateReader's static model, so
 * each starts through Host.Start and ends with Host.Stop. White vertices are how the flag tick and
 * charge disc are picked out of the mesh. The failing-read test patches a getter with Harmony and
 * then resets EstimateReader's private static flag by reflection.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Unity.Collections;
using UnityEngine;
using Xunit;

namespace Minimap.Tests;

// Jobs 9 (shot ribbon) and 10 (reach area), and the rules under them.
public class ShotTests
{
    /// <summary>
    /// Full-opacity white marks only the flag tick and charge disc in these tests; the stale
    /// ribbon's grey at alpha 128 below does not match it.
    /// </summary>
    static readonly Color32 White = new(255, 255, 255, 255);

    /// <summary>
    /// Single() fails the test if the scene holds no RibbonGraphic or more than one.
    /// </summary>
    static UnityEngine.UI.VertexHelper Mesh() => Object.FindObjectsByType<RibbonGraphic>(FindObjectsSortMode.None).Single().LastMesh;

    /// <summary>
    /// Keeps each position whose colour at the same index is white, so Positions and Colors must
    /// stay parallel lists of equal length.
    /// </summary>
    static List<Vector2> Whites() => Mesh().Positions.Where((p, i) => Mesh().Colors[i].Equals(White)).Select(p => (Vector2)p).ToList();

    /// <summary>
    /// Waits for both the view and a hole before returning, so the aim and power commands that
    /// follow act on a set-up tee.
    /// </summary>
    static void StartAtTheTee(params string[] settings)
    {
        Host.Start(Host.Level(), settings);
        Host.RunUntil(() => Host.View != null && HoleContext.Hole != null);
    }

    [Fact]
    public void ShotRibbonFillsFromThePowerBarHooksWithFlagTickChargeDiscAndAutoZoom()
    {
        StartAtTheTee("ShotRange.ShowRibbon = true");
        // The starting width; the auto-zoom check later needs it to grow from 160 m past 300 m.
        Assert.Equal(160f, Host.View.MetresAcross);
        Host.Do("""{"do":"aim"}""");
        Host.Run(2);
        // Half power, so the expected charge index below is 0.5 × 300 = 150.
        Host.Do("""{"do":"power","power":0.5}""");
        Host.Run(1);

        var m = EstimateReader.Model;
        Assert.Equal(RibbonState.Live, m.State(Time.unscaledTime));
        // Indices 0, 150 and 300 are the first, middle and last samples, each compared with the
        // game's own estimatedDistances entry.
        foreach (int i in new[] { 0, 150, 300 })
        {
            Assert.Equal(PlayerGolfer.estimatedDistances[i].distance, m.Sample(i).Distance);
            Assert.Equal(PlayerGolfer.estimatedDistances[i].worldPosition2d.y, m.Sample(i).PosWorld.y);
        }
        // The flag index is the game's normalised speed needed for the flag, scaled to the 0–300
        // sample range and rounded.
        Assert.Equal(Mathf.RoundToInt(PlayerGolfer.desiredDistanceRequiredNormalizedSpeed.Value * 300f), m.FlagIndex);
        Assert.Equal(150, m.ChargeIndex);
        // White: the flag tick's quad (centred on the flag sample), then the charge disc (centre first).
        var frame = Host.View.State.Frame;
        var whites = Whites();
        // Four vertices for the tick's quad plus 13 for the disc, its centre followed by 12 more.
        Assert.Equal(4 + 13, whites.Count);
        // Averages the quad's four corners and requires that centre to lie within 0.01 of the flag
        // sample's map position.
        Assert.True((whites.Take(4).Aggregate((a, b) => a + b) / 4f - frame.WorldToMap(m.Sample(m.FlagIndex).PosWorld)).magnitude < 0.01f);
        Assert.True((whites[4] - frame.WorldToMap(m.Sample(150).PosWorld)).magnitude < 0.01f);

        Host.Run(30);   // the disc fades after 0.3 s; the view eases out to fit the 210 m line
        // With the disc faded out, only the tick's four white vertices are left.
        Assert.Equal(4, Whites().Count);
        Assert.True(Host.View.MetresAcross > 300f, "auto zoom: " + Host.View.MetresAcross);
        Host.Run(200);   // the zoom settles, so only the setting changes
        Settings.ShowFlagTick.Value = false;   // the tick goes with its setting
        Host.Run(1);
        // No white vertex remains, so the tick was the only white source once the disc was gone.
        Assert.Empty(Whites());

        Host.Do("""{"do":"stopAim"}""");   // leaving aim: grey for half a second, then gone
        Host.Run(1);
        // The stale look is grey at alpha 128, and it carries no white tick or disc.
        Assert.Contains(new Color32(170, 170, 170, 128), Mesh().Colors);
        Assert.Empty(Whites());
        Host.Run(32);
        // After the stale half second the ribbon emits no vertices at all.
        Assert.Empty(Mesh().Positions);
        Host.Stop();
    }

    [Fact]
    public void ReachAreaIsWorkedOutByTheDistanceJobsAndShownInsteadOfTheLine()
    {
        // Only the reach fan is switched on, so the fan is drawn instead of the line.
        StartAtTheTee("ShotRange.ShowReachFan = true");
        Host.Do("""{"do":"move","to":[15,30]}""");   // away from the ball at (0, 2)
        Host.Do("""{"do":"aim"}""");
        var fan = Host.View.Fan;
        // Waits up to 10 steps, because the fan becomes visible only once its directions have been
        // worked out.
        Host.RunUntil(() => fan.Visible, 10);

        // The fan has 32 directions around the ball, which sits at (0, 2).
        Assert.Equal(32, fan.Model.Directions);
        Assert.Equal(new Vector2(0f, 2f), fan.Model.BallWorld);
        // Direction 0 runs north at the golfer's loft, as the game's own estimate does for a golfer facing north.
        Assert.True((fan.Model.OutlinePoint(0) - EstimateReader.Model.Sample(300).PosWorld).magnitude < 0.01f);
        // Direction 8 of 32 is 8 × 360 / 32 = 90 degrees, a quarter turn from north round to east.
        var east = (fan.Model.OutlinePoint(8) - fan.Model.BallWorld).normalized;   // 90 degrees: east
        Assert.True(east.x > 0.999f, east.ToString());
        Host.Run(1);
        // 32 × 3 wedge vertices plus 32 × 8 rim vertices, 352 in all, with nothing left over for a
        // line.
        Assert.Equal(32 * 3 + 32 * 8, Mesh().Positions.Count);   // a wedge and a rim per direction, no line
        // Only the 96 wedge vertices carry alpha 51; the rim vertices use other alphas.
        Assert.Equal(32 * 3, Mesh().Colors.Count(c => c.a == 51));

        Host.Do("""{"do":"stopAim"}""");
        // Once aim has ended, the fan hides and the mesh is emptied.
        Host.Run(40);
        Assert.False(fan.Visible);
        Assert.Empty(Mesh().Positions);
        Host.Stop();
    }

    /// <summary>
    /// Builds a sample on the given ground that lies straight north of the origin, its distance
    /// equal to its y.
    /// </summary>
    static ShotSample S(TerrainLayer layer, float d) => new() { Layer = (byte)layer, Distance = d, PosWorld = new Vector2(0f, d) };

    [Fact]
    public void RibbonModelSplitsByGroundAndTurnsStaleThenNone()
    {
        // The segment ends asserted below run to index 300, so the model holds samples 0 to 300.
        var samples = new ShotSample[RibbonModel.SampleCount];
        for (int i = 0; i < samples.Length; i++)
            samples[i] = S(i < 100 ? TerrainLayer.Fairway : i < 200 ? TerrainLayer.Sand : TerrainLayer.Fairway, i * 0.5f);
        // A hazard on one sample cuts the second fairway run into three segments: 200–249, 250
        // alone, and 251–300.
        samples[250].Hazard = ShotSample.HazardFor(OutOfBoundsHazard.Lava);
        var m = new RibbonModel();
        // A new model with no samples reports None at any time.
        Assert.Equal(RibbonState.None, m.State(0f));
        // A flag fraction of 0.5 gives FlagIndex 0.5 × 300 = 150; the last argument, 7, is the
        // hole that Sync compares against.
        m.Replace(samples, false, Vector2.zero, 0.5f, 1f, 7);

        // Segments follow runs of equal colour in order, so the two fairway runs stay separate
        // even though they share a colour.
        Assert.Equal(new[] { (0, 99), (100, 199), (200, 249), (250, 250), (251, 300) },
            Enumerable.Range(0, m.SegmentCount).Select(s => (m.Segment(s).From, m.Segment(s).To)));
        Assert.Equal(m.Segment(0).Colour, m.Segment(2).Colour);
        Assert.NotEqual(m.Segment(0).Colour, m.Segment(1).Colour);
        Assert.Equal(RibbonModel.HazardColour(samples[250].Hazard), m.Segment(3).Colour);
        // MaxDistance is the last sample's distance, 300 × 0.5 = 150.
        Assert.Equal(150f, m.MaxDistance);
        Assert.Equal(samples[123].PosWorld, m.Sample(123).PosWorld);
        Assert.Equal(150, m.FlagIndex);
        // ToArray copies the struct array, so changing later leaves samples untouched.
        var later = samples.ToArray();   // a later portion from 150 on, rough from 280
        for (int i = 280; i < later.Length; i++) later[i].Layer = (byte)TerrainLayer.Rough;
        // Extending from index 150 leaves the earlier segments as they were and splits the tail at
        // 280, where rough begins.
        m.Extend(later, 150);
        Assert.Equal(new[] { (0, 99), (100, 199), (200, 249), (250, 250), (251, 279), (280, 300) },
            Enumerable.Range(0, m.SegmentCount).Select(s => (m.Segment(s).From, m.Segment(s).To)));

        // Hidden at 10 s (leaving aim keeps the first hide time): live before, stale for half a second, then none.
        m.Sync(false, true, 7, 10f);
        // A second hide at 10.4 keeps the first hide time of 10, so the ribbon is stale from 10.0
        // to 10.5: stale at 10.3 and None at 10.6.
        m.Sync(false, true, 7, 10.4f);
        Assert.Equal(RibbonState.Live, m.State(9.9f));
        Assert.Equal(RibbonState.Stale, m.State(10.3f));
        Assert.Equal(RibbonState.None, m.State(10.6f));
        // A negative flag fraction gives FlagIndex -1, and a fresh Replace makes the ribbon live
        // again.
        m.Replace(samples, false, Vector2.zero, -1f, 11f, 7);
        Assert.Equal((RibbonState.Live, -1), (m.State(20f), m.FlagIndex));
        int version = m.Version;
        // Hole 8 differs from 7, so the ribbon goes to None at once with no stale period, and
        // Version is raised.
        m.Sync(true, true, 8, 20f);   // another hole: dropped at once
        Assert.Equal(RibbonState.None, m.State(20f));
        Assert.True(m.Version > version);

        // A charge of 1.3 is held at index 300 and marked overcharged; the disc shows for 0.3 s
        // from time 5, so it is visible at 5.29 and hidden at 5.31.
        m.SetCharge(1.3f, 5f);
        Assert.Equal((300, true, true, false), (m.ChargeIndex, m.Overcharged, m.ChargeVisible(5.29f), m.ChargeVisible(5.31f)));
        // 0.2 × 300 = 60; without a time the disc keeps its earlier show time and stays hidden at
        // 5.31.
        m.SetCharge(0.2f);   // no time: moves, does not refresh the disc
        Assert.Equal((60, false, false), (m.ChargeIndex, m.Overcharged, m.ChargeVisible(5.31f)));
    }

    [Theory]
    [InlineData(3, -1, -1, false, 3, 0)]
    [InlineData(-1, -1, -1, false, 255, 0)]
    [InlineData(300, -1, -1, true, 255, 0)]
    [InlineData(2, 4, 1, false, 2, 2)]     // an out-of-bounds hazard wins over a level hazard
    [InlineData(2, 4, -1, false, 2, 104)]
    public void ShotSampleFromTheGameAndItsColour(int layer, int levelHazard, int oob, bool outOfLevel, int wantLayer, int wantHazard)
    {
        // Layer values -1 and 300 fall outside a byte and become 255; when both hazards are given,
        // the out-of-bounds one is kept.
        var s = ShotSample.FromGame(layer, levelHazard, oob, outOfLevel, false);
        Assert.Equal((wantLayer, wantHazard, outOfLevel), (s.Layer, s.Hazard, s.OutOfLevel));
        var red = new Color32(226, 58, 52, 255);
        var colour = RibbonModel.ColourFor(s);
        // Red marks samples outside the level and samples on layer 255 with no hazard. Hazard
        // samples take their hazard colour, and a plain ground sample must change colour once
        // PotentialHazard is set.
        if (outOfLevel || (wantHazard == 0 && wantLayer == 255)) Assert.Equal(red, colour);
        else if (wantHazard != 0) Assert.Equal(RibbonModel.HazardColour(s.Hazard), colour);
        else Assert.NotEqual(colour, RibbonModel.ColourFor(s with { PotentialHazard = true }));
    }

    /// <summary>
    /// Used as a Harmony prefix, so every read of the patched getter throws; its message appears in
    /// the expected log line.
    /// </summary>
    static void Throw() => throw new System.InvalidOperationException("estimate moved");

    [Fact]
    public void AFailingEstimateReadTurnsTheLineOffWithALogLine()
    {
        StartAtTheTee("ShotRange.ShowRibbon = true");
        Host.Do("""{"do":"aim"}""");
        Host.Run(2);
        var m = EstimateReader.Model;
        Assert.Equal(RibbonState.Live, m.State(Time.unscaledTime));
        // A Harmony id of its own, so UnpatchAll removes only the patches this test made.
        var harmony = new Harmony("minimap.tests.shot");
        try
        {
            // Patches the Value getter of every NativeReference<float>, so the game's estimate can
            // no longer be read.
            harmony.Patch(AccessTools.PropertyGetter(typeof(NativeReference<float>), "Value"), prefix: new HarmonyMethod(typeof(ShotTests), nameof(Throw)));
            Host.Do("""{"do":"move","yaw":30}""");   // the game estimates again, and reading it fails
            Host.Run(2);
            // Unpatches straight away, so the reads after this point would work again and only the
            // reader's own shut-off keeps the line off.
            harmony.UnpatchAll(harmony.Id);
            Assert.True(Host.Logged("The shot line is turned off for this session: reading the game's estimate failed (InvalidOperationException: estimate moved)."));
            // On a failed read the ribbon already shown goes stale; it does not vanish at once.
            Assert.Equal(RibbonState.Stale, m.State(Time.unscaledTime));
            int version = m.Version;
            Host.Do("""{"do":"move","yaw":60}""");
            Host.Run(30);
            Host.Do("""{"do":"power","power":0.5}""");
            Host.Run(1);
            // After more aim changes and a power press, the ribbon is None, Version has not moved
            // and no charge disc shows, so the reader stayed off.
            Assert.Equal((RibbonState.None, version, false), (m.State(Time.unscaledTime), m.Version, m.ChargeVisible(Time.unscaledTime)));
        }
        finally
        {
            // Unpatching again here also covers an assertion that failed while the patch was still
            // in place.
            harmony.UnpatchAll(harmony.Id);
            // Clears the private static flag by reflection; otherwise the line would stay off for
            // later tests in the same process.
            typeof(EstimateReader).GetField("_disabled", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            Host.Stop();
        }
    }

    [Theory]
    [InlineData((int)RibbonState.Live, true, true, true, (int)RibbonState.Live, false)]
    [InlineData((int)RibbonState.Live, false, true, true, (int)RibbonState.None, true)]
    [InlineData((int)RibbonState.Stale, true, true, true, (int)RibbonState.Stale, false)]
    [InlineData((int)RibbonState.None, true, false, true, (int)RibbonState.None, false)]
    [InlineData((int)RibbonState.None, true, true, false, (int)RibbonState.None, false)]
    public void ShotDisplayShowsTheFanOnlyWhenNoLineIsDrawn(int state, bool showLine, bool fanVisible, bool fanComplete, int drawn, bool fan)
    {
        // Without the line setting a live ribbon counts as None, while a stale one stays stale.
        // The fan shows only when the drawn state is None and the fan is both visible and
        // complete.
        var d = ShotDisplay.Drawn((RibbonState)state, showLine);
        Assert.Equal(((RibbonState)drawn, fan), (d, ShotDisplay.FanShown(d, fanVisible, fanComplete)));
        // The estimate is read when the line is shown, and also whenever the second argument is
        // true.
        Assert.Equal(showLine, ShotDisplay.ReadEstimate(showLine, false));
        Assert.True(ShotDisplay.ReadEstimate(false, true));
    }

    [Fact]
    public void FanModelCompletesOnEveryDirectionAndMarksEndsOutsideTheLevel()
    {
        // A square 100 m across, with a 10 m square inside it that the code treats as a hole.
        var square = new List<Vector2> { new(-50, -50), new(50, -50), new(50, 50), new(-50, 50) };
        var hole = new List<Vector2> { new(-5, 20), new(5, 20), new(5, 30), new(-5, 30) };
        var level = new List<IReadOnlyList<Vector2>> { square, hole };
        // (0, 10) is inside the outer ring only; (0, 25) is inside both rings and so outside; an
        // empty outline list counts every point as inside.
        Assert.True(FanModel.Inside(new Vector2(0, 10), level));
        Assert.False(FanModel.Inside(new Vector2(0, 25), level));   // an inner ring is a hole
        Assert.False(FanModel.Inside(new Vector2(60, 0), level));
        Assert.True(FanModel.Inside(new Vector2(60, 0), new List<IReadOnlyList<Vector2>>()));

        // A shift of 0.1 in position or angle keeps the same key, but 0.2 changes it, as does
        // changing the 3 to a 4.
        var key = FanKey.From(new Vector3(10f, 0f, 5f), 20f, 0, false, 1f, 1f, 3, 40);
        Assert.Equal(key, FanKey.From(new Vector3(10.1f, 0f, 5f), 20.1f, 0, false, 1f, 1f, 3, 40));
        Assert.NotEqual(key, FanKey.From(new Vector3(10.2f, 0f, 5f), 20f, 0, false, 1f, 1f, 3, 40));
        Assert.NotEqual(key, FanKey.From(new Vector3(10f, 0f, 5f), 20f, 0, false, 1f, 1f, 4, 40));
        Assert.NotEqual(key, default(FanKey));

        var fan = new FanModel();
        // Starts a 40-direction fan for the ball at (10, 5), with no directions set yet.
        fan.Begin(key, 40, new Vector2(10f, 5f));
        var inside = new[] { S(TerrainLayer.Green, 0f), S(TerrainLayer.Green, 10f) };
        var outside = new[] { S(TerrainLayer.Green, 0f), S(TerrainLayer.Green, 80f) };
        // Sets directions 0 to 38 and leaves 39 unset; direction 0 is then overwritten with an end
        // at (0, 80), outside the 50 m square.
        for (int i = 0; i < 39; i++) fan.SetDirection(i, 0f, inside, level);
        fan.SetDirection(0, 0f, outside, level);   // again: replaced, not counted twice
        Assert.False(fan.Complete);
        fan.SetDirection(39, 0f, inside, level);
        Assert.True(fan.Complete);
        // Direction 0 ends outside the level and turns red; direction 1 takes the colour of its
        // last sample.
        Assert.Equal(new Color32(226, 58, 52, 255), fan.WedgeColour(0));
        Assert.Equal(RibbonModel.ColourFor(inside[1]), fan.WedgeColour(1));
        // The outline point is the last sample's world position, (0, 80); the ball's position is
        // not added to it.
        Assert.Equal(new Vector2(0f, 80f), fan.OutlinePoint(0));
        // A ball moved 0.2 m still matches the fan, 0.3 m does not, and a false second argument
        // hides the fan regardless.
        Assert.True(fan.ShowsFor(new Vector2(10.2f, 5f), true));
        Assert.False(fan.ShowsFor(new Vector2(10.3f, 5f), true));
        Assert.False(fan.ShowsFor(new Vector2(10f, 5f), false));

        // Begin resets the direction count and completion; a null level skips the inside test.
        fan.Begin(key, 8, Vector2.zero);   // a smaller fan starts incomplete
        for (int i = 0; i < 7; i++) fan.SetDirection(i, 0f, inside, null);
        Assert.False(fan.Complete);
        fan.SetDirection(7, 0f, inside, null);
        Assert.True(fan.Complete);
    }
}
