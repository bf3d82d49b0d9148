/*
 * Checks the full map end to end and in its parts. One hosted run on the small hole holds C to
 * open the map, then checks the fit and the right-hand placement. It then shows that the wheel and
 * stick zoom the map instead of changing swing pitch or turning the camera, that both reach the
 * game again once the map closes, and that the gamepad's LeftStick button toggles it in Toggle
 * mode. The other tests call FullMap.Fit, FullMap.PanelRect, FullMapInput and FullMapZoom directly
 * with chosen numbers and check the results.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Minimap.Tests;

// Job 12 (the full map), and the rules under it.
public class FullMapTests
{
    [Fact]
    public void FullMapByKeyOrButtonIsFittedZoomedPlacedAndPausesPitchAndLook()
    {
        Host.Start(Host.Level(), "General.FullMapPosition = Right");
        Host.RunUntil(() => Host.View != null && HoleContext.Hole != null);
        var view = Host.View;
        var golfer = GameManager.LocalPlayerAsGolfer;
        var camera = CameraModuleController.Instance.orbit;
        Host.Do("""{"do":"aim"}""");   // the wheel now changes the swing pitch
        // With no up event the key stays down until the release further on, so everything up to
        // there runs with the map held open.
        Host.Do("""{"do":"key","key":"C"}""");
        Host.Run(1);

        // Fitted: the tee straight below the cup, the whole hole inside the panel, on the right.
        var fit = view.FullMap.Value;
        var frame = view.State.Frame;
        // The tee (0, 2) and cup (0, 85) come from the level, and the two further points are
        // corners of its bounds loop, which the fit must also keep inside the panel.
        Vector2 tee = frame.WorldToMap(new Vector2(0f, 2f)), cup = frame.WorldToMap(new Vector2(0f, 85f));
        Assert.True(Mathf.Abs(tee.x - cup.x) < 0.01f && tee.y < cup.y);
        foreach (var p in new[] { tee, cup, frame.WorldToMap(new Vector2(-35f, 95f)), frame.WorldToMap(new Vector2(30f, -15f)) })
            Assert.True(Mathf.Abs(p.x) <= fit.PanelSize.x / 2f && Mathf.Abs(p.y) <= fit.PanelSize.y / 2f, p.ToString());
        // On the right, the panel ends 2% short of the canvas's right edge and is centred
        // vertically: x = 1920 × 0.98 − width, y = (1080 − height) / 2.
        Near(new Vector2(1920f * 0.98f - fit.PanelSize.x, (1080f - fit.PanelSize.y) / 2f), view.Frame.anchoredPosition);
        Near(fit.PanelSize, view.Frame.sizeDelta);

        // 120 of scroll is one notch, and one notch zooms the map by 1.25, so the width shrinks to
        // fit / 1.25 while the pitch stays where aiming left it.
        Host.Do("""{"do":"wheel","scroll":[0,120]}""");
        Host.Run(1);
        Assert.Equal(20f, golfer.SwingPitch);
        Assert.Equal(fit.MetresAcross / 1.25f, view.FullMap.Value.MetresAcross, 3);
        Host.Do("""{"do":"stick","value":[1,1]}""");
        Host.Run(1);   // the stick's first frame tells the game a gamepad is in use
        float yaw = camera.Yaw, across = view.FullMap.Value.MetresAcross;
        // Over 20 frames (1/3 s) the camera keeps its yaw while the map zooms in. If the stick
        // counts as full deflection at the 1.5 doublings a second checked below, that is half a
        // doubling, about 0.71 of the width, under the 0.8 bound.
        Host.Run(20);
        Assert.Equal(yaw, camera.Yaw);
        Assert.True(view.FullMap.Value.MetresAcross < across * 0.8f);

        Host.Do("""{"do":"key","key":"C","down":false}""");
        Host.Run(1);
        Assert.Null(view.FullMap);
        // Closed, the frame is back at the default anchor: 1920 × 0.02 = 38.4 and 1080 × 0.32 =
        // 345.6.
        Near(new Vector2(1920f * 0.02f, 1080f * 0.32f), view.Frame.anchoredPosition);   // back in its corner
        Host.Do("""{"do":"wheel","scroll":[0,120]}""");
        // Now the same notch moves the pitch from 20 to 22, and the stick, still held at (1, 1),
        // turns the camera.
        Host.Run(2);
        Assert.Equal(22f, golfer.SwingPitch);
        Assert.NotEqual(yaw, camera.Yaw);

        // Toggle by the gamepad button: a press opens it, the next one closes it.
        Host.Do("""{"do":"stick","value":[0,0]}""");
        // The stick was put back to rest first, so it neither zooms nor turns during the presses
        // that follow.
        Host.Do("""{"do":"setting","setting":"General.FullMapMode = Toggle"}""");
        foreach (var open in new[] { true, false })
        {
            // Each pass holds the gamepad's LeftStick button for one frame, releases it and leaves
            // three frames; the first pass opens the map and the second closes it.
            Host.Do("""{"do":"pad","pad":"LeftStick"}""");
            Host.Run(1);
            Host.Do("""{"do":"pad","pad":"LeftStick","down":false}""");
            Host.Run(3);
            Assert.Equal(open, view.FullMap.HasValue);
        }
        Host.Stop();
    }

    /// <summary>
    /// Compares two vectors by the distance between them, within 0.01, and puts both values in the
    /// failure message.
    /// </summary>
    static void Near(Vector2 want, Vector2 got) => Assert.True((want - got).magnitude < 0.01f, $"{want} != {got}");

    /// <summary>
    /// The canvas size given to Fit and PanelRect, the same 1920 x 1080 the hosted run is checked
    /// against.
    /// </summary>
    static readonly Vector2 Canvas = new(1920f, 1080f);

    /// <summary>
    /// Cases: the cup diagonally ahead (yaw 45), the cup to the side with no hole shape (yaw −90),
    /// so only the tee, the cup and the extra rect must fit, and a cup within 1 m of the tee, where
    /// no turn is made.
    /// </summary>
    [Theory]
    [InlineData(0f, 0f, 100f, 100f, 45f, true)]
    [InlineData(0f, 0f, -60f, 0f, -90f, false)]    // on its side
    [InlineData(0f, 0f, 0.5f, 0.5f, 0f, true)]     // a tee within 1 m leaves it unturned
    public void FitTurnsTeeBelowCupAndKeepsTheHoleInThePanel(float tx, float tz, float cx, float cz, float yawDeg, bool withShape)
    {
        var shape = new List<Vector2> { new(-20, -10), new(130, 20), new(110, 120), new(-30, 90) };
        Vector2 tee = new(tx, tz), cup = new(cx, cz);
        var polygons = withShape ? new List<IReadOnlyList<Vector2>> { shape } : null;
        // The rect (-70, -5, 10, 10) is one more area to keep in view; with no polygons its
        // corners (-70, -5) and (-60, 5) are among the points checked below.
        var fit = FullMap.Fit(tee, cup, polygons, new Rect(-70, -5, 10, 10), Canvas);
        Assert.Equal(yawDeg, fit.YawDeg, 3);
        // A MapFrame built from the fit maps world points to panel pixels around the panel's
        // centre, so a point is in view when both coordinates are within half the panel size.
        var frame = new MapFrame { CentreWorld = fit.CentreWorld, YawDeg = fit.YawDeg, MetresAcross = fit.MetresAcross, SizePx = fit.PanelSize };
        Vector2 t = frame.WorldToMap(tee), c = frame.WorldToMap(cup);
        // With yaw 0 the tee is not turned below the cup, so this check applies only to turned
        // fits.
        if (yawDeg != 0f) Assert.True(Mathf.Abs(t.x - c.x) < 0.01f && t.y < c.y);
        var points = new List<Vector2> { tee, cup };
        points.AddRange(withShape ? shape : new List<Vector2> { new(-70, -5), new(-60, 5) });
        foreach (var p in points)
        {
            var m = frame.WorldToMap(p);
            Assert.True(Mathf.Abs(m.x) < fit.PanelSize.x / 2f && Mathf.Abs(m.y) < fit.PanelSize.y / 2f, p + " -> " + m);
        }
        // However close the points are, the fit is at least 20 m across.
        Assert.True(fit.MetresAcross >= 20f);
        // The panel is at most 88% of the canvas height (950.4) and 92% of its width (1766.4), and
        // the next assertion has it reach one of these two limits.
        Assert.True(fit.PanelSize.y <= 0.88f * Canvas.y + 0.01f && fit.PanelSize.x <= 0.92f * Canvas.x + 0.01f);
        Assert.True(Mathf.Abs(fit.PanelSize.y - 0.88f * Canvas.y) < 0.01f || Mathf.Abs(fit.PanelSize.x - 0.92f * Canvas.x) < 0.01f);
    }

    [Theory]
    [InlineData((int)FullMapPosition.Left, 800f, 38.4f)]
    [InlineData((int)FullMapPosition.Centre, 800f, 560f)]
    [InlineData((int)FullMapPosition.Right, 800f, 1081.6f)]
    [InlineData((int)FullMapPosition.Right, 2000f, 0f)]   // wider than the canvas: at its left edge
    public void PanelRectPlacesThePanelByPosition(int position, float width, float x)
    {
        // A height of 900 on a 1080 canvas puts y at (1080 − 900) / 2 = 90 for every position. x
        // is 1920 × 0.02 = 38.4 on the left, (1920 − 800) / 2 = 560 in the centre and 1920 × 0.98
        // − 800 = 1081.6 on the right; a 2000-wide panel would start left of 0 and is held at 0.
        var r = FullMap.PanelRect(new Vector2(width, 900f), Canvas, (FullMapPosition)position);
        Assert.Equal(x, r.x, 2);
        Assert.Equal(90f, r.y, 2);
        Assert.Equal(new Vector2(width, 900f), r.size);
    }

    [Fact]
    public void FullMapInputHoldsOrToggles()
    {
        // In Hold mode the map is open while the control is down and closed once it is up. The
        // second and third arguments follow the control as held and as pressed this frame, and the
        // last is the mode.
        var hold = new FullMapInput();
        Assert.True(hold.Update(true, true, true, FullMapMode.Hold));
        Assert.True(hold.Update(true, true, false, FullMapMode.Hold));
        Assert.False(hold.Update(true, false, false, FullMapMode.Hold));

        var toggle = new FullMapInput();
        // In Toggle mode only a fresh press changes the state, so the release keeps the map open
        // and the next two presses close it and open it again.
        Assert.True(toggle.Update(true, true, true, FullMapMode.Toggle));
        Assert.True(toggle.Update(true, false, false, FullMapMode.Toggle));
        Assert.False(toggle.Update(true, true, true, FullMapMode.Toggle));
        Assert.True(toggle.Update(true, true, true, FullMapMode.Toggle));
        Assert.False(toggle.Update(false, true, false, FullMapMode.Toggle));   // not allowed: closes
        Assert.False(toggle.Update(true, true, false, FullMapMode.Toggle));    // and waits for a fresh press
    }

    [Fact]
    public void FullMapZoomStepsByNotchAndStickWithinItsLimits()
    {
        // 120 of scroll makes a notch; a fraction still counts as one notch in its direction, and
        // zero gives none.
        Assert.Equal((2f, 1f, -1f, 0f), (FullMapZoom.Notches(240f), FullMapZoom.Notches(30f), FullMapZoom.Notches(-5f), FullMapZoom.Notches(0f)));
        var zoom = new FullMapZoom();
        // Two notches at 1.25 each: 1.25² = 1.5625.
        zoom.Update(true, 2f, 0f, 0.1f, 200f);
        Assert.Equal(1.5625f, zoom.Zoom, 4);
        zoom.Update(true, 0f, 0.15f, 1f, 200f);   // inside the dead zone
        Assert.Equal(1.5625f, zoom.Zoom, 4);
        // Full deflection for 0.5 s is 0.75 doublings, so the zoom becomes 1.5625 × 2^0.75.
        zoom.Update(true, 0f, 1f, 0.5f, 200f);    // 1.5 doublings a second
        Assert.Equal(1.5625f * Mathf.Pow(2f, 0.75f), zoom.Zoom, 4);
        // Twenty notches would be 1.25^20; the zoom stops at 5, where the 200 m fit is 40 m
        // across.
        zoom.Update(true, 20f, 0f, 0.1f, 200f);
        Assert.Equal(5f, zoom.Zoom, 4);           // 200 m fits at most 5x
        // Forty notches out fall back to 1, which is the fit itself.
        zoom.Update(true, -40f, 0f, 0.1f, 200f);
        Assert.Equal(1f, zoom.Zoom);
        zoom.Update(true, 3f, 0f, 0.1f, 200f);
        // Closing drops the zoom the three notches gave, so the next opening starts again from 1.
        zoom.Update(false, 0f, 0f, 0.1f, 200f);
        zoom.Update(true, 0f, 0f, 0.1f, 200f);    // reopened: starts from 1
        Assert.Equal(1f, zoom.Zoom);
        zoom.Update(true, 5f, 0f, 0.1f, 30f);     // a small fit cannot zoom
        Assert.Equal(1f, zoom.Zoom);

        // Here 200 m spans the 800 px height, so the 400 px width is 100 m and the fit covers x
        // −50 to 50 and y −100 to 100.
        var fit = new FullMapView { CentreWorld = Vector2.zero, MetresAcross = 200f, PanelSize = new Vector2(400f, 800f) };
        // At zoom 2 the view is 100 m tall and 50 m wide, so its centre may move at most 25 m
        // sideways and 50 m up or down: x 500 clamps to 25 while y 10 stays.
        var z = FullMap.Zoomed(fit, 2f, new Vector2(500f, 10f));   // focus far right: clamped inside the fit
        Assert.Equal((100f, 25f, 10f), (z.MetresAcross, z.CentreWorld.x, z.CentreWorld.y));
        // At zoom 1 the fit comes back unchanged, whatever the focus.
        Assert.Equal(fit, FullMap.Zoomed(fit, 1f, new Vector2(500f, 10f)));
    }
}
