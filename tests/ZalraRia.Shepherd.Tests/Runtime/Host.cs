using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ShepherdExample;
using UnityEngine;
using Xunit;
using ZalraRia.Cyribex.Crucible;
using ShepherdPlugin = ZalraRia.Shepherd.Runtime.Plugin;

// The plug-in and its stand-ins share one static world, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalraRia.Shepherd.Tests.Runtime;

/// <summary>Starts Shepherd as the example does, in a config folder of its own, and keeps what it logs.</summary>
public sealed class Host : IDisposable
{
    private readonly StringWriter log = new StringWriter();
    private readonly TextWriter console = Console.Out, errors = Console.Error;
    private static long sessions;
    public string ConfigPath { get; } = Path.Combine(Path.GetTempPath(), "shepherd-tests", Guid.NewGuid().ToString("N"));
    public HostWorld World { get; }
    public Player Player => World.Player;
    public string Log => log.ToString();
    public ConfigFile Config => Chainloader.PluginInfos[ShepherdPlugin.Guid].Instance.Config;

    public Host()
    {
        Console.SetOut(log);
        Console.SetError(log);
        // Each world runs under a session id of its own, as each game session does.
        ZNet.m_localUID = ++sessions;
        World = HostWorld.Start(ConfigPath);
    }

    /// <summary>A Shepherd setting by section and key, e.g. ("5 - Taming", "Taming Speed At 100").</summary>
    public ConfigEntry<T> Setting<T>(string section, string key)
    {
        Assert.True(Config.TryGetEntry(section, key, out ConfigEntry<T> entry), section + "/" + key);
        return entry;
    }

    /// <summary>Sets the local player's Husbandry level.</summary>
    public void Husbandry(float level) => Player.GetSkills().SetSkillLevel(ShepherdPlugin.Husbandry.Type, level);

    /// <summary>A live copy of a scene prefab at a position.</summary>
    public GameObject Spawn(string prefab, Vector3 at) =>
        UnityEngine.Object.Instantiate(World.Scene.GetPrefab(prefab), at, Quaternion.identity);

    /// <summary>Runs frames for the given game seconds.</summary>
    public static void Run(float seconds, float frame = 0.1f) => FrameLoop.Step(Mathf.CeilToInt(seconds / frame), frame);

    public void Dispose()
    {
        World.Stop();
        CyribexMischief.WorldAllowsCheats = false;
        CyribexInput.Clear();
        Console.SetOut(console);
        Console.SetError(errors);
        Directory.Delete(ConfigPath, true);
    }
}
