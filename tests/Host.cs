// Runs the plug-in as the start does (example/Program.cs): a fresh BepInEx folder, the plug-in
// loaded as BepInEx's chainloader does, the level's scene, then frames through the game stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Minimap.Tests;

static class Host
{
    // A small hole: rough over a slope, a fairway, a sand patch, water in a dip and a lava pool,
    // one bounds loop, tee and cup, the local golfer at the tee with a ball.
    internal const string SmallHole = """
    {
      "scene": "TestHole",
      "terrain": { "size": [80, 120], "regions": [
        { "rect": [-40, -20, 40, 100], "layer": "Rough", "height": 3, "slope": [0.02, 0.01] },
        { "rect": [-8, 0, 8, 80], "layer": "Fairway", "height": 3.2 },
        { "circle": [12, 50, 5], "layer": "Sand", "height": 3 },
        { "rect": [-35, 30, -20, 50], "layer": "Dirt", "height": -1 },
        { "circle": [0, 85, 6], "layer": "Green", "height": 3.5 } ] },
      "bounds": [[[-30, -15], [30, -15], [35, 95], [-35, 95]]],
      "water": { "height": 1, "type": "OutOfBounds" },
      "pools": [{ "centre": [20, 20], "size": [8, 6], "yaw": 0, "height": 4, "type": "Lava" }],
      "cup": [0, 85], "tee": [0, 2],
      "player": { "position": [1, 1], "yaw": 0, "team": "Red", "ball": [0, 2] },
      "frames": 0
    }
    """;

    internal static Plugin Plugin;

    // The plug-in's view, which nothing outside Plugin holds.
    internal static MinimapView View =>
        (MinimapView)typeof(Plugin).GetField("_view", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Plugin);

    internal static Level Level(string json = SmallHole) => global::Level.Parse(json);

    // Starts anew with the given settings already in the .cfg ("Section.Key = value"), the
    // plug-in loaded, then the level; runs no frame.
    internal static Plugin Start(Level level, params string[] settings)
    {
        Stop();
        UnityHost.Reset();
        Paths.SetRoot(Path.Combine(Path.GetTempPath(), "minimap-tests", Guid.NewGuid().ToString("N")));
        Directory.CreateDirectory(Paths.ConfigPath);
        Directory.CreateDirectory(Paths.CachePath);
        File.WriteAllLines(Path.Combine(Paths.ConfigPath, Minimap.Plugin.Guid + ".cfg"), settings.SelectMany(s =>
        {
            int dot = s.IndexOf('.');
            return new[] { "[" + s[..dot] + "]", s[(dot + 1)..] };
        }));
        lock (ManualLogSource.Lines) ManualLogSource.Lines.Clear();
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        Plugin = manager.AddComponent<Plugin>();
        GameHost.Load(level);
        return Plugin;
    }

    // Runs frames at 1/60 s, each with its script events; with until, stops once it holds (and
    // gives worker threads a moment each frame), failing after max frames.
    internal static void Run(int frames) { for (int i = 0; i < frames; i++) GameHost.RunFrame(); }

    internal static void RunUntil(Func<bool> until, int max = 600)
    {
        for (int i = 0; i < max; i++)
        {
            if (until()) return;
            GameHost.RunFrame();
            Thread.Sleep(2);
        }
        Assert.True(until(), "not reached in " + max + " frames");
    }

    internal static void Do(string json) => GameHost.Apply(System.Text.Json.JsonSerializer.Deserialize<ScriptEvent>(json, global::Level.Json));

    internal static string[] Log()
    {
        lock (ManualLogSource.Lines) return ManualLogSource.Lines.ToArray();
    }

    internal static bool Logged(string part) => Log().Any(l => l.Contains(part));

    // Destroys the plug-in as the start does at its end (OnDestroy).
    internal static void Stop()
    {
        if (Plugin != null) UnityEngine.Object.Destroy(Plugin);
        Plugin = null;
    }
}
