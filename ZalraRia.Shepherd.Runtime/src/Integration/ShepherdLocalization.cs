/*
 * This loads each supported language's JSON catalog from embedded resources and registers them
 * together as the "shepherd" product translations. Lookups return the key itself when no catalog
 * is registered or the catalog returns null. Initialize releases any earlier registration first,
 * so calling it again replaces the catalog, and Shutdown disposes and clears it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Shepherd.Runtime.Integration
{
    public static class ShepherdLocalization
    {
        private static CyribexTranslations catalog;

        public static void Initialize(BepInEx.BepInPlugin metadata, BepInEx.Logging.ManualLogSource log)
        {
            Shutdown();
            // Language names are compared ignoring case, so two names that differ only in case
            // would make Add throw.
            Dictionary<string, string> catalogs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Assembly assembly = typeof(ShepherdLocalization).Assembly;
            foreach (string supported in CyribexLanguages.Supported)
            {
                using (Stream stream = assembly.GetManifestResourceStream("Shepherd.localization."+supported+".json"))
                {
                    // Languages without an embedded resource are skipped.
                    if (stream != null) using (StreamReader reader = new StreamReader(stream)) catalogs.Add(supported, reader.ReadToEnd());
                }
            }
            catalog = CyribexTranslations.Register(metadata, new ProductTranslations("shepherd", catalogs),
                null, log);
        }
        public static string Text(string key) => catalog?.Text(key) ?? key;
        public static string Format(string key, params object[] arguments) => catalog?.Format(key, arguments) ?? key;
        public static string Token(string key) => ShepherdText.Token(key);
        public static void Tick() => catalog?.Update();
        public static void Shutdown()
        {
            catalog?.Dispose();
            catalog=null;
        }
    }
}
