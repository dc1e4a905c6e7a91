// Starts Shepherd the way the game does, on the stand-ins: BepInEx loads Crucible and the plug-in, the world wakes,
// frames run, and the plug-in is shut down through OnDestroy. Prints what the plug-in logged and a few facts.
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ShepherdExample;
using ShepherdPlugin = ZalraRia.Shepherd.Runtime.Plugin;

string config = Environment.GetEnvironmentVariable("BEPINEX_CONFIG_PATH") is { Length: > 0 } path
    ? path : Path.Combine(Path.GetTempPath(), "shepherd-example", "config");
HostWorld world = HostWorld.Start(config);
FrameLoop.Step(600, 0.05f);

string settings = Path.Combine(config, ShepherdPlugin.Guid + ".cfg");
Console.WriteLine("-- facts");
Console.WriteLine("ready: " + ShepherdPlugin.Ready);
Console.WriteLine("settings file: " + settings + " (" +
    (File.Exists(settings) ? File.ReadLines(settings).Count(l => l.StartsWith("[")) + " sections)" : "missing)"));
foreach (string piece in new[] { "shepherd_trough_plank", "shepherd_trough_stone", "shepherd_feed_barrel", "shepherd_land_pen" })
{
    GameObject prefab = world.Scene.GetPrefab(piece);
    bool onHammer = world.Database.GetItemPrefab("Hammer").GetComponent<PieceTable>().m_pieces.Contains(prefab);
    Console.WriteLine("piece " + piece + ": " + (prefab != null ? "registered" : "missing") + (onHammer ? ", on the hammer" : ""));
}
Console.WriteLine("skill: " + (ShepherdPlugin.Husbandry != null ? "Husbandry as skill type " + (int)ShepherdPlugin.Husbandry.Type : "missing"));
Console.WriteLine("patched methods while running: " + Patched());

world.Stop();
Console.WriteLine("patched methods after shutdown: " + Patched());

// Harmony keeps a record of every method it ever patched; a method counts while a patch is still on it.
static int Patched() => Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method) is { } info &&
    info.Prefixes.Count + info.Postfixes.Count + info.Transpilers.Count + info.Finalizers.Count > 0);
