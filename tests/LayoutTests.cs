/*
 * Checks the minimap's layout editing. Helpers turn key, mouse and wheel input into level-script
 * events and run frames between changes, so pressed-this-frame checks see each change. The hosted
 * tests open the editor with F7 and check several things: that game input pauses, that drags move
 * and resize the frame on the 1% grid, that leaving writes the settings to the .cfg file, and that
 * a reset, from the menu or the ResetLayout setting, puts the defaults back. LayoutMath is checked
 * alone on a 1920 x 1080 screen. A theory takes members out of GameAccess's needs to show that
 * each missing member turns off only its own feature.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Minimap.Tests;

public class LayoutTests
{
    static readonly Vector2 Screen = new(1920f, 1080f);

    // Input as the level script gives it, applied before the next frame.
    internal static void Key(string key, bool down) => Host.Do($"{{\"do\":\"key\",\"key\":\"{key}\",\"down\":{(down ? "true" : "false")}}}");
    /// <summary>
    /// One frame down and one up, so the key reads as pressed for exactly one frame and F7 toggles
    /// the editor once.
    /// </summary>
    internal static void Tap(string key) { Key(key, true); Host.Run(1); Key(key, false); Host.Run(1); }
    static void MouseAt(int x, int y) => Host.Do($"{{\"do\":\"mouse\",\"at\":[{x},{y}]}}");
    /// <summary>
    /// Button numbers are 0 left, 1 right and 2 middle, as the input host takes them.
    /// </summary>
    static void Button(int button, bool down) => Host.Do($"{{\"do\":\"mouseButton\",\"button\":{button},\"down\":{(down ? "true" : "false")}}}");

    /// <summary>
    /// Three frames: press at the start point, move there with the button still held, then release.
    /// </summary>
    static void Drag(int x0, int y0, int x1, int y1)
    {
        MouseAt(x0, y0); Button(0, true); Host.Run(1);
        MouseAt(x1, y1); Host.Run(1);
        Button(0, false); Host.Run(1);
    }

    /// <summary>
    /// Sets the cursor, then holds the button for one frame and releases it for one.
    /// </summary>
    static void Click(int button, int x, int y) { MouseAt(x, y); Button(button, true); Host.Run(1); Button(button, false); Host.Run(1); }

    internal static PlayerMovement Golfer() => GameManager.LocalPlayerInfo.Movement;
    /// <summary>
    /// Paused is the game's menu input mode, which the editor switches on to hold game input.
    /// </summary>
    internal static bool InputPaused() => InputManager.CurrentModeMask.HasMode(InputMode.Paused);

    // The minimap's frame on its canvas.
    static RectTransform Frame() => UnityEngine.Object.FindObjectsByType<RectTransform>(FindObjectsSortMode.None)
        .Single(r => r.name == "Frame" && r.parent != null && r.parent.name == "Minimap");

    /// <summary>
    /// Reads a setting as written to the .cfg file, from its single "key = value" line; a key that
    /// is missing or written twice makes Single throw.
    /// </summary>
    static float Saved(string key) => float.Parse(File.ReadAllLines(Settings.File.ConfigFilePath)
        .Single(l => l.StartsWith(key + " = "))[(key.Length + 3)..], System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The 0.001 tolerance serves settings in 0–1 and percent as well as pixel positions.
    /// </summary>
    static void Near(float expected, float actual) => Assert.True(Math.Abs(expected - actual) < 1e-3f, $"expected {expected}, got {actual}");
    static void Near(Vector2 expected, Vector2 actual) { Near(expected.x, actual.x); Near(expected.y, actual.y); }

    [Fact]
    public void EditorMovesResizesSnapsZoomsResetsAndPausesGameInput()
    {
        Host.Start(Host.Level());
        Host.Run(2);
        Tap("F7");
        Assert.True(LayoutEditor.Active);
        Assert.True(InputPaused());
        Assert.True(CursorManager.Instance.forceUnlocked);
        // W held for a frame while editing must not reach the golfer.
        Key("W", true); Host.Run(1); Key("W", false);
        Assert.Equal(Vector2.zero, Golfer().rawMoveVector2d);

        // The frame starts at (38.4, 345.6), 316.8 x 237.6. A drag of (200, 100) on the body gives
        // (0.1242, 0.4126), settled on the 1% grid.
        Drag(100, 400, 300, 500);
        // 0.02 + 200/1920 and 0.32 + 100/1080, rounded to the grid. The mouse's y grows upward, so
        // dragging up raises the anchor.
        Near(0.12f, Settings.AnchorX.Value);
        Near(0.41f, Settings.AnchorY.Value);
        // The corner is now at (547.2, 680.4); 54 up on 1080 is 5% more.
        Drag(547, 680, 547, 734);
        // The corner is (0.12 × 1920, 0.41 × 1080) plus the 316.8 × 237.6 size. Dragging it up by
        // 54 adds 54/1080 = 5% to the height, from 22% to 27%, while the position stays at (230.4,
        // 442.8).
        Near(27f, Settings.HeightPercent.Value);
        Near(new Vector2(230.4f, 442.8f), Frame().anchoredPosition);
        // 27% of 1080 is 291.6 tall, widened by the 4:3 aspect.
        Near(new Vector2(27f * 10.8f * 1.3333f, 27f * 10.8f), Frame().sizeDelta);
        // One wheel step up with the cursor over the frame changes the zoom setting while editing.
        MouseAt(300, 500); Host.Do("""{"do":"wheel","scroll":[0,1]}"""); Host.Run(1);
        Near(128f, Settings.ZoomMeters.Value);

        // Leaving gives input and the cursor back and writes all three settings to the .cfg file,
        // where Saved reads them.
        Tap("F7");
        Assert.False(LayoutEditor.Active);
        Assert.False(InputPaused());
        Assert.False(CursorManager.Instance.forceUnlocked);
        Near(0.12f, Saved("AnchorX"));
        Near(0.41f, Saved("AnchorY"));
        Near(27f, Saved("HeightPercent"));

        // Right-click opens the reset menu at the cursor; a click on it puts the default back.
        Tap("F7");
        // The right-click at (300, 500) is on the frame and opens the menu there; the left click
        // 10 to the right and 10 lower lands on its entry.
        Click(1, 300, 500);
        Click(0, 310, 490);
        Near(new Vector2(0.02f, 0.32f), new Vector2(Settings.AnchorX.Value, Settings.AnchorY.Value));
        Near(22f, Settings.HeightPercent.Value);
        Host.Stop();
    }

    [Fact]
    public void ResetLayoutPutsTheDefaultPlaceBackAndTurnsItselfOff()
    {
        // Starts from a saved layout: the anchor (0.5, 0.6) puts the frame at (960, 648).
        Host.Start(Host.Level(), "Layout.AnchorX = 0.5", "Layout.AnchorY = 0.6", "Layout.HeightPercent = 40");
        Host.Run(2);
        Near(new Vector2(960f, 648f), Frame().anchoredPosition);
        // Sets it as the level script does, like a change made in the config.
        Host.Do("""{"do":"setting","setting":"Layout.ResetLayout = true"}""");
        Host.Run(1);
        Near(new Vector2(0.02f, 0.32f), new Vector2(Settings.AnchorX.Value, Settings.AnchorY.Value));
        Near(22f, Settings.HeightPercent.Value);
        // The trigger turns itself back off, and that is written to the file too.
        Assert.False(Settings.ResetLayout.Value);
        Assert.Contains("ResetLayout = false", File.ReadAllLines(Settings.File.ConfigFilePath));
        // The frame takes the restored layout one frame later: (38.4, 345.6), 237.6 tall and 4:3
        // wide.
        Host.Run(1);
        Near(new Vector2(38.4f, 345.6f), Frame().anchoredPosition);
        Near(new Vector2(237.6f * 1.3333f, 237.6f), Frame().sizeDelta);
        Host.Stop();
    }

    [Fact]
    public void LayoutMathSizesClampsDragsSnapsAndResizes()
    {
        // Height 10-60% of the screen, the width from the aspect, capped at the screen's width.
        Near(new Vector2(356.4f, 237.6f), LayoutMath.Size(22f, 1.5f, Screen));
        // 22% of 1080 gives 237.6, and aspect 1.5 gives 356.4; here 80% is held at 60% (648), and
        // next 5% at 10% (108).
        Near(648f, LayoutMath.Size(80f, 1f, Screen).y);
        Near(108f, LayoutMath.Size(5f, 1f, Screen).y);
        // On a 400-wide screen, 22% would be 475.2 wide, so the width is capped at 400 and the
        // height follows the aspect 2 down to 200.
        Near(new Vector2(400f, 200f), LayoutMath.Size(22f, 2f, new Vector2(400f, 1080f)));
        // The whole rect stays on screen.
        Near(new Vector2(1563.6f, 842.4f), LayoutMath.ToScreen(new Vector2(0.9f, 0.9f), 22f, 1.5f, Screen).position);
        // At (0.9, 0.9) the rect would leave the screen, so it is held at 1920 − 356.4 = 1563.6
        // and 1080 − 237.6 = 842.4. Here a drag of (192, −108) moves the anchor by (0.1, −0.1).
        Near(new Vector2(0.12f, 0.22f), LayoutMath.Drag(new Vector2(0.02f, 0.32f), new Vector2(192f, -108f), 22f, 1.5f, Screen));
        // A drag far past the corner stops where the rect touches the right and bottom edges.
        Near(new Vector2(1f - 356.4f / 1920f, 0f), LayoutMath.Drag(new Vector2(0.8f, 0.1f), new Vector2(1000f, -1000f), 22f, 1.5f, Screen));
        // Within 12 units of an edge it settles flush against it, elsewhere on the 1% grid.
        Near(new Vector2(0f, 0.5f), SnapAt(12f / 1920f, 0.5f));
        // At 13 units the edge is too far, so x rounds on the grid to 0.01 and y 0.456 to 0.46.
        Near(new Vector2(0.01f, 0.46f), SnapAt(13f / 1920f, 0.456f));
        // 12 units from the right and top edges settles flush there: x at 1 − 356.4/1920, and y at
        // (1080 − 237.6) / 1080 = 0.78.
        Near(new Vector2(1f - 356.4f / 1920f, 0.78f), SnapAt((1920f - 12f - 356.4f) / 1920f, (1080f - 12f - 237.6f) / 1080f));
        // 0.0105 of 1080 is 11.34 units from the bottom, so y goes flush to 0 while x 0.123 rounds
        // to 0.12.
        Near(new Vector2(0.12f, 0f), SnapAt(0.123f, 0.0105f));
        // Resizing by a drag, clamped to 10-60%.
        Near(27f, LayoutMath.Resize(22f, 54f, Screen));
        Near(60f, LayoutMath.Resize(50f, 500f, Screen));
        Near(10f, LayoutMath.Resize(22f, -500f, Screen));
    }

    /// <summary>
    /// Gives Snap the anchor together with the rect ToScreen makes of it at 22% and aspect 1.5.
    /// </summary>
    static Vector2 SnapAt(float x, float y) =>
        LayoutMath.Snap(new Vector2(x, y), LayoutMath.ToScreen(new Vector2(x, y), 22f, 1.5f, Screen), Screen);

    // Without the menu input mode the PlayerInput.Update gate holds the golfer; without either,
    // the golfer moves and a warning says so. A missing need turns off only its own feature.
    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    [InlineData(true, true)]
    public void EditingPausesInputByMenuModeElseByTheGate(bool menuMissing, bool gateMissing)
    {
        // Needs is the array GameAccess reads, so writing into it changes what Host.Start looks
        // for; the clone keeps the originals to write back.
        var needs = GameAccess.Needs;
        var kept = (GameAccess.Need[])needs.Clone();
        try
        {
            // The menu need is the InputManager.EnableMode method and the gate need the
            // moveVector2d field, each found by the member it names.
            int menu = Array.FindIndex(needs, n => n.Type == "InputManager" && n.Member == "EnableMode");
            int gate = Array.FindIndex(needs, n => n.Member == "moveVector2d");
            // A method name the game lacks, kept under the same feature, makes this need missing.
            if (menuMissing) needs[menu] = new GameAccess.Need("InputManager", "EnablePausedMode", GameAccess.Kind.Method, needs[menu].Feature);
            // An instance field asked for as a static one does not count as found.
            if (gateMissing) needs[gate] = new GameAccess.Need(needs[gate].Type, needs[gate].Member, GameAccess.Kind.StaticField, needs[gate].Feature, needs[gate].FieldType);
            Host.Start(Host.Level());
            // Each replaced need counts once as missing.
            Assert.Equal((menuMissing ? 1 : 0) + (gateMissing ? 1 : 0), GameAccess.Missing.Count);
            // The warning names the member as asked for and the feature it turns off.
            Assert.Equal(menuMissing, Host.Logged("Not found in this version of the game: InputManager.EnablePausedMode (turns off the pausing game input with the game's menu input mode"));
            Assert.Equal(gateMissing, Host.Logged("Not found in this version of the game: PlayerMovement.moveVector2d (turns off the skipping the game's player input"));
            Assert.Equal(!menuMissing, GameAccess.FeatureWorks(GameAccess.MenuInputFeature));
            Assert.Equal(!gateMissing, GameAccess.FeatureWorks(GameAccess.InputBlockFeature));
            // Features with no missing need keep working.
            Assert.True(GameAccess.FeatureWorks(GameAccess.MapFeature) && GameAccess.FeatureWorks(GameAccess.LayoutFeature));
            var update = HarmonyLib.AccessTools.Method(typeof(PlayerInput), "Update");
            // The PlayerInput.Update patch is registered under the plug-in's Guid only while the
            // gate's field is found.
            Assert.Equal(!gateMissing, HarmonyLib.Harmony.GetPatchInfo(update)?.Owners.Contains(Plugin.Guid) == true);

            Host.Run(2);
            Tap("F7");
            Key("W", true); Host.Run(1); Key("W", false);
            Assert.True(LayoutEditor.Active);
            // The menu mode pauses input only when its method was found.
            Assert.Equal(!menuMissing, InputPaused());
            // The golfer moves, and the warning is logged, only when neither way of holding input
            // is left.
            Assert.Equal(menuMissing && gateMissing, Golfer().rawMoveVector2d != Vector2.zero);
            Assert.Equal(menuMissing && gateMissing, Host.Logged("Game input is not paused while editing the layout"));
        }
        finally
        {
            // Writes the originals back into the same array, and Init runs again, so later tests
            // start from the original needs.
            kept.CopyTo(needs, 0);
            Host.Stop();
            GameAccess.Init();
        }
    }

    // Editing takes the game's menu input mode only when it was off, and gives back only what it took.
    [Fact]
    public void LeavingEditingKeepsAMenuModeTheGameHadOn()
    {
        Host.Start(Host.Level());
        Host.Run(2);
        // The game has its menu mode on before editing, so the editor finds it on and takes
        // nothing.
        InputManager.EnableMode(InputMode.Paused);
        Tap("F7");
        Tap("F7");
        Assert.False(LayoutEditor.Active);
        // Leaving gave nothing back, so the mode the game set stays on.
        Assert.True(InputPaused());
        Host.Stop();
    }
}
