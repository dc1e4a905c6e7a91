// Stand-in for BepInEx's BepInEx assembly: plug-in base class, attributes, paths and a chain loader a host calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var parsed) ? parsed : null;
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion)
        {
            this.DependencyGUID = DependencyGUID;
            MinimumVersion = System.Version.TryParse(MinimumDependencyVersion, out var parsed) ? parsed : new Version();
        }

        public string DependencyGUID { get; }
        public Version MinimumVersion { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }

        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    public static class Paths
    {
        // From BEPINEX_CONFIG_PATH, else ./BepInEx/config under the working directory.
        public static string ConfigPath { get; set; } =
            Environment.GetEnvironmentVariable("BEPINEX_CONFIG_PATH") is string path && path.Length > 0
                ? path
                : Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException("Plugin type " + GetType().FullName + " has no BepInPlugin attribute.");
            // The chain loader records the info before creating the plug-in; a plug-in created otherwise gets its own.
            if (!Bootstrap.Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info) || info.Instance != null)
                info = new PluginInfo { Metadata = metadata };
            info.Instance = this;
            Info = info;
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }

        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Creates the plug-in as a component on a new GameObject named after it, so its Awake runs.
        public static BaseUnityPlugin Load(Type pluginType)
        {
            var metadata = pluginType.GetCustomAttribute<BepInPlugin>()
                ?? throw new ArgumentException(pluginType.FullName + " has no BepInPlugin attribute.");
            if (PluginInfos.TryGetValue(metadata.GUID, out var existing) && existing.Instance != null)
                throw new InvalidOperationException("Plugin " + metadata.GUID + " is already loaded.");
            PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
            var host = new GameObject(metadata.Name);
            return (BaseUnityPlugin)host.AddComponent(pluginType);
        }

        // Loads every [BepInPlugin] class of the assemblies; a plug-in is loaded after those it depends on.
        public static IReadOnlyList<BaseUnityPlugin> LoadPlugins(params Assembly[] assemblies)
        {
            var pending = assemblies.SelectMany(LoadableTypes)
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .ToList();
            var guids = new HashSet<string>(pending.Select(t => t.GetCustomAttribute<BepInPlugin>().GUID));
            var loaded = new List<BaseUnityPlugin>();
            while (pending.Count > 0)
            {
                // The first pending plug-in whose dependencies within the given assemblies are
                // already loaded goes next, or else simply the first pending one. Unlike BepInEx,
                // which skips a plug-in with a missing or too-old dependency, this stub checks no
                // minimum versions and no missing or circular dependencies, so every plug-in found
                // is loaded.
                var next = pending.FirstOrDefault(t => t.GetCustomAttributes<BepInDependency>()
                    .All(d => !guids.Contains(d.DependencyGUID) || PluginInfos.ContainsKey(d.DependencyGUID))) ?? pending[0];
                pending.Remove(next);
                loaded.Add(Load(next));
            }
            return loaded;
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        // Destroys the plug-in's object (so its OnDestroy runs) and drops its info.
        public static void Unload(string guid)
        {
            if (!PluginInfos.TryGetValue(guid, out var info)) return;
            if (info.Instance != null) UnityEngine.Object.DestroyImmediate(info.Instance.gameObject);
            PluginInfos.Remove(guid);
        }
    }
}
