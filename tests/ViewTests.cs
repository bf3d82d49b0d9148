// The minimap view and what it shows: markers, toggle key, other golfers, places, the aim line of
// a spectated golfer, the info strip and the team colours, each run through Plugin on a small level.
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Minimap.Tests;

/// <summary>
/// Each test runs its own Host session on the small level and reads the live view through
/// Host.View.
/// </summary>
public class ViewTests
{
    static MinimapView View => Host.View;

    /// <summary>
    /// Only the first MarkerCount slots are current.
    /// </summary>
    static MarkerState[] Markers(MarkerKind kind) => View.State.Markers.Take(View.State.MarkerCount).Where(m => m.Kind == kind).ToArray();

    /// <summary>
    /// The canvas group's alpha, which is Opacity times the game's HUD fade, or 0 while the map is
    /// hidden.
    /// </summary>
    static float Alpha => View.Canvas.GetComponent<CanvasGroup>().alpha;

    // The small hole with more level data put in before its end.
    static Level With(string json) => Host.Level(Host.SmallHole.Replace("\"frames\": 0", json + ", \"frames\": 0"));

    /// <summary>
    /// Map positions are compared within 0.05, and the message shows both points.
    /// </summary>
    static void Near(Vector2 expected, Vector2 actual) => Assert.True((expected - actual).magnitude < 0.05f, $"expected {expected}, got {actual}");

    [Fact]
    public void ViewIsMadeOnceFollowsYouTurnsWithTheCameraAndHidesWhilePausedOrDisabled()
    {
        // Sets the game's HUD fade to 0.5 for the alpha check below.
        Host.Start(With("\"hud\": { \"alpha\": 0.5 }"));
        Host.Run(3);
        var view = View;
        var f = view.State.Frame;
        // The map follows the local golfer at world (1, 1).
        Near(new Vector2(1f, 1f), view.State.FollowedWorld);
        // The local arrow sits at the horizontal centre, CentreOffsetY below the map's middle.
        Near(new Vector2(0f, -f.CentreOffsetY), Assert.Single(Markers(MarkerKind.LocalArrow)).MapPos);
        // The cup is 1 m west and 84 m north of you; north is up while the camera looks north.
        Near(new Vector2(-1f, 84f) * f.PixelsPerMetre - new Vector2(0f, f.CentreOffsetY), Assert.Single(Markers(MarkerKind.Flag)).MapPos);
        Assert.Single(Markers(MarkerKind.Tee));
        Assert.Single(Markers(MarkerKind.OwnBall));
        Assert.Equal(0.9f * 0.5f, Alpha, 3);   // Opacity times the game's HUD fade

        Host.Do("""{ "do": "camera", "module": "Orbit", "yaw": 90 }""");
        Host.Run(30);
        // Turning the camera keeps the same view object and exactly one canvas named Minimap.
        Assert.Same(view, View);
        Assert.Equal(1, Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None).Count(c => c.name == "Minimap"));
        // The map frame turns to the camera's yaw of 90, within half a degree.
        Assert.Equal(90f, View.State.Frame.YawDeg, 0.5f);
        Assert.Equal(-84f * f.PixelsPerMetre, Markers(MarkerKind.Flag)[0].MapPos.x, 1f);   // the cup now lies to the left

        Host.Do("""{ "do": "pause" }""");
        Host.Run(1);
        Assert.Equal(0f, Alpha);
        Host.Do("""{ "do": "unpause" }""");
        Host.Run(1);
        // Unpausing brings back 0.9 × 0.5 = 0.45.
        Assert.Equal(0.45f, Alpha, 3);
        // Turning off General.Enabled also brings the alpha to 0.
        Host.Do("""{ "do": "setting", "setting": "General.Enabled = false" }""");
        Host.Run(1);
        Assert.Equal(0f, Alpha);
        Host.Stop();
    }

    [Fact]
    public void ToggleKeyHidesAndShowsTheMap()
    {
        Host.Start(Host.Level(), "General.ToggleKey = M");
        Host.Run(2);
        Host.Do("""{ "do": "key", "key": "M" }""");
        Host.Run(1);
        Assert.True(View.Hidden);
        Assert.Equal(0f, Alpha);
        // A key-up comes between the presses, so the second key-down is a fresh press that shows
        // the map again.
        Host.Do("""{ "do": "key", "key": "M", "down": false }""");
        Host.Run(1);
        Host.Do("""{ "do": "key", "key": "M" }""");
        Host.Run(1);
        Assert.False(View.Hidden);
        Assert.True(Alpha > 0f);
        Host.Stop();
    }

    [Fact]
    public void OtherGolfersShowByTeamWithTheirBalls()
    {
        // A teammate off the map with a ball on it, an opponent near you with a ball, one far off,
        // and a smoke-bombed one.
        Host.Start(With("""
            "others": [
              { "position": [0, 300], "team": "Red", "ball": [2, 30] },
              { "position": [5, 10], "team": "Blue", "ball": [6, 12] },
              { "position": [-60, 100], "team": "Blue" },
              { "position": [10, 20], "team": "Blue", "invisible": true } ]
            """), "Markers.ShowOtherBalls = true");
        // The teammate 300 m north is off the map, so it is pinned to the rim and drawn in the
        // default red.
        Host.Run(3);
        var mate = Assert.Single(Markers(MarkerKind.Teammate));
        Assert.True(mate.OnRim);
        Assert.Equal(TeamColours.DefaultRed, MarkerLayer.ColourOf(mate));
        var opponents = Markers(MarkerKind.Opponent);
        // The smoke-bombed golfer is left out, which leaves two opponents.
        Assert.Equal(2, opponents.Length);
        // The opponent at (5, 10) is close enough for full alpha; the one at (-60, 100) is √(61² +
        // 99²) ≈ 116 m from the golfer at (1, 1).
        Assert.Equal(1f, opponents[0].Alpha);
        Assert.InRange(opponents[1].Alpha, 0.85f, 0.95f);   // 116 m away
        // Opponents are drawn in this neutral grey, not in their team's colour.
        Assert.Equal(new Color32(205, 205, 210, 255), MarkerLayer.ColourOf(opponents[0]));
        // One ball each for the red teammate and the near blue opponent, carrying team codes 1 and
        // 2.
        Assert.Equal(new byte[] { 1, 2 }, Markers(MarkerKind.OtherBall).Select(m => m.TeamColour).ToArray());

        Host.Do("""{ "do": "setting", "setting": "Markers.TeammatesOnly = true" }""");
        Host.Run(1);
        // TeammatesOnly also drops opponents' balls, leaving only the teammate's.
        Assert.Empty(Markers(MarkerKind.Opponent));
        Assert.Single(Markers(MarkerKind.Teammate));
        Assert.Single(Markers(MarkerKind.OtherBall));
        Host.Do("""{ "do": "setting", "setting": "Markers.ShowOtherBalls = false" }""");
        Host.Run(1);
        Assert.Empty(Markers(MarkerKind.OtherBall));
        Host.Stop();
    }

    [Fact]
    public void ItemBoxesCheckpointsAndJumpPadsShowAndLeaveWithTheirObjects()
    {
        Host.Start(With("""
            "itemSpawners": [ { "position": [5, 20], "visual": 2 }, { "position": [-5, 20], "hasBox": false, "fill": 0.5 } ],
            "checkpoints": [ { "position": [0, 30], "lit": true }, { "position": [3, 30] } ],
            "jumpPads": [ { "position": [-10, 40], "yaw": 90 }, { "position": [10, 40], "pitch": 85 } ]
            """));
        Host.Run(3);
        // Sorted by alpha: the spawner without a box, at fill 0.5, shows at 0.45; the boxed one is
        // at full alpha, with variant 2 from its visual.
        var boxes = Markers(MarkerKind.ItemBox).OrderBy(m => m.Alpha).ToArray();
        Assert.Equal(2, boxes.Length);
        Assert.Equal(0.45f, boxes[0].Alpha, 3);   // refilling, half full
        Assert.Equal((1f, (byte)2), (boxes[1].Alpha, boxes[1].Variant));
        // The lit checkpoint is the active kind; the unlit one shows at alpha 0.7.
        Assert.Single(Markers(MarkerKind.CheckpointActive));
        Assert.Equal(0.7f, Assert.Single(Markers(MarkerKind.Checkpoint)).Alpha);
        // A yaw of 90 gives a rotation of -90; the pad pitched at 85 gets the upward kind.
        Assert.Equal(-90f, Assert.Single(Markers(MarkerKind.JumpPad)).RotationDeg, 0.1f);
        Assert.Single(Markers(MarkerKind.JumpPadUp));

        // Destroying the spawner without a box removes its marker, leaving the boxed one at full
        // alpha.
        Object.Destroy(Object.FindObjectsByType<ItemSpawner>(FindObjectsSortMode.None).First(s => !s.NetworkhasItemBox).gameObject);
        Host.Run(2);
        Assert.Equal(1f, Assert.Single(Markers(MarkerKind.ItemBox)).Alpha);
        Host.Stop();
    }

    [Fact]
    public void SpectatedGolfersAimLineShowsWhileTheyAim()
    {
        Host.Start(With("""
            "others": [ { "position": [20, 40], "team": "Red", "ball": [21, 42] } ]
            """), "ShotRange.ShowRibbon = true");
        Host.Do("""{ "do": "spectate", "golfer": 1 }""");
        Host.Run(2);
        // Spectating moves the followed point to the spectated golfer.
        Near(new Vector2(20f, 40f), View.State.FollowedWorld);
        var mesh = Object.FindAnyObjectByType<RibbonGraphic>().LastMesh;
        // The aim line's core is white at alpha 210, which does not appear while golfer 1 is not
        // aiming.
        var aimCore = new Color32(255, 255, 255, 210);
        Assert.DoesNotContain(aimCore, mesh.Colors);

        Host.Do("""{ "do": "aim", "golfer": 1 }""");
        Host.Run(2);
        // Only the first currentVertCount vertices belong to the current mesh.
        var core = Enumerable.Range(0, mesh.currentVertCount).Where(i => mesh.Colors[i].Equals(aimCore)).Select(i => (Vector2)mesh.Positions[i]).ToArray();
        Assert.NotEmpty(core);
        // The dashes run from the ball straight up the map (the golfer and the camera face north).
        var ball = View.State.Frame.WorldToMap(new Vector2(21f, 42f));
        // The dashes start within 3 of the ball's map point and stay within 3 of it horizontally.
        Assert.True(core.Min(p => (p - ball).magnitude) < 3f);
        Assert.All(core, p => Assert.InRange(p.x - ball.x, -3f, 3f));

        Host.Do("""{ "do": "stopAim", "golfer": 1 }""");
        Host.Run(2);
        // Once that golfer stops aiming, the core colour leaves the mesh.
        Assert.DoesNotContain(aimCore, mesh.Colors);
        Host.Stop();
    }

    // A strip cell's text from whichever label is live, or null while the cell is hidden.
    static string Cell(string name)
    {
        // true includes inactive children, so a hidden cell can still be found by name.
        var cell = View.Frame.GetComponentsInChildren<RectTransform>(true).First(r => r.name == name);
        if (!cell.gameObject.activeInHierarchy) return null;
        var tmp = cell.GetComponentInChildren<TextMeshProUGUI>();
        // Uses the TextMeshPro label when there is one and falls back to the legacy Text.
        return tmp != null ? tmp.text : cell.GetComponentInChildren<Text>().text;
    }

    [Fact]
    public void InfoStripShowsPinWindAndCarryInTheGamesStyleAndChosenUnits()
    {
        Host.Start(With("\"wind\": { \"direction\": 90, \"speed\": 20 }"));
        Host.Run(8);
        // The cup is about 84 m from the tee position; 84 / 0.9144 ≈ 91.9, which shows as 92 yd
        // after the unit change below.
        Assert.Equal("PIN 84 m", Cell("Pin"));
        Assert.Equal("20 km/h", Cell("Wind"));
        // No carry figure shows before aiming.
        Assert.Null(Cell("Carry"));
        // The game's HUD font and wind badge colour.
        Assert.Equal("HudFont", View.Frame.GetComponentsInChildren<TextMeshProUGUI>().First(t => t.text.StartsWith("PIN")).font.name);
        var badge = View.Frame.GetComponentsInChildren<RectTransform>().First(r => r.name == "WindBadge");
        Assert.Equal(new Color32(40, 150, 90, 255), (Color32)badge.GetComponentInChildren<Image>().color);

        Host.Do("""{ "do": "aim" }""");
        Host.Do("""{ "do": "power", "power": 0.5 }""");
        // The carry cell appears once a power has been set during aim.
        Host.RunUntil(() => Cell("Carry") != null);
        Assert.Matches(@"^CARRY \d+ m$", Cell("Carry"));

        Host.Do("""{ "do": "setting", "setting": "InfoStrip.Units = Yards" }""");
        Host.Run(1);
        Assert.Equal("PIN 92 yd", Cell("Pin"));
        // 20 km/h is about 12.4 mph, shown as 12.
        Assert.Equal("12 mph", Cell("Wind"));
        Assert.Matches(@"^CARRY \d+ yd$", Cell("Carry"));
        Host.Stop();
    }

    [Fact]
    public void TeamColourSettingColoursTheRedTeammateAndFallsBackWithAWarning()
    {
        Host.Start(With("""
            "others": [ { "position": [5, 10], "team": "Red" } ]
            """), "Markers.RedTeamColour = #112233");
        Host.Run(3);
        Color32 MateColour()
        {
            // Markers and their Images share a slot index, and each Image is named "Marker" plus
            // that slot.
            int slot = System.Array.FindIndex(View.State.Markers, 0, View.State.MarkerCount, m => m.Kind == MarkerKind.Teammate);
            return View.Content.GetComponentsInChildren<Image>().First(i => i.name == "Marker" + slot).color;
        }
        // #112233 reads as 0x11, 0x22, 0x33, which is 17, 34, 51.
        Assert.Equal(new Color32(17, 34, 51, 255), MateColour());

        Host.Do("""{ "do": "setting", "setting": "Markers.RedTeamColour = nothex" }""");
        Host.Run(1);
        // Bad text logs a warning naming the setting and puts the default red back.
        Assert.True(Host.Logged("RedTeamColour 'nothex' is not a hex colour"));
        Assert.Equal(TeamColours.DefaultRed, MateColour());
        Host.Stop();
    }
}
