// Stand-in for the Crucible framework: product registrations, capabilities and the product-active gate.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible
{
    public enum MultiplayerPolicy { HostRuntimeRequired }

    public sealed class ProductMetadata
    {
        public ProductMetadata(string guid, string name, Version version, Version apiVersion, Version schemaVersion,
            MultiplayerPolicy policy, string family)
        {
            if (string.IsNullOrEmpty(guid)) throw new ArgumentException("A product needs a guid.", nameof(guid));
            Guid = guid; Name = name ?? guid; Version = version; ApiVersion = apiVersion;
            SchemaVersion = schemaVersion; Policy = policy; Family = family;
        }

        public string Guid { get; }
        public string Name { get; }
        public Version Version { get; }
        public Version ApiVersion { get; }
        public Version SchemaVersion { get; }
        public MultiplayerPolicy Policy { get; }
        public string Family { get; }
    }

    /// <summary>A live product registration; disposing it drops everything registered against it.</summary>
    public sealed class ProductRegistration : IDisposable
    {
        internal ProductRegistration(ProductMetadata metadata) { Metadata = metadata; }

        public ProductMetadata Metadata { get; }
        public bool IsDisposed { get; private set; }

        /// <summary>Offers a capability to other products under this product's guid.</summary>
        public IDisposable AddCapability<T>(string id, Version version, T provider)
        {
            if (IsDisposed) throw new ObjectDisposedException(nameof(ProductRegistration));
            return Plugin.Services.Capabilities.Add(this, id, version, typeof(T), provider);
        }

        public void Dispose()
        {
            if (IsDisposed) return;
            IsDisposed = true;
            Plugin.Services.Unregister(this);
        }
    }

    public sealed class CapabilityMetadata
    {
        internal CapabilityMetadata(string id, Version version, string owner, Type type)
        { Id = id; Version = version; Owner = owner; ProviderType = type; }

        public string Id { get; }
        public Version Version { get; }
        /// <summary>The providing product's guid.</summary>
        public string Owner { get; }
        public Type ProviderType { get; }
    }

    public sealed class CapabilityRegistry
    {
        private sealed class Entry : IDisposable
        {
            internal CapabilityRegistry Registry;
            internal ProductRegistration Registration;
            internal CapabilityMetadata Metadata;
            internal object Provider;
            public void Dispose() => Registry.entries.Remove(this);
        }

        private readonly List<Entry> entries = new List<Entry>();

        internal IDisposable Add(ProductRegistration owner, string id, Version version, Type type, object provider)
        {
            if (string.IsNullOrEmpty(id)) throw new ArgumentException("A capability needs an id.", nameof(id));
            if (version == null) throw new ArgumentNullException(nameof(version));
            if (entries.Any(e => e.Registration == owner && e.Metadata.Id == id && e.Metadata.Version.Major == version.Major))
                throw new InvalidOperationException("Capability already offered: " + id + " " + version.Major);
            var entry = new Entry
            {
                Registry = this, Registration = owner, Provider = provider,
                Metadata = new CapabilityMetadata(id, version, owner.Metadata.Guid, type)
            };
            entries.Add(entry);
            return entry;
        }

        /// <summary>
        /// Resolves a provider of the same id and major version, at least the asked minor, whose declared
        /// type is T. The highest version wins, then the first registered. A null provider still resolves.
        /// </summary>
        public bool TryResolve<T>(string id, Version version, out T provider)
        {
            provider = default;
            if (id == null || version == null) return false;
            Entry best = null;
            foreach (Entry entry in entries)
            {
                Version offered = entry.Metadata.Version;
                if (entry.Metadata.Id != id || offered.Major != version.Major || offered.Minor < version.Minor) continue;
                if (!typeof(T).IsAssignableFrom(entry.Metadata.ProviderType) && !(entry.Provider is T)) continue;
                if (best == null || offered > best.Metadata.Version) best = entry;
            }
            if (best == null) return false;
            provider = best.Provider is T typed ? typed : default;
            return true;
        }

        public IReadOnlyList<CapabilityMetadata> Providers(string id) =>
            entries.Where(e => e.Metadata.Id == id).Select(e => e.Metadata).ToList();

        internal void RemoveOwner(ProductRegistration owner) => entries.RemoveAll(e => e.Registration == owner);
        internal void Clear() => entries.Clear();
    }

    public enum ConfigBlockReason { None, CrucibleNotReady, NotRegistered, Blocked }

    public static class CyribexAuthority
    {
        private static readonly HashSet<string> blocked = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>True while Crucible is ready and the product is registered and not blocked.</summary>
        public static bool ProductActive(string productId, out ConfigBlockReason reason)
        {
            reason = !Plugin.IsReady ? ConfigBlockReason.CrucibleNotReady
                : !Plugin.Services.IsRegistered(productId) ? ConfigBlockReason.NotRegistered
                : blocked.Contains(productId) ? ConfigBlockReason.Blocked
                : ConfigBlockReason.None;
            return reason == ConfigBlockReason.None;
        }

        /// <summary>Host/test: blocks a product (as the authority would refuse it) until Unblock.</summary>
        public static void Block(string productId) => blocked.Add(productId);
        public static void Unblock(string productId) => blocked.Remove(productId);
        internal static void Reset() => blocked.Clear();
    }
}
