/*
 * Looks up the mod's display strings by key in a JSON table embedded in the assembly, shaped as
 * key to language name to text. Init must come first; the table is loaded on the first lookup and
 * kept for the session. Each lookup prefers the game's current language and falls back to english.
 * When even english is missing it returns the key itself, warning once for each missing entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using BepInEx.Logging;
using SandSailorStudio.Localization;

namespace AskaShared.Game
{
    /// <summary>
    /// The mod's own strings, read from the embedded Strings.json table, in the game's language
    /// with english as the fallback and the key itself when even that is missing.
    /// </summary>
    public static class ModStrings
    {
        private const string FallbackLanguage = "english";
        private static ManualLogSource _log;
        private static string _prefix;
        private static Dictionary<string, Dictionary<string, string>> _table;
        private static bool _loadFailed;

        public static void Init(ManualLogSource log, string logPrefix)
        {
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _prefix = logPrefix ?? throw new ArgumentNullException(nameof(logPrefix));
        }

        public static string Get(string key) => Lookup(key);

        public static string Get(string key, params object[] args)
        {
            string text = Lookup(key);
            // With no arguments the text is returned as is, so braces in it are never parsed.
            if (args == null || args.Length == 0) return text;
            try
            {
                return string.Format(text, args);
            }
            catch (FormatException ex)
            {
                // Unlike missing text, a bad placeholder warns on every call, and the unformatted
                // text is shown.
                _log.LogWarning($"{_prefix} '{key}' has a bad placeholder: {ex.Message}");
                return text;
            }
        }

        private static string Lookup(string key)
        {
            // Init supplies the log that every warning goes through, so a lookup made before it
            // throws.
            if (_log is null)
                throw new InvalidOperationException("ModStrings.Get was called before ModStrings.Init.");

            Dictionary<string, Dictionary<string, string>> table = Table();
            // A failed load leaves the table null, so every key shows as itself.
            if (table == null) return key;

            // English is required: without it the key is shown, even if the current language has
            // text.
            if (!table.TryGetValue(key, out Dictionary<string, string> texts)
                || !texts.TryGetValue(FallbackLanguage, out string english)
                || string.IsNullOrEmpty(english))
            {
                WarnOnce(key, "'" + key + "' has no english text; showing the key");
                return key;
            }

            string language = CurrentLanguage();
            if (texts.TryGetValue(language, out string text) && !string.IsNullOrEmpty(text)) return text;

            // Keyed by both key and language, so each missing translation warns once per language.
            WarnOnce(key + "/" + language, $"'{key}' has no {language} text; showing english");
            return english;
        }

        private static string CurrentLanguage()
        {
            LocalizationManager manager = LocalizationManager.Instance;
            if (manager == null) return FallbackLanguage;
            return Name(manager.SystemLanguage);
        }

        private static string Name(Language language)
            => language != Language.English ? language.ToString() : FallbackLanguage;

        private static void WarnOnce(string id, string message)
        {
            if (_warned.Add(id))
                _log.LogWarning($"{_prefix} {message}");
        }

        private static Dictionary<string, Dictionary<string, string>> Table()
        {
            // Once the table has loaded or failed, that result is reused, so a broken table logs
            // its error a single time.
            if (_table != null || _loadFailed) return _table;

            Assembly assembly = Assembly.GetExecutingAssembly();
            // The table is looked for under the assembly's name followed by .Strings.json.
            string resource = assembly.GetName().Name + ".Strings.json";
            try
            {
                using Stream stream = assembly.GetManifestResourceStream(resource);
                if (stream == null)
                    throw new InvalidOperationException("the embedded resource '" + resource + "' is missing");
                using StreamReader reader = new StreamReader(stream);
                _table = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(reader.ReadToEnd(), (JsonSerializerOptions)null);
            }
            catch (Exception ex)
            {
                _loadFailed = true;
                _log.LogError($"{_prefix} the string table could not be read, every string shows its key: {ex}");
            }
            return _table;
        }

        private static readonly HashSet<string> _warned = new();
    }
}
