// The start: does BepInEx's and the game's part for the plug-in, on a level file. A BepInEx folder
// under the current directory; the plug-in loaded as BepInEx's chainloader does at the game's start
// (a kept object with Plugin added, so Awake runs), then the level's scene; the level's frames at
// 1/60 s paced to the wall clock; then the plug-in destroyed.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BepInEx;
using UnityEngine;

Paths.SetRoot(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx"));
Directory.CreateDirectory(Paths.ConfigPath);
Directory.CreateDirectory(Paths.CachePath);

var level = Level.Read(args[0]);
var manager = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(manager);
var plugin = manager.AddComponent<Minimap.Plugin>();
GameHost.Load(level);

var clock = Stopwatch.StartNew();
while (GameHost.Frame < level.Frames)
{
    GameHost.RunFrame();
    var ahead = TimeSpan.FromSeconds(GameHost.Frame / 60.0) - clock.Elapsed;
    if (ahead > TimeSpan.Zero) Thread.Sleep(ahead);
}

UnityEngine.Object.Destroy(plugin);
