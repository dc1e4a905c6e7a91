/*
 * Maps other plugins' settings onto Shepherd's dotted "section.key" setting paths. SimpleYaml
 * flattens indented YAML into dotted paths and SourceConfig reads INI-style section/key/value
 * entries. SourceImport.Plan runs the text for a source through one of these readers and a fixed
 * mapping table, collecting values to set and skip notes in an ImportPlan whose Report prints
 * both. SourceModules.Decide works on its own: it turns the installed plugin names and their known
 * switches into which areas each source still owns.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Shepherd.Conversion;

public static class SimpleYaml
{
    /// <summary>
    /// A key with an empty value becomes a parent, pushed with its indent, and each later line
    /// first pops every parent at its own indent or deeper; so "breeding:" at indent 0 followed by
    /// "  enabled: true" at indent 2 yields "breeding.enabled" = "true". A repeated path keeps its
    /// last value.
    /// </summary>
    public static Dictionary<string, string> Read(string? text)
    {
        Dictionary<string, string> values = new(StringComparer.Ordinal);
        List<(int Indent, string Key)> stack = new();
        int sequenceIndent = -1;
        // Carriage returns are dropped so CRLF text splits cleanly on line feeds.
        foreach (string raw in (text ?? "").Replace("\r", "").Split('\n'))
        {
            string clean = StripComment(raw);
            if (clean.Trim().Length == 0) continue;
            // Only leading spaces count as indent; a tab is not measured.
            int indent = clean.Length - clean.TrimStart(' ').Length;
            string line = clean.Trim();
            // Once a "-" item line is seen, every deeper line belongs to that sequence and is
            // skipped; the first line at or left of its indent ends the sequence.
            if (sequenceIndent >= 0 && indent > sequenceIndent) continue;
            if (sequenceIndent >= 0 && indent <= sequenceIndent) sequenceIndent = -1;
            while (stack.Count > 0 && stack[stack.Count - 1].Indent >= indent) stack.RemoveAt(stack.Count - 1);
            // The item line itself is recorded nowhere, so sequence contents never reach the
            // result.
            if (line.StartsWith("-", StringComparison.Ordinal)) { sequenceIndent = indent; continue; }

            int separator = line.IndexOf(':');
            // Lines with no colon, or a colon in first position, carry no key and are ignored.
            if (separator <= 0) continue;
            string key = line.Substring(0, separator).Trim();
            string value = Unquote(line.Substring(separator + 1).Trim());
            string path = string.Join(".", stack.Select(s => s.Key).Concat(new[] { key }));
            // Because unquoting runs first, a value written as "" also makes the key a parent
            // rather than an entry.
            if (value.Length == 0) stack.Add((indent, key));
            else values[path] = value;
        }
        return values;
    }

    /// <summary>
    /// Strips one outer pair of brackets, splits on every comma, unquotes each trimmed part and
    /// drops empty ones, so "[a, 'b', ]" gives a and b.
    /// </summary>
    public static IReadOnlyList<string> List(string? value)
    {
        string trimmed = (value ?? "").Trim();
        if (trimmed.StartsWith("[", StringComparison.Ordinal) && trimmed.EndsWith("]", StringComparison.Ordinal))
            trimmed = trimmed.Substring(1, trimmed.Length - 2);
        return trimmed.Split(',').Select(p => Unquote(p.Trim())).Where(p => p.Length > 0).ToList();
    }

    /// <summary>
    /// A "#" starts a comment only outside quotes and at line start or after a space, so "a#b"
    /// survives; a quote closes only on the same quote character.
    /// </summary>
    private static string StripComment(string line)
    {
        char quote = '\0';
        for (int i = 0; i < line.Length; i++)
        {
            char ch = line[i];
            if (quote != '\0') { if (ch == quote) quote = '\0'; }
            else if (ch == '\'' || ch == '"') quote = ch;
            else if (ch == '#' && (i == 0 || line[i - 1] == ' ')) return line.Substring(0, i);
        }
        return line;
    }

    /// <summary>
    /// Removes one matching pair of outer quotes and leaves the inside as it is, with no escape
    /// handling.
    /// </summary>
    private static string Unquote(string v)
    {
        if (v.Length >= 2 && (v[0] == '\'' || v[0] == '"') && v[v.Length - 1] == v[0]) return v.Substring(1, v.Length - 2);
        return v;
    }
}

public readonly struct SourceEntry
{
    public SourceEntry(string section, string key, string value) { Section = section; Key = key; Value = value; }
    public string Section { get; }
    public string Key { get; }
    public string Value { get; }
}

/// <summary>
/// Trim also removes a trailing carriage return. Entries before any "[section]" header get an empty
/// section, the split is on the first "=" so values may contain "=", and repeated keys are all kept
/// in order.
/// </summary>
public static class SourceConfig
{
    public static IReadOnlyList<SourceEntry> Parse(string? text)
    {
        List<SourceEntry> entries = new();
        string section = "";
        foreach (string raw in (text ?? "").Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            if (line[0] == '[' && line[line.Length - 1] == ']') { section = line.Substring(1, line.Length - 2).Trim(); continue; }
            int separator = line.IndexOf('=');
            if (separator <= 0) continue;
            string key = line.Substring(0, separator).Trim();
            if (key.Length == 0) continue;
            entries.Add(new SourceEntry(section, key, line.Substring(separator + 1).Trim()));
        }
        return entries;
    }
}

public sealed class ImportPlan
{
    public ImportSource Source { get; }
    public Dictionary<string, string> Values { get; } = new(StringComparer.Ordinal);
    public List<string> Notes { get; } = new();
    internal ImportPlan(ImportSource source) { Source = source; }
    /// <summary>
    /// Set lines come in dictionary enumeration order, followed by every note.
    /// </summary>
    public string Report() => "Source: " + Source + "\n" + string.Join("\n", Values.Select(v => "Set " + v.Key + " = " + v.Value).Concat(Notes));
}

public static class SourceImport
{
    /// <summary>
    /// Every source other than the two named ones, EliteCreaturesReborn included, maps to the YAML
    /// file name.
    /// </summary>
    public static string FileName(ImportSource source)
    {
        switch (source)
        {
            case ImportSource.GrindstoneSkills: return "com.GrindstoneSkills.cfg";
            case ImportSource.AutoFeedRedux: return "vapok.mods.AutoFeedRedux.cfg";
            default: return "creature_rules.yml";
        }
    }

    private static readonly Dictionary<string, string> mappings = BuildMappings();

    /// <summary>
    /// Keys are "section.key" in the source file and values are "section.key" in Shepherd; Same
    /// maps each "|"-separated name to the identical name in the target section.
    /// </summary>
    private static Dictionary<string, string> BuildMappings()
    {
        Dictionary<string, string> map = new(StringComparer.Ordinal);
        void Set(string section, string key, string targetSection, string targetKey) =>
            map[section + "." + key] = targetSection + "." + targetKey;
        void Same(string section, string target, string names)
        {
            foreach (string name in names.Split('|')) Set(section, name, target, name);
        }

        Set("Synced Settings", "Enable Auto Feeder", "2 - Feeding", "Container Feeding");
        Set("Synced Settings", "Feed Range in Meters", "2 - Feeding", "Container Range");
        Set("Synced Settings", "Require Move to Feed", "2 - Feeding", "Require Move To Feed");
        Set("Synced Settings", "Disallow Animal", "2 - Feeding", "Disallow Animals");
        Same("Synced Settings", "2 - Feeding", "Move Proximity|Disallow Feed|Protect Feed Containers");

        Set("23 - Husbandry", "Husbandry Enabled", "1 - General", "Husbandry Enabled");
        Same("23 - Husbandry", "4 - Husbandry", "Keeper Range|Animal Lore Level|Show Callouts");
        Same("24 - Taming", "5 - Taming", "Taming Speed At 100|Fed Duration At 100|Taming Levels|Calm Level|Calm Break Time");
        Same("25 - Breeding", "6 - Breeding", "Breeding Speed At 100|Growth Speed At 100|Better Offspring At 100|Max Offspring Level|Twins At 100|Content Duration|Content Breeding Bonus");
        Set("25 - Breeding", "Herd Size At 100", "7 - Herd", "Herd Size At 100");
        Same("26 - Animal Yield", "8 - Yield", "Butcher Yield At 100|Produce Chance At 100|Produce Interval|Extra Honey At 100");
        Same("27 - Companions", "9 - Companions", "Pack Damage At 100|Pack Toughness At 100");
        Set("27 - Companions", "Feeder Level", "3 - Troughs", "Build Level");
        Set("27 - Companions", "Feeder Range", "2 - Feeding", "Trough Range");
        Set("27 - Companions", "Feeder Recipe", "3 - Troughs", "Feed Barrel Recipe");
        Same("28 - Husbandry Experience", "10 - Experience", "Experience Multiplier|Taming Experience|Tamed Experience|Discovery Multiplier|Feeding Experience|Birth Experience|Petting Experience|Butchering Experience|Honey Experience");
        return map;
    }

    public static ImportPlan Plan(ImportSource source, string? text)
    {
        ImportPlan plan = new(source);
        // The YAML source recognises only two paths; every other flattened path becomes a skip
        // note.
        if (source == ImportSource.EliteCreaturesReborn)
        {
            foreach (var pair in SimpleYaml.Read(text))
            {
                if (pair.Key == "breeding.enabled")
                {
                    // A value bool.TryParse rejects aborts the whole plan with an exception
                    // instead of adding a note.
                    if (!bool.TryParse(pair.Value, out bool enabled)) throw new ArgumentException("Invalid breeding.enabled.");
                    if (enabled) plan.Values["6 - Breeding.Star Inheritance"] = "BestParentUniform";
                    else plan.Notes.Add("Skip breeding.enabled=false: source inheritance is disabled.");
                }
                else if (pair.Key == "breeding.mutation chance") plan.Values["6 - Breeding.Mutation Chance"] = pair.Value;
                else plan.Notes.Add("Skip " + pair.Key + ": outside Shepherd mappings.");
            }
            return plan;
        }
        foreach (SourceEntry entry in SourceConfig.Parse(text))
        {
            string path = entry.Section + "." + entry.Key;
            string? target;
            // Only the AutoFeedRedux file supplies Synced Settings; every other
            // source supplies only the other sections.
            bool forThisSource = source == ImportSource.AutoFeedRedux
                ? entry.Section == "Synced Settings"
                : entry.Section != "Synced Settings";
            // An entry in a section that does not belong to this source is noted as skipped even
            // when its path is mapped; two entries with the same target leave the later value.
            if (forThisSource && mappings.TryGetValue(path, out target)) plan.Values[target] = entry.Value;
            else plan.Notes.Add("Skip " + path + ": outside Shepherd mappings.");
        }
        return plan;
    }
}

/// <summary>
/// The setters are internal, so callers only receive the values Decide filled in.
/// </summary>
public sealed class SourceModuleDecision
{
    public bool Feeding { get; internal set; }
    public bool Husbandry { get; internal set; }
    public bool Inheritance { get; internal set; }
    public bool Containers { get; internal set; }
}

/// <summary>Decides which areas an installed source plugin still owns.</summary>
public static class SourceModules
{
    public const string AutoFeedRedux = "vapok.mods.AutoFeedRedux";
    public const string GrindstoneSkills = "com.GrindstoneSkills";
    public const string EliteCreaturesReborn = "gglasgow.elitecreaturesreborn";
    public const string OpenKeep = "milkyteam.openkeep";

    /// <summary>
    /// An installed source owns its area unless its own switch for that area
    /// is known to be off; an unknown switch counts as on.
    /// </summary>
    public static SourceModuleDecision Decide(
        System.Collections.Generic.IEnumerable<string> installed,
        bool? gsHusbandry, bool? ecrBreeding, bool? openKeepPets)
    {
        // Plugin names match case-sensitively, and duplicate names collapse.
        HashSet<string> owners = new HashSet<string>(installed, StringComparer.Ordinal);
        // GrindstoneSkills keeps ownership when its husbandry switch is true or unknown, and then
        // owns both feeding and husbandry.
        bool gsNative = owners.Contains(GrindstoneSkills) && gsHusbandry != false;
        return new SourceModuleDecision
        {
            Feeding = owners.Contains(AutoFeedRedux) || gsNative,
            Husbandry = gsNative,
            Inheritance =
                owners.Contains(EliteCreaturesReborn) && ecrBreeding != false,
            Containers =
                owners.Contains(OpenKeep) && openKeepPets != false
        };
    }
}
