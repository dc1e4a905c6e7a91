// Stand-in for the Crucible framework: languages and product translation catalogs (JSON objects of key to text).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Newtonsoft.Json.Linq;

namespace ZalraRia.Cyribex.Crucible
{
    public static class CyribexLanguages
    {
        public const string English = "en";
        private static readonly string[] supported = { "en", "de", "fr", "es", "pl", "ru", "pt-BR", "zh-CN" };
        private static ConfigEntry<string> setting;
        private static string current = English;

        public static IEnumerable<string> Supported => supported;

        /// <summary>The UI language: the Crucible plug-in's "Language" setting when loaded, English by default.</summary>
        public static string Current
        {
            get
            {
                string value = setting != null ? setting.Value : current;
                return string.IsNullOrWhiteSpace(value) ? English : value.Trim();
            }
            set
            {
                if (setting != null) setting.Value = value ?? English;
                else current = value ?? English;
            }
        }

        internal static void Bind(ConfigFile config)
        {
            setting = config?.Bind("General", "Language", English,
                new ConfigDescription("UI language code: " + string.Join(", ", supported) + ".", null));
        }
    }

    public sealed class ProductTranslations
    {
        public ProductTranslations(string productKey, IReadOnlyDictionary<string, string> catalogs)
        {
            if (string.IsNullOrEmpty(productKey)) throw new ArgumentException("A product key is required.", nameof(productKey));
            ProductKey = productKey;
            Catalogs = catalogs ?? new Dictionary<string, string>();
        }

        public string ProductKey { get; }
        /// <summary>Language code to the JSON text of that language's catalog.</summary>
        public IReadOnlyDictionary<string, string> Catalogs { get; }
    }

    /// <summary>A product's registered catalogs. Text falls back to English, then to the key itself.</summary>
    public sealed class CyribexTranslations : IDisposable
    {
        private static readonly List<CyribexTranslations> live = new List<CyribexTranslations>();
        private readonly Dictionary<string, Dictionary<string, string>> languages =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        private readonly Func<string> language;
        private readonly ManualLogSource log;
        private Dictionary<string, string> active;

        private CyribexTranslations(string productKey, Func<string> language, ManualLogSource log)
        { ProductKey = productKey; this.language = language; this.log = log; }

        public string ProductKey { get; }
        public string Language { get; private set; }

        /// <summary>Parses each catalog; a catalog that is not a JSON object of strings is logged and skipped.</summary>
        public static CyribexTranslations Register(BepInPlugin metadata, ProductTranslations translations,
            Func<string> language, ManualLogSource log)
        {
            if (translations == null) throw new ArgumentNullException(nameof(translations));
            var result = new CyribexTranslations(translations.ProductKey, language, log);
            foreach (var pair in translations.Catalogs)
            {
                try
                {
                    var texts = new Dictionary<string, string>(StringComparer.Ordinal);
                    foreach (var property in JObject.Parse(pair.Value).Properties())
                        if (property.Value.Type == JTokenType.String) texts[property.Name] = (string)property.Value;
                    result.languages[pair.Key] = texts;
                }
                catch (Exception exception)
                {
                    log?.LogError("Translation catalog " + translations.ProductKey + "/" + pair.Key + " skipped (" +
                        (metadata?.GUID ?? "?") + "): " + exception.Message);
                }
            }
            result.Update();
            live.Add(result);
            return result;
        }

        public string Text(string key)
        {
            if (key == null) return "";
            if (active != null && active.TryGetValue(key, out string text)) return text;
            if (languages.TryGetValue(CyribexLanguages.English, out var english) && english.TryGetValue(key, out text)) return text;
            return key;
        }

        /// <summary>string.Format over the text with the invariant culture; a broken pattern gives the bare text.</summary>
        public string Format(string key, params object[] args)
        {
            string text = Text(key);
            try { return string.Format(CultureInfo.InvariantCulture, text, args ?? Array.Empty<object>()); }
            catch (FormatException exception)
            {
                log?.LogWarning("Translation " + ProductKey + "/" + key + " does not fit its arguments: " + exception.Message);
                return text;
            }
        }

        /// <summary>Follows the current language; called every frame.</summary>
        public void Update()
        {
            string wanted = language?.Invoke() ?? CyribexLanguages.Current;
            if (wanted == Language && active != null) return;
            Language = wanted;
            languages.TryGetValue(wanted ?? "", out active);
            // The game's own texts: "$cyribex_<product>_<key>" tokens name this catalog's words, English underneath.
            languages.TryGetValue(CyribexLanguages.English, out var english);
            foreach (var texts in new[] { english, active })
                if (texts != null)
                    foreach (var pair in texts) Localization.instance.AddWord("cyribex_" + ProductKey + "_" + pair.Key, pair.Value);
        }

        public void Dispose()
        {
            live.Remove(this);
            languages.Clear();
            active = null;
        }

        /// <summary>A live product catalog's formatted text, or null when no product by that key has it.</summary>
        internal static string Lookup(string productKey, string key, params object[] args)
        {
            CyribexTranslations catalog = live.LastOrDefault(t => t.ProductKey == productKey);
            if (catalog == null) return null;
            catalog.Update();
            string text = catalog.Format(key, args);
            return text == key ? null : text;
        }
    }
}
