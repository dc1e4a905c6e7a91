// Stand-in for the Crucible framework: scoped settings on BepInEx config files, amendments and the cheat gate.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace ZalraRia.Cyribex.Crucible
{
    public enum ConfigScope { SyncedReadOnly, ClientWritable, MasterCheat, Session, World }

    public enum MischiefCategory { Cheat }

    public sealed class EditDecision
    {
        internal EditDecision(bool allowed, bool requiresServerAmendment, string reason)
        { Allowed = allowed; RequiresServerAmendment = requiresServerAmendment; Reason = reason; }

        public bool Allowed { get; }
        /// <summary>The edit is allowed but must go through the authority (this process is a client).</summary>
        public bool RequiresServerAmendment { get; }
        public string Reason { get; }
    }

    public sealed class ConfigEntryMetadata
    {
        internal ConfigEntryMetadata(string productId, ConfigScope scope, bool hidden, MischiefCategory? category)
        { ProductId = productId; Scope = scope; Hidden = hidden; Category = category; }

        public string ProductId { get; }
        public ConfigScope Scope { get; }
        public bool Hidden { get; }
        public MischiefCategory? Category { get; }
        /// <summary>Whether this process may edit the entry now.</summary>
        public EditDecision Decision => CyribexConfig.Decide(ProductId, Scope);
        /// <summary>For Session scope: the generation of the last amendment, -1 when none.</summary>
        internal long AmendedGeneration = -1;
    }

    public sealed class AmendResult
    {
        internal AmendResult(bool applied, string reason) { Applied = applied; Reason = reason; }
        public bool Applied { get; }
        public string Reason { get; }
    }

    public static class CyribexConfig
    {
        private static readonly Dictionary<ConfigEntryBase, ConfigEntryMetadata> metadata = new Dictionary<ConfigEntryBase, ConfigEntryMetadata>();

        public static ConfigEntry<T> Bind<T>(ConfigFile file, string section, string key, T value, ConfigDescription description,
            ConfigScope scope) => Record(file, file.Bind(section, key, value, description), scope, false, null);

        public static ConfigEntry<T> BindHidden<T>(ConfigFile file, string section, string key, T value, string description,
            ConfigScope scope, AcceptableValueBase acceptable = null) =>
            Record(file, file.Bind(section, key, value, new ConfigDescription(description, acceptable)), scope, true, null);

        public static ConfigEntry<T> BindCheat<T>(ConfigFile file, string section, string key, T value, string description,
            MischiefCategory category) =>
            Record(file, file.Bind(section, key, value, new ConfigDescription(description, null)), ConfigScope.MasterCheat, false, category);

        /// <summary>
        /// The value in force: the entry's value while the product is active (for Session scope only a value
        /// amended in the current session, or on a client the host's synced value; with validate, only a value its
        /// bounds accept), else the fallback.
        /// </summary>
        public static T Effective<T>(ConfigEntry<T> entry, string productId, ConfigScope scope, T fallback = default, bool validate = false)
        {
            if (entry == null || !CyribexAuthority.ProductActive(productId, out _)) return fallback;
            // On a client the entry holds what the host synced; elsewhere only a value amended in this session counts.
            if (scope == ConfigScope.Session && Plugin.Session.Role != SessionRole.Client &&
                (!metadata.TryGetValue(entry, out var meta) || meta.AmendedGeneration != Plugin.Session.Generation)) return fallback;
            T value = entry.Value;
            AcceptableValueBase bounds = entry.Description?.AcceptableValues;
            if (validate && bounds != null && !bounds.IsValid(value)) return fallback;
            return value;
        }

        /// <summary>Sets the entry's value where this process may; Session values count for the current session.</summary>
        public static bool Amend<T>(ConfigEntry<T> entry, string productId, ConfigScope scope, T value)
        {
            if (entry == null) throw new ArgumentNullException(nameof(entry));
            EditDecision decision = Decide(productId, scope);
            if (!decision.Allowed || decision.RequiresServerAmendment) return false;
            entry.Value = value;
            if (metadata.TryGetValue(entry, out var meta) && scope == ConfigScope.Session)
                meta.AmendedGeneration = Plugin.Session.Generation;
            return true;
        }

        /// <summary>
        /// Runs the batch on the authority when every entry is this product's and editable here. A batch that
        /// throws is rolled back (the entries get their earlier values) and the exception passes on.
        /// </summary>
        public static AmendResult AmendBatch(string productId, ConfigEntryBase[] entries, Action apply, object options)
        {
            if (apply == null) throw new ArgumentNullException(nameof(apply));
            if (!CyribexAuthority.ProductActive(productId, out ConfigBlockReason reason)) return new AmendResult(false, reason.ToString());
            SessionSnapshot session = Plugin.Session;
            if (session.Role == SessionRole.Client) return new AmendResult(false, "NotAuthority");
            entries = entries ?? Array.Empty<ConfigEntryBase>();
            foreach (ConfigEntryBase entry in entries)
            {
                if (entry == null || !metadata.TryGetValue(entry, out var meta) || meta.ProductId != productId)
                    return new AmendResult(false, "ForeignEntry");
                EditDecision decision = meta.Decision;
                if (!decision.Allowed || decision.RequiresServerAmendment) return new AmendResult(false, decision.Reason);
            }
            var before = entries.Distinct().ToDictionary(e => e, e => e.GetSerializedValue());
            try
            {
                apply();
            }
            catch
            {
                foreach (var pair in before) pair.Key.SetSerializedValue(pair.Value);
                throw;
            }
            return new AmendResult(true, null);
        }

        public static bool TryGetMetadata(ConfigEntryBase entry, out ConfigEntryMetadata result)
        {
            result = null;
            return entry != null && metadata.TryGetValue(entry, out result);
        }

        internal static EditDecision Decide(string productId, ConfigScope scope)
        {
            if (!CyribexAuthority.ProductActive(productId, out ConfigBlockReason reason)) return new EditDecision(false, false, reason.ToString());
            if (scope == ConfigScope.ClientWritable) return new EditDecision(true, false, null);
            SessionSnapshot session = Plugin.Session;
            if (scope == ConfigScope.MasterCheat && session.Role != SessionRole.None && !CyribexMischief.WorldAllowsCheats)
                return new EditDecision(false, false, "CheatsNotAllowed");
            // Without a session the local file is the only copy; on a client synced values belong to the host.
            if (session.Role == SessionRole.Client) return new EditDecision(true, true, "ClientOfHost");
            return new EditDecision(true, false, null);
        }

        private static ConfigEntry<T> Record<T>(ConfigFile file, ConfigEntry<T> entry, ConfigScope scope, bool hidden, MischiefCategory? category)
        {
            metadata[entry] = new ConfigEntryMetadata(OwnerOf(file), scope, hidden, category);
            return entry;
        }

        /// <summary>The product owning a config file: the loaded plug-in using it, else the file's name (guid.cfg).</summary>
        private static string OwnerOf(ConfigFile file)
        {
            foreach (var pair in Chainloader.PluginInfos)
                if (pair.Value?.Instance != null && ReferenceEquals(pair.Value.Instance.Config, file)) return pair.Key;
            return Path.GetFileNameWithoutExtension(file.ConfigFilePath);
        }

        internal static void Reset() => metadata.Clear();
    }

    /// <summary>The cheat gate: a cheat's value counts only while the world allows cheats.</summary>
    public static class CyribexMischief
    {
        /// <summary>Stand-in for the world's cheat permission; off unless a host or test turns it on.</summary>
        public static bool WorldAllowsCheats { get; set; }

        public static T Effective<T>(ConfigEntry<T> entry, string productId, MischiefCategory category, T safe)
        {
            if (!WorldAllowsCheats || entry == null || !CyribexAuthority.ProductActive(productId, out _)) return safe;
            return entry.Value;
        }
    }

    /// <summary>Entries a product tracks so the UI can show which options this process may not edit.</summary>
    public static class CyribexBlockedOptions
    {
        private sealed class Tracked { internal string ProductId; internal ConfigScope Scope; internal bool ShowLocked; }

        private static readonly Dictionary<ConfigEntryBase, Tracked> tracked = new Dictionary<ConfigEntryBase, Tracked>();

        /// <summary>The current UI language code.</summary>
        public static string Language => CyribexLanguages.Current;

        public static void Track(string productId, ConfigEntryBase entry, ConfigScope scope, bool showLocked)
        {
            if (entry == null) throw new ArgumentNullException(nameof(entry));
            tracked[entry] = new Tracked { ProductId = productId, Scope = scope, ShowLocked = showLocked };
        }

        public static void Untrack(ConfigEntryBase entry)
        {
            if (entry != null) tracked.Remove(entry);
        }

        /// <summary>Whether a tracked entry is currently locked for this process.</summary>
        public static bool IsBlocked(ConfigEntryBase entry)
        {
            if (entry == null || !tracked.TryGetValue(entry, out Tracked item) || !item.ShowLocked) return false;
            EditDecision decision = CyribexConfig.Decide(item.ProductId, item.Scope);
            return !decision.Allowed || decision.RequiresServerAmendment;
        }
    }
}
