// Stand-in for Jotunn's Jotunn assembly: the mod id, the network-compatibility attribute and the config-sync event.
using System;
using System.Collections.Generic;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        NotEnforced = 0,
        VersionCheckOnly = 1,
        EveryoneMustHaveMod = 2,
        ClientMustHaveMod = 3,
        ServerMustHaveMod = 4,
    }

    public enum VersionStrictness
    {
        None = 0,
        Major = 1,
        Minor = 2,
        Patch = 3,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }

    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public HashSet<string> UpdatedPluginGUIDs { get; set; } = new HashSet<string>();
    }
}

namespace Jotunn.Managers
{
    public class SynchronizationManager
    {
        /// <summary>
        /// Nothing in this stub raises this event except RaiseConfigurationSynchronized, while
        /// Jotunn raises it itself when a configuration sync from the server arrives.
        /// </summary>
        public static event EventHandler<Utils.ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        // For a host or test that plays a configuration sync from the server.
        public static void RaiseConfigurationSynchronized(Utils.ConfigurationSynchronizationEventArgs args)
            => OnConfigurationSynchronized?.Invoke(null, args);
    }
}

namespace Jotunn.Configs
{
    internal static class Placeholder { }
}

namespace Jotunn.Entities
{
    internal static class Placeholder { }
}
