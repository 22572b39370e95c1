// The example host: it does what the game and BepInEx do for the plug-in. It boots the stand-in game,
// loads Plugin as BepInEx would (the plug-in's folder is the one its DLL is built into), steps frames for
// a few seconds, and the plug-in's log is printed as it runs.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

StandInGame.Boot();
Paths.ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
Chainloader.LoadPlugins(typeof(DistractionGrenade.Plugin).Assembly);
EngineLoop.Run(3f);
Console.WriteLine($"Ran {Time.frameCount} frames; {REPOLib.Modules.Items.RegisteredItems.Count} items registered.");
