// Stand-in for the Crucible framework: settings import offers, the rule-based converter and the config-file target.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace ZalraRia.Cyribex.Crucible
{
    public interface IConversionTarget
    {
        int SchemaVersion { get; }
        void Backup();
        /// <summary>Writes every value ("Section.Key" to value) or none.</summary>
        void WriteAtomic(IReadOnlyDictionary<string, object> values);
    }

    public interface IValidatedConversionTarget : IConversionTarget
    {
        void Validate(IReadOnlyDictionary<string, object> values);
    }

    /// <summary>An import the framework offers: its availability, preview and apply are the product's callbacks.</summary>
    public sealed class ConversionRegistration
    {
        private readonly Func<bool> available;
        private readonly Func<object> preview;
        private readonly Func<object, IReadOnlyDictionary<string, string>, bool, string> apply;

        public ConversionRegistration(string id, string productId, string sourceGuid, string sourceName, Func<bool> available,
            Func<object> preview, Func<object, IReadOnlyDictionary<string, string>, bool, string> apply)
        {
            if (string.IsNullOrEmpty(id)) throw new ArgumentException("An import needs an id.", nameof(id));
            Id = id; ProductId = productId; SourceGuid = sourceGuid; SourceName = sourceName;
            this.available = available ?? throw new ArgumentNullException(nameof(available));
            this.preview = preview ?? throw new ArgumentNullException(nameof(preview));
            this.apply = apply ?? throw new ArgumentNullException(nameof(apply));
        }

        public string Id { get; }
        public string ProductId { get; }
        public string SourceGuid { get; }
        public string SourceName { get; }

        public bool IsAvailable()
        {
            try { return available(); }
            catch (Exception) { return false; }
        }

        public object Preview() => preview();

        public string Apply(object document, IReadOnlyDictionary<string, string> resolutions, bool backup = true) =>
            apply(document, resolutions ?? new Dictionary<string, string>(), backup);
    }

    public static class CyribexConversion
    {
        private sealed class Lease : IDisposable
        {
            internal ConversionRegistration Registration;
            public void Dispose() => registrations.Remove(Registration);
        }

        private static readonly List<ConversionRegistration> registrations = new List<ConversionRegistration>();

        /// <summary>Every registered import.</summary>
        public static IReadOnlyList<ConversionRegistration> Registrations => registrations.AsReadOnly();

        /// <summary>The imports offered now: available, and of an active product.</summary>
        public static IReadOnlyList<ConversionRegistration> Offered =>
            registrations.Where(r => CyribexAuthority.ProductActive(r.ProductId, out _) && r.IsAvailable()).ToList();

        public static IDisposable Register(ConversionRegistration registration)
        {
            if (registration == null) throw new ArgumentNullException(nameof(registration));
            if (registrations.Any(r => r.Id == registration.Id)) throw new InvalidOperationException("Import already registered: " + registration.Id);
            registrations.Add(registration);
            return new Lease { Registration = registration };
        }

        public static IConversionTarget Target(ConfigFile config) => new ConfigFileTarget(config);

        internal static void Reset() => registrations.Clear();
    }

    public sealed class ConversionRule
    {
        public ConversionRule(string sourceId, string targetId, string typeName, string fallbackValue, bool required, bool keyboardShortcut)
        {
            SourceId = sourceId; TargetId = targetId; TypeName = typeName; FallbackValue = fallbackValue ?? "";
            Required = required; IsKeyboardShortcut = keyboardShortcut;
        }

        public string SourceId { get; }
        public string TargetId { get; }
        /// <summary>The target's type name (Type.Name), e.g. "Single", "Boolean", "KeyboardShortcut".</summary>
        public string TypeName { get; }
        /// <summary>Used when the source has no value; empty for none.</summary>
        public string FallbackValue { get; }
        public bool Required { get; }
        public bool IsKeyboardShortcut { get; }
    }

    public sealed class ConversionMapping
    {
        public ConversionMapping(int format, string sourceName, int targetSchema, List<ConversionRule> rules)
        {
            if (format != 1) throw new NotSupportedException("Unknown mapping format " + format + ".");
            Format = format; SourceName = sourceName; TargetSchema = targetSchema;
            Rules = (rules ?? new List<ConversionRule>()).AsReadOnly();
        }

        public int Format { get; }
        public string SourceName { get; }
        /// <summary>The target schema the mapping is written for; 0 for any.</summary>
        public int TargetSchema { get; }
        public IReadOnlyList<ConversionRule> Rules { get; }
    }

    public sealed class ConversionValue
    {
        internal ConversionValue(string sourceId, string targetId, object value) { SourceId = sourceId; TargetId = targetId; Value = value; }
        public string SourceId { get; }
        public string TargetId { get; }
        public object Value { get; }
    }

    /// <summary>Two targets that would get the same key binding.</summary>
    public sealed class BindingConflict
    {
        internal BindingConflict(string targetId, string otherTargetId, string binding)
        { TargetId = targetId; OtherTargetId = otherTargetId; Binding = binding; }
        public string TargetId { get; }
        public string OtherTargetId { get; }
        public string Binding { get; }
    }

    public sealed class ConversionPreview
    {
        internal ConversionPreview(List<ConversionValue> values, List<string> errors, List<BindingConflict> conflicts)
        { Values = values.AsReadOnly(); Errors = errors.AsReadOnly(); BindingConflicts = conflicts.AsReadOnly(); }

        public IReadOnlyList<ConversionValue> Values { get; }
        public IReadOnlyList<string> Errors { get; }
        public IReadOnlyList<BindingConflict> BindingConflicts { get; }
    }

    public sealed class ConversionResult
    {
        internal ConversionResult(int written, int skipped) { Written = written; Skipped = skipped; }
        public int Written { get; }
        public int Skipped { get; }
    }

    public sealed class ConfigConverter
    {
        private static readonly Dictionary<string, Type> knownTypes = new Dictionary<string, Type>(StringComparer.Ordinal)
        {
            ["Boolean"] = typeof(bool), ["Int32"] = typeof(int), ["Int64"] = typeof(long), ["Single"] = typeof(float),
            ["Double"] = typeof(double), ["String"] = typeof(string), ["KeyboardShortcut"] = typeof(KeyboardShortcut)
        };

        public ConfigConverter(ConversionMapping mapping) { Mapping = mapping ?? throw new ArgumentNullException(nameof(mapping)); }

        public ConversionMapping Mapping { get; }

        /// <summary>
        /// Reads each rule's source value as the rule's type. Values of types it does not know stay text for the
        /// target to read. Unreadable or missing required values become errors; equal key bindings become conflicts.
        /// </summary>
        public ConversionPreview Preview(IEnumerable<KeyValuePair<string, string>> sourceValues)
        {
            var source = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var pair in sourceValues ?? Enumerable.Empty<KeyValuePair<string, string>>()) source[pair.Key] = pair.Value;
            var values = new List<ConversionValue>();
            var errors = new List<string>();
            var conflicts = new List<BindingConflict>();
            var bindings = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (ConversionRule rule in Mapping.Rules)
            {
                if (!source.TryGetValue(rule.SourceId, out string text))
                {
                    if (rule.FallbackValue.Length > 0) text = rule.FallbackValue;
                    else { if (rule.Required) errors.Add(rule.SourceId + ": missing value."); continue; }
                }
                object value = text;
                Type type = rule.IsKeyboardShortcut ? typeof(KeyboardShortcut) : knownTypes.TryGetValue(rule.TypeName ?? "", out Type known) ? known : null;
                if (type != null)
                {
                    try { value = TomlTypeConverter.ConvertToValue(text, type); }
                    catch (Exception) { errors.Add(rule.SourceId + ": '" + text + "' is not a " + rule.TypeName + "."); continue; }
                }
                if (rule.IsKeyboardShortcut && value is KeyboardShortcut shortcut && shortcut.MainKey != KeyCode.None)
                {
                    string binding = TomlTypeConverter.ConvertToString(shortcut, typeof(KeyboardShortcut));
                    if (bindings.TryGetValue(binding, out string other)) conflicts.Add(new BindingConflict(rule.TargetId, other, binding));
                    else bindings[binding] = rule.TargetId;
                }
                values.Add(new ConversionValue(rule.SourceId, rule.TargetId, value));
            }
            return new ConversionPreview(values, errors, conflicts);
        }

        /// <summary>
        /// Writes a clean preview: a choice "skip" leaves a target out; each binding conflict needs a binding
        /// resolution "keep" (leave the target out) or "apply". Then Validate (if the target validates), Backup
        /// and WriteAtomic, in that order.
        /// </summary>
        public ConversionResult Apply(ConversionPreview preview, IConversionTarget target,
            IReadOnlyDictionary<string, string> choices, IReadOnlyDictionary<string, string> bindings)
        {
            if (preview == null) throw new ArgumentNullException(nameof(preview));
            if (target == null) throw new ArgumentNullException(nameof(target));
            if (preview.Errors.Count != 0) throw new InvalidOperationException("The preview has errors.");
            if (Mapping.TargetSchema != 0 && target.SchemaVersion != Mapping.TargetSchema)
                throw new InvalidOperationException("Target schema " + target.SchemaVersion + " does not match " + Mapping.TargetSchema + ".");
            var skip = new HashSet<string>(StringComparer.Ordinal);
            foreach (BindingConflict conflict in preview.BindingConflicts)
            {
                string resolution = null;
                bindings?.TryGetValue(conflict.TargetId, out resolution);
                if (resolution == "keep") skip.Add(conflict.TargetId);
                else if (resolution != "apply") throw new InvalidOperationException("Unresolved binding conflict: " + conflict.TargetId);
            }
            var values = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (ConversionValue value in preview.Values)
            {
                string choice = null;
                choices?.TryGetValue(value.TargetId, out choice);
                if (choice == "skip" || skip.Contains(value.TargetId)) continue;
                values[value.TargetId] = value.Value;
            }
            if (target is IValidatedConversionTarget validated) validated.Validate(values);
            target.Backup();
            target.WriteAtomic(values);
            return new ConversionResult(values.Count, preview.Values.Count - values.Count);
        }
    }

    /// <summary>A BepInEx config file as an import target: validated, backed up, then written through its entries.</summary>
    public sealed class ConfigFileTarget : IValidatedConversionTarget
    {
        private readonly ConfigFile config;

        public ConfigFileTarget(ConfigFile config) { this.config = config ?? throw new ArgumentNullException(nameof(config)); }

        public int SchemaVersion => 1;
        /// <summary>The copy made by the last Backup, or null.</summary>
        public string LastBackupPath { get; private set; }

        public void Validate(IReadOnlyDictionary<string, object> values)
        {
            foreach (var pair in values) Native(Entry(pair.Key), pair.Value);
        }

        public void Backup()
        {
            string path = config.ConfigFilePath;
            if (!File.Exists(path)) throw new FileNotFoundException("No config file to back up.", path);
            string backup = path + "." + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + ".bak";
            File.Copy(path, backup, true);
            LastBackupPath = backup;
        }

        public void WriteAtomic(IReadOnlyDictionary<string, object> values)
        {
            // Everything is read first, so a bad value writes nothing; a failed write restores the old values.
            var planned = values.Select(pair => { ConfigEntryBase entry = Entry(pair.Key); return (entry, Native(entry, pair.Value)); }).ToList();
            var before = planned.Select(p => (p.entry, p.entry.GetSerializedValue())).ToList();
            bool saveEach = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;
            try
            {
                foreach (var (entry, value) in planned) entry.BoxedValue = value;
            }
            catch
            {
                foreach (var (entry, text) in before) entry.SetSerializedValue(text);
                throw;
            }
            finally
            {
                config.SaveOnConfigSet = saveEach;
            }
            config.Save();
        }

        private ConfigEntryBase Entry(string id)
        {
            var matches = config.Keys.Where(k => k.Section + "." + k.Key == id).ToList();
            if (matches.Count != 1) throw new ArgumentException("Unknown or ambiguous target: " + id);
            return config[matches[0]];
        }

        private static object Native(ConfigEntryBase entry, object value)
        {
            object native = value != null && entry.SettingType.IsInstanceOfType(value) ? value
                : TomlTypeConverter.ConvertToValue(Convert.ToString(value, CultureInfo.InvariantCulture), entry.SettingType);
            if (entry.Description?.AcceptableValues != null && !entry.Description.AcceptableValues.IsValid(native))
                throw new ArgumentException("Value out of range for " + entry.Definition.Section + "." + entry.Definition.Key);
            return native;
        }
    }
}
