/*
 * Wraps BepInEx configuration entries for the husbandry settings. NativeConfiguration binds each
 * entry through CyribexConfig, registers it with CyribexBlockedOptions, and records it so Dispose
 * can unregister them all. Each bind returns a HusbandrySetting, which keeps the entry, its scope
 * and its default value; reading Value resolves the effective value through the Cyribex resolvers.
 * Synced settings become server-controlled read-only, and unsynced ones client-writable.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Shepherd.Runtime.Adopted.Husbandry
{
    public sealed class HusbandrySetting<T>
    {
        /// <summary>
        /// The bound default, given to the resolvers as the safe value.
        /// </summary>
        private readonly T safe;
        public ConfigEntry<T> Entry { get; }
        public ConfigScope Scope { get; }

        internal HusbandrySetting(ConfigEntry<T> entry, ConfigScope scope, T safe)
        {
            Entry = entry;
            Scope = scope;
            this.safe = safe;
        }

        /// <summary>
        /// Cheat-scoped settings go through the mischief resolver; every other scope goes through
        /// the config resolver.
        /// </summary>
        public T Value => Scope == ConfigScope.MasterCheat
            ? CyribexMischief.Effective(Entry, "com.cyribex.shepherd", MischiefCategory.Cheat, safe)
            : CyribexConfig.Effective(Entry, "com.cyribex.shepherd", Scope, safe, true);
    }

    public sealed class NativeConfiguration
    {
        private readonly ConfigFile file;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        public IReadOnlyList<ConfigEntryBase> Entries => entries.AsReadOnly();

        public NativeConfiguration(ConfigFile file) { this.file = file; }

        public HusbandrySetting<T> Bind<T>(string section, string key, T value, string description,
            bool synced = true, AcceptableValueBase acceptableValues = null)
            => Bind(section, key, value, description, synced, acceptableValues, new object[0]);

        public HusbandrySetting<T> Bind<T>(string section, string key, T value, string description, bool synced, AcceptableValueBase acceptableValues, params object[] tags)
        {
            ConfigScope scope = synced ? ConfigScope.SyncedReadOnly : ConfigScope.ClientWritable;
            var entry = CyribexConfig.Bind(file, section, key, value, new ConfigDescription(description, acceptableValues, tags), scope);
            CyribexBlockedOptions.Track("com.cyribex.shepherd", entry, scope, true);
            entries.Add(entry);
            // The value given at bind time also becomes the safe value.
            return new HusbandrySetting<T>(entry, scope, value);
        }

        public HusbandrySetting<T> BindHidden<T>(string section, string key, T value, string description,
            bool synced = true, AcceptableValueBase acceptableValues = null)
        {
            ConfigScope scope = synced ? ConfigScope.SyncedReadOnly : ConfigScope.ClientWritable;
            // Hidden entries take the description as a plain string, not a ConfigDescription.
            var entry = CyribexConfig.BindHidden(file, section, key, value, description, scope, acceptableValues);
            CyribexBlockedOptions.Track("com.cyribex.shepherd", entry, scope, true);
            entries.Add(entry);
            return new HusbandrySetting<T>(entry, scope, value);
        }

        public HusbandrySetting<bool> Cheat(string key, string description)
        {
            // Cheats always sit in the "12 - Cheats" section, default to false and use the
            // MasterCheat scope.
            var entry = CyribexConfig.BindCheat(file, "12 - Cheats", key, false, description, MischiefCategory.Cheat);
            CyribexBlockedOptions.Track("com.cyribex.shepherd", entry, ConfigScope.MasterCheat, true);
            entries.Add(entry);
            // False is also the safe value for cheats.
            return new HusbandrySetting<bool>(entry, ConfigScope.MasterCheat, false);
        }

        public void Dispose()
        {
            // Every tracked entry is untracked and the list is cleared, so a second call finds
            // nothing to untrack.
            foreach (var entry in entries) CyribexBlockedOptions.Untrack(entry);
            entries.Clear();
        }
    }

    public static class Settings
    {
        /// <summary>
        /// Ranges built here always start at 0.
        /// </summary>
        public static AcceptableValueRange<float> UpTo(float max) => new AcceptableValueRange<float>(0f, max);
    }
}
