// Stand-in for the golf game's enums (global namespace): the values src/ names. TerrainLayer values
// are the global layer indices, with Unknown (255) meaning no layer; Team has the red and blue teams
// beside None and Player. ItemSpawnerVisualType names no value (the level gives numbers).
using System;

public enum TerrainLayer
{
    Rough, Fairway, FirstCut, Green, Sand, PutterRough, PutterRough2, PutterRough3, PutterRough4, PutterGreen,
    Tee, Ice, Snow, Concrete, TempDirt, TempWater, TempWaterShore, Gap, Rock, Dirt, CarpetGray, Bridge, BridgePier,
    CastleMoat, PitchMarks, PavementCobbleA, PavementCobbleB, DirtBrown, PavementFlagstone, WoodPlanks,
    RedBrickStack, RedBrickRunning, CeramicTiles, Bumper,
    Unknown = 255
}

public enum OutOfBoundsHazard { OutOfBounds, Lava, Tar }

public enum Team { None, Red, Blue, Player }

public enum SwingType { Standard, RocketDriver, JumboBurgerGiant }

// 0 is nothing equipped.
public enum ItemType { RocketDriver = 1 }

[Flags]
public enum InputMode { Paused = 1 }

public enum CameraModuleType { Orbit, FirstPerson }

// 0 is before the match.
public enum MatchState { Match = 1 }

public enum ItemSpawnerVisualType : byte { }
