/*
 * Starts the plugin in a host, runs a hundred frames of 0.05 s and unloads it. The log must show
 * no errors or rejections, and the trough prefab and the single asset bundle must exist while the
 * plugin is loaded. Unloading must clear Ready and unload the bundle.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;
using ShepherdPlugin = ZalraRia.Shepherd.Runtime.Plugin;

namespace ZalraRia.Shepherd.Tests.Runtime;

public class StartTests
{
    [Fact]
    public void PluginStartsTicksAndShutsDownClean()
    {
        using (var host = new Host())
        {
            FrameLoop.Step(100, 0.05f);
            Assert.True(ShepherdPlugin.Ready, host.Log);
            Assert.Contains("Shepherd registered;", host.Log);
            Assert.DoesNotContain("rejected", host.Log);
            Assert.DoesNotContain("[Error", host.Log);
            Assert.NotNull(host.World.Scene.GetPrefab("shepherd_trough_plank"));
            Assert.Single(Object.FindObjectsOfType<AssetBundle>());
            // Shepherd alone shuts down; the art bundle it loaded goes with it.
            Chainloader.Unload(ShepherdPlugin.Guid);
            Assert.False(ShepherdPlugin.Ready);
            Assert.Empty(Object.FindObjectsOfType<AssetBundle>());
        }
        // This is checked after the host is disposed: no patched method may keep any patch owner.
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method).Owners.Count > 0);
    }
}
