/*
 * Offers each import source to the Cyribex conversion service, then turns a confirmed preview into
 * a guarded batch write into this plugin's config. Preview reads and hashes the source's reference
 * file, plans its values, converts each one to its target setting's native type within the
 * setting's bounds, adds the imported-sources marker, and writes a text report. The returned
 * document records the source hash, a hash of the target config and the session generation. Apply
 * and every target call run Admission again, so any change after the preview aborts the write.
 * Every public entry point must run on the constructing thread once both plugins report ready.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using ZalraRia.Shepherd.Conversion;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Shepherd.Runtime.Integration
{
    public sealed class ShepherdImport : IDisposable
    {
        public const string Section = "Import";
        private readonly ConfigFile config;
        private readonly CyribexLog log;
        /// <summary>
        /// Comma-separated names of sources already imported. A source stays available for import
        /// only while its name is absent here, and Preview appends the name whenever at least one
        /// value maps.
        /// </summary>
        private readonly ConfigEntry<string> marker;
        private readonly List<IDisposable> registrations = new List<IDisposable>();
        /// <summary>
        /// This is recorded at construction, and Check rejects calls made from any other thread.
        /// </summary>
        private readonly int thread = Thread.CurrentThread.ManagedThreadId;
        private bool disposed;
        public ShepherdImport(ConfigFile config, CyribexLog log)
        {
            this.config = config; this.log = log;
            marker = CyribexConfig.BindHidden(config, Section, "Imported Sources", "",
                "Managed by Shepherd: sources already imported.", ConfigScope.World);
            foreach (ImportSource source in Enum.GetValues(typeof(ImportSource)))
            {
                ImportSource current = source;
                SourceMod owner = ShepherdSources.Source(current);
                // The id has the form "shepherd." plus the lowercase source name. The availability
                // lambda goes false after Dispose, when the reference file is gone, or once the
                // marker lists the source. Apply accepts only a PreviewDocument.
                registrations.Add(CyribexConversion.Register(new ConversionRegistration(
                    "shepherd." + current.ToString().ToLowerInvariant(), "com.cyribex.shepherd", owner.Guid,
                    owner.Name, () => !disposed && File.Exists(SourcePath(current)) &&
                    !marker.Value.Split(',').Contains(current.ToString()),
                    () => Preview(current), (document, choices, backup) =>
                    Apply(document as PreviewDocument ?? throw new ArgumentException("Wrong Shepherd preview."), choices, backup))));
            }
        }
        private static string Id(ConfigEntryBase entry) => entry.Definition.Section + "." + entry.Definition.Key;
        /// <summary>
        /// Single throws when no key matches the id or when more than one does, so a planned key
        /// with no bound setting fails the whole call.
        /// </summary>
        private ConfigEntryBase Entry(string id) => config[config.Keys.Single(k => k.Section + "." + k.Key == id)];
        private static string SourcePath(ImportSource source) =>
            Path.Combine(Paths.ConfigPath, SourceImport.FileName(source));
        private void Check()
        {
            if (disposed || thread != Thread.CurrentThread.ManagedThreadId || !Plugin.Ready || !ZalraRia.Cyribex.Crucible.Plugin.IsReady)
                throw new InvalidOperationException("Shepherd importer is unavailable on this thread.");
        }
        private static string Read(string path, out string hash)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The limit is 1024 × 1024 = 1,048,576 bytes, checked before any hashing or
                // decoding.
                if (stream.Length > 1024 * 1024) throw new IOException("Reference config exceeds 1 MiB.");
                // The hash covers the raw bytes. It is uppercase hex with the dashes removed,
                // which makes 64 characters.
                using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                // Hashing read the stream to its end, so it is rewound before decoding the text.
                stream.Position = 0;
                // The encoding throws on invalid UTF-8 instead of substituting characters, and a
                // byte-order mark may override it.
                using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false, true), true)) return reader.ReadToEnd();
            }
        }
        /// <summary>
        /// This combines the saved file text ("missing" if there is no file) with every bound
        /// entry's serialized value, sorted ordinally by section and then key. Changes made only in
        /// memory therefore also change the hash.
        /// </summary>
        private string TargetHash()
        {
            string file = File.Exists(config.ConfigFilePath) ? Read(config.ConfigFilePath, out string ignored) : "missing";
            string values = string.Join("\n", config.Keys.OrderBy(k => k.Section, StringComparer.Ordinal)
                .ThenBy(k => k.Key, StringComparer.Ordinal).Select(k => k.Section + "." + k.Key + "=" + config[k].GetSerializedValue()));
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(file + "\n" + values))).Replace("-", "");
        }
        public PreviewDocument Preview(ImportSource source)
        {
            Check(); string hash; string reference = Read(SourcePath(source), out hash);
            ImportPlan plan = SourceImport.Plan(source, reference);
            Dictionary<string, object> native = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> pair in plan.Values)
            {
                ConfigEntryBase entry = Entry(pair.Key);
                object value;
                // An unreadable value goes on as its text, so the converter reports it as an error.
                try { value = TomlTypeConverter.ConvertToValue(pair.Value, entry.SettingType); }
                catch (Exception) { native[Id(entry)] = pair.Value; continue; }
                // Out-of-range values are brought into bounds here rather than rejected. For
                // example, 15 in a 0–10 range becomes 10.
                if (entry.Description.AcceptableValues != null) value = entry.Description.AcceptableValues.Clamp(value);
                native[Id(entry)] = value;
            }
            // Empty pieces are dropped, so an empty marker plus source X gives "X" and not ",X".
            // Distinct keeps a repeated preview from listing X twice.
            if (native.Count > 0) native[Id(marker)] = string.Join(",",
                marker.Value.Split(',').Where(p => p.Length > 0).Append(source.ToString()).Distinct());
            // Each target gets its own rule, mapping "source.<id>" directly to the setting id.
            List<ConversionRule> rules = new List<ConversionRule>(); List<KeyValuePair<string, string>> source_values = new List<KeyValuePair<string, string>>();
            foreach (KeyValuePair<string, object> pair in native)
            {
                ConfigEntryBase entry = Entry(pair.Key); string sourceId = "source." + pair.Key;
                rules.Add(new ConversionRule(sourceId, pair.Key, entry.SettingType.Name, "", false,
                    entry.SettingType == typeof(KeyboardShortcut)));
                // Converted values are serialized back to text. Values that failed conversion are
                // still their raw strings, so the cast holds.
                source_values.Add(new KeyValuePair<string, string>(sourceId,
                    entry.SettingType.IsInstanceOfType(pair.Value) ? TomlTypeConverter.ConvertToString(pair.Value, entry.SettingType) : (string)pair.Value));
            }
            ConfigConverter converter = new ConfigConverter(new ConversionMapping(1, source.ToString(), 0, rules));
            PreviewDocument document = new PreviewDocument(this, plan, converter,
                converter.Preview(source_values), hash, TargetHash(), ZalraRia.Cyribex.Crucible.Plugin.Session.Generation);
            // The report goes to Cyribex/shepherd/import-<source>.txt under the config folder and
            // is overwritten on each preview.
            string reportPath = Path.Combine(Paths.ConfigPath, "Cyribex", "shepherd", "import-" + source.ToString().ToLowerInvariant() + ".txt");
            Directory.CreateDirectory(Path.GetDirectoryName(reportPath));
            File.WriteAllText(reportPath, document.ToString(), new UTF8Encoding(false));
            return document;
        }
        /// <summary>
        /// This throws unless the entry has metadata owned by this product whose decision is
        /// allowed and needs no server amendment.
        /// </summary>
        private void Editable(ConfigEntryBase entry)
        {
            if (!CyribexConfig.TryGetMetadata(entry, out ConfigEntryMetadata metadata) ||
                metadata.ProductId != "com.cyribex.shepherd" || !metadata.Decision.Allowed ||
                metadata.Decision.RequiresServerAmendment) throw new InvalidOperationException(
                "Apply on the authority machine while this target is editable: " + Id(entry));
        }
        private void Admission(PreviewDocument document)
        {
            Check();
            if (!ReferenceEquals(document.Owner, this)) throw new ArgumentException("Preview belongs to another importer.");
            // The source file is read again only to recompute its hash. A file deleted since the
            // preview makes this throw.
            Read(SourcePath(document.Plan.Source), out string sourceHash);
            // A preview goes stale if the session generation, the source bytes or the target
            // config changed after it was taken.
            if (document.Generation != ZalraRia.Cyribex.Crucible.Plugin.Session.Generation ||
                document.SourceSha256 != sourceHash || document.TargetSha256 != TargetHash())
                throw new InvalidOperationException("Source, target or session changed; preview again.");
            if (document.Conversion.Errors.Count != 0) throw new ArgumentException("Preview contains invalid values.");
            // Every mapped target must still be editable here, including the marker entry.
            foreach (ConversionValue value in document.Conversion.Values) Editable(Entry(value.TargetId));
        }
        private string Apply(PreviewDocument document, IReadOnlyDictionary<string, string> resolutions, bool backup)
        {
            // A caller that declines the backup is refused before any check runs.
            if (!backup) throw new InvalidOperationException("Shepherd import requires a backup.");
            Admission(document);
            // This returns before any amend when nothing was mapped.
            if (document.Conversion.Values.Count == 0) return "No mapped changes.";
            // Resolution keys are split by the "binding:" prefix, and Substring(8) drops those 8
            // characters. For example, "binding:Input.Jump" becomes "Input.Jump".
            Dictionary<string, string> choices = resolutions.Where(p =>
                !p.Key.StartsWith("binding:", StringComparison.Ordinal)).ToDictionary(p => p.Key, p => p.Value);
            Dictionary<string, string> bindings = resolutions.Where(p =>
                p.Key.StartsWith("binding:", StringComparison.Ordinal)).ToDictionary(
                p => p.Key.Substring(8), p => p.Value);
            ConversionResult result = null;
            // Admission runs again inside the batch callback because state can change between the
            // outer check and the amend. If the batch is not applied, or the callback never
            // produced a result, the import is refused.
            if (!CyribexConfig.AmendBatch("com.cyribex.shepherd", document.Conversion.Values
                .Select(v => Entry(v.TargetId)).Distinct().ToArray(), () =>
            {
                Admission(document);
                result = document.Converter.Apply(document.Conversion,
                    new CheckedTarget(this, document), choices, bindings);
            }, null).Applied || result == null)
                throw new InvalidOperationException("Current authority or synchronization refused the import.");
            string message = ShepherdLocalization.Format("import_done", result.Written,
                ShepherdSources.Source(document.Plan.Source).Name);
            log.Info(message); return message;
        }
        /// <summary>
        /// A second call does nothing. After the first call, availability checks return false and
        /// Check throws.
        /// </summary>
        public void Dispose()
        { if (disposed) return; disposed = true; foreach (IDisposable item in registrations) item.Dispose(); registrations.Clear(); }
        /// <summary>
        /// This wraps the config's conversion target so that validation, backup and write each
        /// re-run Admission against the preview first.
        /// </summary>
        private sealed class CheckedTarget : IValidatedConversionTarget
        {
            private readonly ShepherdImport owner; private readonly PreviewDocument preview; private readonly IConversionTarget target;
            internal CheckedTarget(ShepherdImport owner, PreviewDocument preview)
            { this.owner = owner; this.preview = preview; target = CyribexConversion.Target(owner.config); }
            public int SchemaVersion => target.SchemaVersion;
            public void Validate(IReadOnlyDictionary<string, object> values)
            {
                owner.Admission(preview); ((IValidatedConversionTarget)target).Validate(values);
                foreach (KeyValuePair<string, object> pair in values)
                {
                    ConfigEntryBase entry = owner.Entry(pair.Key);
                    // Values not already of the setting's type are rendered with invariant culture
                    // and parsed as TOML.
                    object native = entry.SettingType.IsInstanceOfType(pair.Value) ? pair.Value :
                        TomlTypeConverter.ConvertToValue(Convert.ToString(pair.Value, CultureInfo.InvariantCulture), entry.SettingType);
                    // Out-of-range values are rejected here, whereas Preview clamps them.
                    if (entry.Description.AcceptableValues != null && !entry.Description.AcceptableValues.IsValid(native))
                        throw new ArgumentException("Invalid target: " + pair.Key);
                }
            }
            /// <summary>
            /// A backup needs the config file on disk, so an unsaved config stops the import.
            /// </summary>
            public void Backup() { owner.Admission(preview); if (!File.Exists(owner.config.ConfigFilePath)) throw
                new IOException("Save Shepherd config before importing."); target.Backup(); }
            public void WriteAtomic(IReadOnlyDictionary<string, object> values) { owner.Admission(preview); target.WriteAtomic(values); }
        }
        /// <summary>
        /// This is an immutable snapshot. Owner, Converter and Generation are internal, so
        /// Admission can tie a document to the importer and session that made it.
        /// </summary>
        public sealed class PreviewDocument
        {
            internal PreviewDocument(ShepherdImport owner, ImportPlan plan, ConfigConverter converter, ConversionPreview conversion,
                string sourceHash, string targetHash, long generation)
            { Owner = owner; Plan = plan; Converter = converter; Conversion = conversion; SourceSha256 = sourceHash; TargetSha256 = targetHash; Generation = generation; }
            internal ShepherdImport Owner { get; }
            internal ConfigConverter Converter { get; }
            internal long Generation { get; }
            public ImportPlan Plan { get; }
            public ConversionPreview Conversion { get; }
            public string SourceSha256 { get; }
            public string TargetSha256 { get; }
            public override string ToString()
            {
                // The marker entry is left out of the value listing. Errors and binding collisions
                // follow it, then both hashes.
                return Plan.Report() + "\nActual target values (after native bounds):\n" +
                    string.Join("\n", Conversion.Values.Where(v => v.TargetId != "Import.Imported Sources")
                    .Select(v => v.TargetId + " = " + Convert.ToString(v.Value, CultureInfo.InvariantCulture))) +
                    "\n" + string.Join("\n", Conversion.Errors.Concat(Conversion.BindingConflicts.Select(
                    c => "Binding collision: " + c.TargetId))) + "\nSource SHA256: " + SourceSha256 +
                    "\nTarget SHA256: " + TargetSha256;
            }
        }
    }
}
