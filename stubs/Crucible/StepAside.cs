// Stand-in for the Crucible framework: step-aside declarations, decisions, module reports and their notices.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible
{
    public sealed class SourceMod
    {
        public SourceMod(string guid, string name)
        {
            if (string.IsNullOrEmpty(guid)) throw new ArgumentException("A source needs a guid.", nameof(guid));
            Guid = guid; Name = string.IsNullOrEmpty(name) ? guid : name;
        }

        public string Guid { get; }
        public string Name { get; }
    }

    public sealed class StepAsideDecision
    {
        internal StepAsideDecision(string productId, string displayName, IReadOnlyList<SourceMod> activeSources)
        {
            ProductId = productId; ActiveSources = activeSources;
            Notice = SteppingAside
                ? displayName + " steps aside for " + string.Join(", ", activeSources.Select(s => s.Name)) + "."
                : displayName + " is active; no source it steps aside for is enabled.";
        }

        public string ProductId { get; }
        public IReadOnlyList<SourceMod> ActiveSources { get; }
        public bool SteppingAside => ActiveSources.Count > 0;
        public string Notice { get; }
        internal string Key => ProductId + "|" + string.Join(",", ActiveSources.Select(s => s.Guid).OrderBy(g => g, StringComparer.Ordinal));
    }

    /// <summary>Plugin.Services.StepAside: which product steps aside for which installed source.</summary>
    public sealed class StepAsideService
    {
        internal sealed class Declaration { internal string DisplayName; internal List<SourceMod> Sources; }

        internal readonly Dictionary<string, Declaration> declarations = new Dictionary<string, Declaration>(StringComparer.Ordinal);

        public IReadOnlyCollection<SourceMod> Declared(string productId) =>
            productId != null && declarations.TryGetValue(productId, out var d) ? d.Sources.AsReadOnly() : (IReadOnlyCollection<SourceMod>)Array.Empty<SourceMod>();

        /// <summary>Steps aside for each enabled source; an undeclared guid counts under its own name.</summary>
        public StepAsideDecision Decide(string productId, IEnumerable<string> activeSourceGuids)
        {
            declarations.TryGetValue(productId ?? "", out var declaration);
            var active = new List<SourceMod>();
            foreach (string guid in (activeSourceGuids ?? Enumerable.Empty<string>()).Distinct(StringComparer.Ordinal))
                active.Add(declaration?.Sources.FirstOrDefault(s => s.Guid == guid) ?? new SourceMod(guid, guid));
            return new StepAsideDecision(productId, declaration?.DisplayName ?? productId, active);
        }

        internal void Clear() => declarations.Clear();
    }

    /// <summary>Remembers the last decision per product and says when a new one is worth a notice.</summary>
    public sealed class StepAsideNotices
    {
        private readonly Dictionary<string, string> seen = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>True once per change; a first decision shows only when it steps aside.</summary>
        public bool ShouldShow(StepAsideDecision decision)
        {
            if (decision == null) return false;
            string product = decision.ProductId ?? "";
            bool known = seen.TryGetValue(product, out string last);
            seen[product] = decision.Key;
            return known ? last != decision.Key : decision.SteppingAside;
        }
    }

    public static class CyribexStepAside
    {
        public sealed class ModuleReport
        {
            internal ModuleReport(string productId, string module, SourceMod source, string notice)
            { ProductId = productId; Module = module; Source = source; Notice = notice; }

            public string ProductId { get; }
            public string Module { get; }
            public SourceMod Source { get; }
            public string Notice { get; }
        }

        private static readonly List<ModuleReport> reports = new List<ModuleReport>();
        private static readonly List<string> notices = new List<string>();

        /// <summary>Modules currently stepped aside.</summary>
        public static IReadOnlyList<ModuleReport> Reports => reports.AsReadOnly();
        /// <summary>Every notice given so far, oldest first.</summary>
        public static IReadOnlyList<string> Notices => notices.AsReadOnly();

        public static void Declare(string productId, string displayName, IEnumerable<SourceMod> sources)
        {
            if (string.IsNullOrEmpty(productId)) throw new ArgumentException("A product id is required.", nameof(productId));
            Plugin.Services.StepAside.declarations[productId] = new StepAsideService.Declaration
            {
                DisplayName = displayName ?? productId,
                Sources = (sources ?? Enumerable.Empty<SourceMod>()).Where(s => s != null).GroupBy(s => s.Guid).Select(g => g.First()).ToList()
            };
        }

        /// <summary>
        /// Records that a module steps aside for a source. A new report gives one notice, taken from
        /// the product's translation catalog key (with the source name as {0}) when given, shown to the local player.
        /// </summary>
        public static void ReportModule(string productId, string module, SourceMod source, string catalog, string key)
        {
            if (string.IsNullOrEmpty(productId) || string.IsNullOrEmpty(module) || source == null)
                throw new ArgumentException("Product, module and source are required.");
            // A module may step aside for several sources at once: one report and one notice per source.
            if (reports.Any(r => r.ProductId == productId && r.Module == module && r.Source.Guid == source.Guid)) return;
            string text = catalog != null && key != null ? CyribexTranslations.Lookup(catalog, key, source.Name) : null;
            if (string.IsNullOrEmpty(text)) text = module + " steps aside for " + source.Name + ".";
            reports.Add(new ModuleReport(productId, module, source, text));
            notices.Add(text);
            global::Player local = global::Player.m_localPlayer;
            if (local != null) local.Message(global::MessageHud.MessageType.Center, text);
        }

        public static void WithdrawModule(string productId, string module) =>
            reports.RemoveAll(r => r.ProductId == productId && r.Module == module);

        internal static void Reset() { reports.Clear(); notices.Clear(); }
    }
}
