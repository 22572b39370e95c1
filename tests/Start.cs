// Starts the plug-in as the host does, afresh for each test: the stand-in game booted, Plugin loaded as
// BepInEx would load it, with its own empty config folder so every setting has its default.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using DistractionGrenade;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class Start
{
    public static void Plugin(bool withGrenade = true)
    {
        StandInGame.Boot(withGrenade);
        BepInEx.Logging.Logger.PrintToConsole = false;
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "dg-tests", Guid.NewGuid().ToString("N"));
        Chainloader.LoadPlugins(typeof(DistractionGrenade.Plugin).Assembly);
        EngineLoop.Step();
    }

    // Every log line so far, as printed.
    public static string Log => string.Join("\n", BepInEx.Logging.Logger.Lines());
}
