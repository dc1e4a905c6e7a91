// Stand-in for the Crucible framework: headless flag, logging, the menu, instance tokens and identities.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>Whether this process has graphics and shows UI. Host/test settings; by default UI is allowed.</summary>
    public static class CyribexHeadless
    {
        private static bool uiEnabled = true;

        public static bool IsHeadless { get; set; }

        public static bool AllowsUi
        {
            get => uiEnabled && !IsHeadless;
            set => uiEnabled = value;
        }
    }

    /// <summary>A named log forwarding to a BepInEx log source.</summary>
    public sealed class CyribexLog
    {
        private readonly ManualLogSource source;

        private CyribexLog(ManualLogSource source, string name) { this.source = source; Name = name; }

        public string Name { get; }

        public static CyribexLog For(ManualLogSource source, string name)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            return new CyribexLog(source, name);
        }

        public void Info(string message) => source.LogInfo(message);
        public void Warning(string message) => source.LogWarning(message);
        public void Error(string message) => source.LogError(message);
        public void Verbose(string message) => source.LogDebug(message);
        public void Debug(string message) => source.LogDebug(message);
    }

    /// <summary>The framework's shared menu: entries a host or test can list and open.</summary>
    public static class CyribexMenu
    {
        public sealed class Entry : IDisposable
        {
            private readonly Func<string> label;
            private readonly Action open;
            private readonly Func<bool> enabled;

            internal Entry(string id, Func<string> label, Action open, Func<bool> enabled, int order)
            { Id = id; this.label = label; this.open = open; this.enabled = enabled; Order = order; }

            public string Id { get; }
            public int Order { get; }
            public string Label => label?.Invoke() ?? Id;
            public bool Enabled => enabled == null || enabled();

            /// <summary>Runs the entry's action when it is enabled; returns whether it ran.</summary>
            public bool Invoke()
            {
                if (!entries.Contains(this) || !Enabled) return false;
                open();
                return true;
            }

            public void Dispose() => entries.Remove(this);
        }

        private static readonly List<Entry> entries = new List<Entry>();

        /// <summary>Live entries, by order then id.</summary>
        public static IReadOnlyList<Entry> Entries =>
            entries.OrderBy(e => e.Order).ThenBy(e => e.Id, StringComparer.Ordinal).ToList();

        public static IDisposable Register(string id, Func<string> label, Action open, Func<bool> enabled, int order)
        {
            if (string.IsNullOrEmpty(id) || open == null) throw new ArgumentException("A menu entry needs an id and an action.");
            if (entries.Any(e => e.Id == id)) throw new InvalidOperationException("Menu entry already registered: " + id);
            var entry = new Entry(id, label, open, enabled, order);
            entries.Add(entry);
            return entry;
        }

        internal static void Reset() => entries.Clear();
    }

    public sealed class InstanceToken
    {
        private InstanceToken(string value) { Value = value; }

        public string Value { get; }

        public static InstanceToken New() => new InstanceToken(Guid.NewGuid().ToString("N"));

        internal static InstanceToken From(string value) => string.IsNullOrEmpty(value) ? null : new InstanceToken(value);

        public override string ToString() => Value;
    }

    public sealed class InstanceIdentity
    {
        internal InstanceIdentity(InstanceToken token, bool created) { Token = token; Created = created; }

        /// <summary>The stored token, or null when there is none and none could be written.</summary>
        public InstanceToken Token { get; }
        public bool Created { get; }
    }

    public static class CyribexInstanceIdentity
    {
        /// <summary>
        /// Reads the instance token stored on the view's ZDO under the key; unless readOnly, the owner
        /// writes a new token when there is none.
        /// </summary>
        public static InstanceIdentity Ensure(ZNetView view, string key, bool readOnly)
        {
            if (view == null || !view.IsValid()) throw new ArgumentException("A valid view is required.", nameof(view));
            if (string.IsNullOrEmpty(key)) throw new ArgumentException("A key is required.", nameof(key));
            ZDO zdo = view.GetZDO();
            InstanceToken stored = InstanceToken.From(zdo.GetString(key, ""));
            if (stored != null || readOnly || !view.IsOwner()) return new InstanceIdentity(stored, false);
            InstanceToken token = InstanceToken.New();
            zdo.Set(key, token.Value);
            return new InstanceIdentity(token, true);
        }
    }
}
