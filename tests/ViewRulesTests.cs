// The rules the view's jobs rest on: pinning to the rim, team colour parsing, units, and which
// other golfers get which markers.
using System.Linq;
using UnityEngine;
using Xunit;

namespace Minimap.Tests;

/// <summary>
/// Pure rule checks with no Host session; TeamColours is static, so the colour test puts its
/// defaults back at the end.
/// </summary>
public class ViewRulesTests
{
    [Theory]
    [InlineData(30f, -20f, 50f, 50f, 10f, false, 30f, -20f)]    // inside: unchanged
    [InlineData(100f, 0f, 50f, 50f, 10f, true, 40f, 0f)]
    [InlineData(0f, -200f, 50f, 50f, 10f, true, 0f, -40f)]
    [InlineData(80f, 80f, 50f, 30f, 10f, true, 20f, 20f)]       // the nearer (y) rim wins, along the ray
    [InlineData(3f, 0f, 5f, 5f, 10f, true, 0f, 0f)]             // inset past the half size: the rim is the centre
    public void EdgeClampPullsPointsBackAlongTheirRay(float x, float y, float hx, float hy, float inset, bool pinned, float rx, float ry)
    {
        // Half size (50, 50) with an inset of 10 gives a ±40 rim, so (100, 0) becomes (40, 0). For
        // (80, 80) with half (50, 30), the y limit of 20 gives the scale 20 / 80, landing at (20,
        // 20). With an inset larger than the half size, the rim falls at the centre.
        Assert.Equal(pinned, EdgeClamp.Clamp(new Vector2(x, y), new Vector2(hx, hy), inset, out var rim, out float angle));
        Assert.Equal(rx, rim.x, 3);
        Assert.Equal(ry, rim.y, 3);
        // The angle is the original point's atan2 in degrees, whether or not it was pinned.
        Assert.Equal(Mathf.Atan2(y, x) * Mathf.Rad2Deg, angle, 3);
    }

    [Theory]
    [InlineData("#E8483E", true, 232, 72, 62)]
    [InlineData("  0a0B0c ", true, 10, 11, 12)]
    [InlineData("##E8483E", false, 0, 0, 0)]
    [InlineData("#FFF", false, 0, 0, 0)]
    [InlineData("#E8483EFF", false, 0, 0, 0)]
    [InlineData("#GG0000", false, 0, 0, 0)]
    [InlineData(null, false, 0, 0, 0)]
    public void TeamColourHexParsing(string hex, bool ok, byte r, byte g, byte b)
    {
        // Passes only six hex digits, in either case, with one optional # and spaces around them;
        // three or eight digits, a double #, non-hex text or null all fail.
        Assert.Equal(ok, TeamColours.TryParse(hex, out var c));
        // A parsed colour is always fully opaque.
        if (ok) Assert.Equal(new Color32(r, g, b, 255), c);
    }

    [Fact]
    public void TeamColoursFallBackPerColourAndWarnOnlyOnBadText()
    {
        // Blank text falls back with no warning, while unreadable text falls back and warns with
        // the setting name and the text.
        Assert.Equal(TeamColours.DefaultBlue, TeamColours.Resolve("  ", TeamColours.DefaultBlue, "BlueTeamColour", out var warning));
        Assert.Null(warning);
        Assert.Equal(TeamColours.DefaultBlue, TeamColours.Resolve("blue", TeamColours.DefaultBlue, "BlueTeamColour", out warning));
        Assert.Contains("BlueTeamColour 'blue'", warning);
        // Each colour is resolved on its own, so a bad red falls back to the default while the
        // valid blue #000000 still applies.
        TeamColours.Apply("bad", "#000000");
        Assert.Equal(TeamColours.DefaultRed, TeamColours.Red);
        Assert.Equal(new Color32(0, 0, 0, 255), TeamColours.Blue);
        // Empty text restores both defaults, so the static colours do not carry into other tests.
        TeamColours.Apply("", "");
    }

    /// <summary>
    /// Below 10 one decimal is shown, so 9.94 gives 9.9. 9.96 rounds to 10 and is shown whole. In
    /// yards, 9 m is 9.84 yd, shown as 9.8; 9.1 m is 9.95 yd, which rounds to 10; and 100 m is
    /// 109.36 yd, shown as 109.
    /// </summary>
    [Theory]
    [InlineData(9.94f, DistanceUnit.Metres, "9.9 m")]
    [InlineData(9.96f, DistanceUnit.Metres, "10 m")]
    [InlineData(-3f, DistanceUnit.Metres, "-3.0 m")]
    [InlineData(9f, DistanceUnit.Yards, "9.8 yd")]
    [InlineData(9.1f, DistanceUnit.Yards, "10 yd")]
    [InlineData(100f, DistanceUnit.Yards, "109 yd")]
    public void DistancesInMetresOrYards(float metres, DistanceUnit unit, string text) => Assert.Equal(text, Units.Format(metres, unit));

    /// <summary>
    /// 20 km/h is about 12.4 mph, shown as 12; zero or negative wind shows as CALM in either unit.
    /// </summary>
    [Theory]
    [InlineData(20, DistanceUnit.Metres, "20 km/h")]
    [InlineData(20, DistanceUnit.Yards, "12 mph")]
    [InlineData(0, DistanceUnit.Yards, "CALM")]
    [InlineData(-5, DistanceUnit.Metres, "CALM")]
    public void WindInKmhOrMph(int kmh, DistanceUnit unit, string text) => Assert.Equal(text, InfoStrip.WindText(kmh, unit));

    /// <summary>
    /// Id and InstanceId are the same, and the ball sits 10 m north of the golfer.
    /// </summary>
    static PlayerSnapshot Golfer(int id, Team team, float x, float z, bool visible = true, bool invisible = false, float yaw = 0f, bool ball = false) =>
        new() { Id = id, InstanceId = id, Pos = new Vector3(x, 0f, z), YawDeg = yaw, Team = team, Visible = visible, Invisible = invisible,
            HasBall = ball, Ball = new Vector3(x, 0f, z + 10f) };

    static MarkerState[] Others(PlayerTable table, OthersOptions options)
    {
        // 1000 px for 1000 m, centred on the followed point at the origin: on the map within 490 m.
        var state = new ViewState { Frame = new MapFrame { MetresAcross = 1000f, SizePx = new Vector2(1000f, 1000f) } };
        // AddOthers writes into state.Markers; only the first MarkerCount slots hold markers.
        ViewModel.AddOthers(state, table, in options, Vector3.zero);
        return state.Markers.Take(state.MarkerCount).ToArray();
    }

    [Fact]
    public void OtherGolfersAreFilteredByVisibilitySpectatingAndTeam()
    {
        var table = new PlayerTable();
        var golfers = new[]
        {
            Golfer(1, Team.Red, 0f, 40f, yaw: 30f, ball: true),
            Golfer(2, Team.Blue, 30f, 0f),
            Golfer(3, Team.Blue, 0f, -175f),
            Golfer(4, Team.Blue, 400f, 0f),
            Golfer(5, Team.Red, 5f, 5f, invisible: true),
            Golfer(6, Team.Red, 6f, 6f, visible: false),
            Golfer(7, Team.Red, 7f, 7f),               // spectated
            Golfer(8, Team.Red, 0f, 2000f),            // teammate off the map
            Golfer(9, Team.Blue, 0f, -2000f),          // opponent off the map
        };
        // Map up is world +z, and the followed point is the origin.
        table.Update(golfers, golfers.Length, 0f);
        var options = new OthersOptions { LocalTeam = Team.Red, ShowOthers = true, ShowOtherBalls = true, EdgePointers = true, SpectatedId = 7 };

        var all = Others(table, options);
        // Golfer 1 gives a teammate marker and then one for its ball; 2, 3 and 4 are opponents. 5
        // (invisible), 6 (not visible) and 7 (spectated) are dropped. Only the off-map teammate 8
        // is pinned to the rim, while the off-map opponent 9 is dropped.
        Assert.Equal(new[] { MarkerKind.Teammate, MarkerKind.OtherBall, MarkerKind.Opponent, MarkerKind.Opponent, MarkerKind.Opponent, MarkerKind.Teammate },
            all.Select(m => m.Kind).ToArray());
        // A yaw of 30 becomes a map rotation of -30.
        Assert.Equal((-30f, (byte)1, false), (all[0].RotationDeg, all[0].TeamColour, all[0].OnRim));
        Assert.Equal((byte)1, all[1].TeamColour);
        // Opponent alpha falls with distance: 1 at 30 m, 0.8 at 175 m and 0.6 at 400 m.
        Assert.Equal(new[] { 1f, 0.8f, 0.6f }, all.Skip(2).Take(3).Select(m => (float)System.Math.Round(m.Alpha, 3)).ToArray());
        Assert.True(all[5].OnRim);

        options.EdgePointers = false;
        // Without edge pointers the off-map teammate goes as well, which leaves only golfer 1.
        Assert.Single(Others(table, options), m => m.Kind == MarkerKind.Teammate);
        options.TeammatesOnly = true;
        Assert.DoesNotContain(Others(table, options), m => m.Kind == MarkerKind.Opponent);
        options.ShowOthers = false;
        Assert.Empty(Others(table, options));

        // Team.Player is everyone for themselves: never a teammate, even to another Team.Player golfer.
        var players = new[] { Golfer(10, Team.Player, 0f, 20f) };
        table.Update(players, 1, 0f);
        // The Team.Player golfer shows as an opponent even when LocalTeam is also Team.Player.
        Assert.Equal(MarkerKind.Opponent, Others(table, new OthersOptions { LocalTeam = Team.Player, ShowOthers = true }).Single().Kind);
    }
}
