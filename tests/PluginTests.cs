/*
 * Checks the plug-in's shell: settings read and written, which game methods it patches, timing
 * reports, turning off a failing step along with its cleanup, unloading, key names, and the
 * GuardedStep and Hitches helpers on their own. Faults and slow steps come from Harmony prefixes
 * under a separate owner, switched by two static fields and removed in finally blocks so no later
 * test meets them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Xunit;

namespace Minimap.Tests;

public class PluginTests
{
    /// <summary>
    /// Owner of the tests' own patches, so UnpatchAll removes these and leaves the plug-in's alone.
    /// </summary>
    const string TestOwner = "minimap.tests.faults";
    /// <summary>
    /// Which prefix throws: "editor" or "view"; null for neither.
    /// </summary>
    static string _fault;
    /// <summary>
    /// While set, the toggle key step sleeps 12 ms, past the slow-step threshold (8.5 ms reports, 8
    /// does not).
    /// </summary>
    static bool _slow;

    static void FailEditor() { if (_fault == "editor") throw new InvalidOperationException("test fault"); }
    static void FailView() { if (_fault == "view") throw new InvalidOperationException("test fault"); }
    static void Slow() { if (_slow) Thread.Sleep(12); }

    /// <summary>
    /// Methods whose patch owners include the plug-in's id; any name starting with the
    /// CanChangePitch prefix is folded to plain CanChangePitch.
    /// </summary>
    static IEnumerable<string> PatchedByPlugin() => Harmony.GetAllPatchedMethods()
        .Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid))
        .Select(m => m.DeclaringType.Name + "." + (m.Name.StartsWith(GameAccess.CanChangePitchPrefix) ? "CanChangePitch" : m.Name));

    /// <summary>
    /// Canvases named Minimap stand for the view; their count shows whether it exists.
    /// </summary>
    static Canvas[] ViewRoots() => UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None).Where(c => c.name == "Minimap").ToArray();

    // Job 1, the parts LoadTests leaves out: a value preset in the .cfg is read, the file is written
    // with every setting, and the patches the check allows are in.
    [Fact]
    public void LoadReadsPresetSettingsWritesEveryOneAndPatchesWhatTheCheckAllows()
    {
        // Values preset in the .cfg before loading.
        Host.Start(Host.Level(), "Layout.HeightPercent = 35", "General.EditLayoutKey = F8");
        Assert.Equal(35f, Settings.HeightPercent.Value);
        Assert.Equal("F8", Settings.EditLayoutKey.Value);
        var written = new Dictionary<(string, string), string>();
        string section = "";
        // Reads the written file: blank and # lines skipped, [section] lines set the section,
        // others split as key = value.
        foreach (var line in File.ReadAllLines(Settings.File.ConfigFilePath).Where(l => l.Length > 0 && l[0] != '#'))
        {
            if (line[0] == '[') section = line.Trim('[', ']');
            else written[(section, line.Split(" = ")[0])] = line.Split(" = ")[1];
        }
        // Every static non-public config entry on Settings; the counts must match, so each was
        // written and nothing else.
        var entries = typeof(Settings).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
            .Where(f => typeof(ConfigEntryBase).IsAssignableFrom(f.FieldType)).Select(f => (ConfigEntryBase)f.GetValue(null)).ToList();
        Assert.Equal(entries.Count, written.Count);
        Assert.All(entries, e => Assert.True(written.ContainsKey((e.Section, e.Key)), e.Key));
        Assert.Equal("35", written[("Layout", "HeightPercent")]);
        // Sorted ordinally so the check doesn't depend on the order Harmony lists methods in.
        Assert.Equal(new[]
        {
            "BoundsManager.TryGetLevelHazardHeightAt", "Checkpoint.Awake", "Checkpoint.OnDestroy",
            "FirstPersonCameraModule.Rotate", "ItemSpawner.Awake", "ItemSpawner.OnDestroy", "JumpPad.Awake",
            "JumpPad.OnDestroy", "OrbitCameraModule.Rotate", "PlayerInput.CanChangePitch", "PlayerInput.Update",
            "SwingPowerBarUi.HideTerrainLayers", "SwingPowerBarUi.SetNormalizedPower", "SwingPowerBarUi.SetTerrainLayers",
            "WindInfoUi.Start",
        }, PatchedByPlugin().OrderBy(n => n, StringComparer.Ordinal));
        Host.Stop();
    }

    [Fact]
    public void LogTimingsLogsSlowStepsAndLongFramesWhileOn()
    {
        var harmony = new Harmony(TestOwner);
        // Slow now runs before each ToggleKey call.
        harmony.Patch(AccessTools.Method(typeof(Plugin), "ToggleKey"), prefix: new HarmonyMethod(typeof(PluginTests), nameof(Slow)));
        try
        {
            Host.Start(Host.Level(), "Advanced.LogTimings = true");
            Host.Run(2);
            _slow = true; Host.Run(1); _slow = false;
            UnityHost.Step(0.2f);   // a frame of 200 ms
            // The 12 ms sleep shows as a time starting with 1.
            Assert.True(Host.Logged("Slow step: minimap toggle key took 1"));
            Assert.Contains(Host.Log(), l => l.Contains("Long frame: 200 ms, of which the minimap used") && l.Contains(": minimap toggle key 1"));

            // Only lines after this point must lack reports.
            int before = Host.Log().Length;
            Host.Do("""{"do":"setting","setting":"Advanced.LogTimings = false"}""");
            _slow = true; Host.Run(1); _slow = false;
            UnityHost.Step(0.2f);
            Assert.DoesNotContain(Host.Log().Skip(before), l => l.Contains("Slow step") || l.Contains("Long frame"));
        }
        finally
        {
            _slow = false;
            harmony.UnpatchAll(TestOwner);
            Host.Stop();
        }
    }

    // Faults are made through Harmony patches on the code the two steps call: the stand-in gives
    // no state under which these steps' own code throws.
    [Fact]
    public void AFailingStepTurnsOffWithItsCleanupAndAFailingViewTurnsOff()
    {
        var harmony = new Harmony(TestOwner);
        harmony.Patch(AccessTools.Method(typeof(LayoutEditor), "Tick"), prefix: new HarmonyMethod(typeof(PluginTests), nameof(FailEditor)));
        harmony.Patch(AccessTools.Method(typeof(MinimapView), "Tick"), prefix: new HarmonyMethod(typeof(PluginTests), nameof(FailView)));
        try
        {
            Host.Start(Host.Level());
            Host.Run(2);
            // F7 enters layout editing, which pauses input.
            LayoutTests.Tap("F7");
            Assert.True(LayoutEditor.Active && LayoutTests.InputPaused());
            _fault = "editor";
            Host.Run(1);
            Assert.True(Host.Logged("Turned off for this session: layout editing failed (InvalidOperationException: test fault)."));
            // The cleanup ran: editing left, input unpaused and the cursor no longer forced free.
            Assert.False(LayoutEditor.Active);
            Assert.False(LayoutTests.InputPaused());
            Assert.False(CursorManager.Instance.forceUnlocked);
            // The step stays off, so F7 no longer opens the editor, while the view carries on.
            LayoutTests.Tap("F7");
            Assert.False(LayoutEditor.Active);
            Assert.Single(ViewRoots());

            _fault = "view";
            // Three frames but one report: once off, the view is not run again.
            Host.Run(3);
            Assert.Single(Host.Log(), l => l.Contains("Turned off for this session: drawing the minimap failed (InvalidOperationException: test fault)."));
            Assert.Equal(2, Host.Log().Count(l => l.Contains("Turned off for this session")));
            // Turning the view off removed its canvas.
            Assert.Empty(ViewRoots());
        }
        finally
        {
            _fault = null;
            harmony.UnpatchAll(TestOwner);
            Host.Stop();
        }
    }

    [Fact]
    public void UnloadLeavesEditingDisposesTheWorkAndRemovesPatches()
    {
        Host.Start(Host.Level());
        Host.RunUntil(() => MapBuilder.Current != null, 2000);
        var map = MapBuilder.Current;
        LayoutTests.Tap("F7");
        Assert.True(LayoutEditor.Active && LayoutTests.InputPaused());
        Assert.NotEmpty(PatchedByPlugin());
        // Stopping while editing must undo the editing too.
        Host.Stop();
        Assert.False(LayoutEditor.Active);
        Assert.False(LayoutTests.InputPaused());
        Assert.False(CursorManager.Instance.forceUnlocked);
        Assert.Null(MapBuilder.Current);
        // Unity's overloaded == treats a destroyed object as null even while the reference is
        // held.
        Assert.True(map == null);   // destroyed
        Assert.Empty(ViewRoots());
        Assert.Empty(PatchedByPlugin());
        // The game's own input works again.
        LayoutTests.Key("W", true); Host.Run(1); LayoutTests.Key("W", false);
        Assert.Equal(1f, LayoutTests.Golfer().rawMoveVector2d.y);
    }

    [Fact]
    public void KeysParseNamesAndWarnOnceAboutABadOne()
    {
        // Names match regardless of case and surrounding spaces.
        Assert.True(Keys.ParseKey("f7", out var key) && key == Key.F7);
        Assert.True(Keys.ParseKey(" Digit7 ", out key) && key == Key.Digit7);
        // Blank, numeric, signed, None and unknown names are all refused.
        foreach (var bad in new[] { "", "  ", "7", "-3", "+1", "None", "Bogus" })
            Assert.False(Keys.ParseKey(bad, out _), bad);
        Assert.True(Keys.ParseButton("leftStickPress", out var button) && button == GamepadButton.LeftStick);
        Assert.True(Keys.ParseButton("South", out button) && button == GamepadButton.South);
        foreach (var bad in new[] { "", "6", "Bogus" })
            Assert.False(Keys.ParseButton(bad, out _), bad);

        // A fresh name each run so the warning can only come from this start.
        string name = "NoKey" + Guid.NewGuid().ToString("N")[..6];
        Host.Start(Host.Level(), "General.ToggleKey = " + name, "General.EditLayoutKey = ");
        Host.Run(3);
        // Three frames, one warning.
        Assert.Single(Host.Log(), l => l.Contains($"'{name}' is not a key name"));
        // An empty key setting draws no warning.
        Assert.DoesNotContain(Host.Log(), l => l.Contains("'' is not a key name"));
        Host.Stop();
    }

    [Fact]
    public void GuardedStepTurnsOffAtTheFirstFailureAndReportsAFailingCleanup()
    {
        var reports = new List<string>();
        int runs = 0, undone = 0;
        var fine = new GuardedStep("fine", () => runs++);
        // The fine step runs twice and returns true each time.
        Assert.True(fine.Run(reports.Add) && fine.Run(reports.Add));
        var broken = new GuardedStep("broken", () => { runs++; throw new InvalidOperationException("boom"); },
            () => { undone++; throw new ArgumentException("undo"); });
        // The first failure runs the cleanup, which fails too, giving two reports; the second call
        // runs nothing.
        Assert.False(broken.Run(reports.Add));
        Assert.False(broken.Run(reports.Add));
        Assert.True(broken.Off);
        // runs: two from the fine step, one from the broken; the cleanup ran once.
        Assert.Equal((3, 1), (runs, undone));
        Assert.Equal(2, reports.Count);
        Assert.StartsWith("Turned off for this session: broken failed (InvalidOperationException: boom).", reports[0]);
        Assert.Equal("Cleaning up after broken also failed (ArgumentException: undo).", reports[1]);
    }

    [Fact]
    public void HitchesJudgeStepsAndFramesByTheirThresholds()
    {
        // Steps are reported from just above 8 ms, and no more once MaxReports have been made.
        Assert.False(Hitches.ShouldReport(8f, 0));
        Assert.True(Hitches.ShouldReport(8.5f, 0));
        Assert.False(Hitches.ShouldReport(100f, Hitches.MaxReports));
        // Frames count as long only above 50 ms.
        Assert.False(Hitches.IsLongFrame(50f));
        Assert.True(Hitches.IsLongFrame(50.5f));
        var parts = new List<(string, double)> { ("draw", 9.5), ("scan", 0.4), ("rim", 2.1) };
        // With 12 ms used the parts are listed, the 0.4 ms one left out; with 8 ms none are
        // listed.
        Assert.Equal("Long frame: 70 ms, of which the minimap used 12.0 ms: draw 9.5, rim 2.1.", Hitches.LongFrameLine(70f, 12, parts));
        Assert.Equal("Long frame: 70 ms, of which the minimap used 8.0 ms.", Hitches.LongFrameLine(70f, 8, parts));
        Assert.Equal("Slow step: x took 9.4 ms (a garbage collection ran during it).", Hitches.SlowStepLine("x", 9.4, true));
    }
}
