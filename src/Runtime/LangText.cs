/*
 * Loads the mod's translated strings from JSON files that match the game's current language,
 * layered over English. GameLanguage reads the code from the game's I2 localization manager,
 * narrows it to one of the shipped codes and builds a fallback chain that starts with English.
 * LangText.Reload loads each code in that chain into one shared dictionary, so later, more
 * specific files overwrite earlier keys and untranslated keys keep their English text. Get returns
 * the caller's fallback for any key missing from every file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Branedor.Sulfur.DeadeyeInstinct.Runtime
{
    internal static class GameLanguage
    {
        public const string FallbackCode = "en";

        /// <summary>
        /// Codes that have a lang file; Resolve only ever returns one of these, so order matters
        /// where two codes share a base language, as zh-CN does with zh-TW.
        /// </summary>
        private static readonly string[] ShippedCodes =
        {
            "en", "sv", "fr", "it", "de", "es", "pt", "ru", "pl",
            "ja", "ko", "zh-CN", "tr", "zh-TW", "ar"
        };

        public static string CurrentCode()
        {
            try
            {
                string code = I2.Loc.LocalizationManager.CurrentLanguageCode;
                if (string.IsNullOrEmpty(code)) return null;
                // A bare "zh" from the game is read as Traditional Chinese; without this, Resolve
                // would match the first zh entry, zh-CN.
                return code == "zh" ? "zh-TW" : code;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static bool IsRightToLeft()
        {
            try
            {
                return I2.Loc.LocalizationManager.IsRight2Left;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static string FixRightToLeft(string text)
        {
            try
            {
                return I2.Loc.LocalizationManager.FixRTL_IfNeeded(text, 0, false);
            }
            catch (Exception)
            {
                return text;
            }
        }

        /// <summary>
        /// Examples: "de" gives [en, de], "zh-TW" gives [en, zh-CN, zh-TW], and an unsupported code
        /// such as "xx" gives only [en]. The last element is the language actually asked for.
        /// </summary>
        public static List<string> FallbackChain(string languageCode)
        {
            List<string> chain = new List<string> { FallbackCode };
            string resolved = Resolve(languageCode);
            if (resolved == "zh-TW") chain.Add("zh-CN");
            if (!chain.Contains(resolved)) chain.Add(resolved);
            return chain;
        }

        /// <summary>
        /// Matches an exact code first, ignoring case ("EN" gives "en"). Next it matches the base
        /// language: "pt-BR" has no exact match, reduces to "pt" and gives "pt". Otherwise it falls
        /// back to English.
        /// </summary>
        private static string Resolve(string languageCode)
        {
            if (string.IsNullOrEmpty(languageCode)) return FallbackCode;

            for (int i = 0; i < ShippedCodes.Length; i++)
            {
                if (string.Equals(ShippedCodes[i], languageCode, StringComparison.OrdinalIgnoreCase)) return ShippedCodes[i];
            }

            string language = LanguageOf(languageCode);
            for (int i = 0; i < ShippedCodes.Length; i++)
            {
                if (string.Equals(LanguageOf(ShippedCodes[i]), language, StringComparison.OrdinalIgnoreCase)) return ShippedCodes[i];
            }

            return FallbackCode;
        }

        private static string LanguageOf(string languageCode)
        {
            int separator = languageCode.IndexOf('-');
            return separator > 0 ? languageCode.Substring(0, separator) : languageCode;
        }
    }

    internal static class LangText
    {
        /// <summary>
        /// Expected JSON shape: {"entries":[{"key":"...","value":"..."}]}.
        /// </summary>
        [DataContract]
        private sealed class LangFile
        {
            [DataMember(Name = "entries")]
            public LangEntry[] Entries;
        }

        [DataContract]
        private sealed class LangEntry
        {
            [DataMember(Name = "key")]
            public string Key;

            [DataMember(Name = "value")]
            public string Value;
        }

        /// <summary>
        /// Keys are ordinal, so lookups are case-sensitive; every pass of Reload writes here, with
        /// later passes overwriting earlier values.
        /// </summary>
        private static readonly Dictionary<string, string> Strings = new Dictionary<string, string>(StringComparer.Ordinal);

        public static string GameCode { get; private set; }
        public static int LoadedCount { get { return Strings.Count; } }
        public static string LoadedFrom { get; private set; }
        public static string LastLoadNote { get; private set; }

        public static bool Reload(string pluginDirectory)
        {
            string code = GameLanguage.CurrentCode();
            // Returns false when the game has no language yet or the language is unchanged since
            // the last load, leaving the current strings in place.
            if (code == null || code == GameCode) return false;

            Strings.Clear();
            LoadedFrom = null;
            LastLoadNote = null;

            List<string> chain = GameLanguage.FallbackChain(code);
            for (int pass = 0; pass < chain.Count; pass++)
            {
                // Only the final code in the chain is the one asked for, so only its success sets
                // LoadedFrom and only its failure writes the fallback note.
                bool requested = pass == chain.Count - 1;
                LoadFirstMatch(pluginDirectory, chain[pass], requested);
            }

            // Set even when nothing was found, so a missing file is not retried until the game's
            // language changes.
            GameCode = code;
            return true;
        }

        public static string Get(string key, string englishFallback)
        {
            string value;
            // An empty stored value counts as missing, so a blank translation shows the English
            // fallback.
            if (!Strings.TryGetValue(key, out value) || string.IsNullOrEmpty(value))
                return englishFallback;
            return value;
        }

        /// <summary>
        /// Search order: a lang folder under the plugin directory, then the plugin directory
        /// itself, then a lang folder beside it in the parent directory.
        /// </summary>
        private static IEnumerable<string> CandidateDirectories(string pluginDirectory)
        {
            if (string.IsNullOrEmpty(pluginDirectory)) yield break;
            yield return Path.Combine(pluginDirectory, "lang");
            yield return pluginDirectory;

            DirectoryInfo parent = null;
            try
            {
                parent = Directory.GetParent(pluginDirectory);
            }
            catch (Exception)
            {
                parent = null;
            }
            if (parent != null) yield return Path.Combine(parent.FullName, "lang");
        }

        private static void LoadFirstMatch(string pluginDirectory, string code, bool requested)
        {
            foreach (string directory in CandidateDirectories(pluginDirectory))
            {
                if (LoadInto(directory, code))
                {
                    if (requested) LoadedFrom = directory;
                    return;
                }
            }

            // A note already set by LoadInto, such as a read failure, is kept rather than replaced
            // by this general one.
            if (requested && LastLoadNote == null)
                LastLoadNote = "no readable " + code + ".json near " + (pluginDirectory ?? "<unknown>");
        }

        private static bool LoadInto(string directory, string code)
        {
            string path = Path.Combine(directory, code + ".json");
            if (!File.Exists(path)) return false;

            try
            {
                LangFile file;
                byte[] bytes = File.ReadAllBytes(path);
                using (MemoryStream stream = new MemoryStream(bytes))
                {
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(LangFile));
                    file = serializer.ReadObject(stream) as LangFile;
                }

                if (file == null || file.Entries == null)
                {
                    LastLoadNote = "no entries in " + path;
                    return false;
                }

                // Right-to-left reshaping is applied once here, using the game's setting at load
                // time.
                bool rightToLeft = GameLanguage.IsRightToLeft();
                int count = 0;
                for (int i = 0; i < file.Entries.Length; i++)
                {
                    LangEntry entry = file.Entries[i];
                    // Entries without a key or value are skipped; a null value is skipped, but an
                    // empty one is stored.
                    if (entry == null || string.IsNullOrEmpty(entry.Key) || entry.Value == null) continue;
                    Strings[entry.Key] = rightToLeft ? GameLanguage.FixRightToLeft(entry.Value) : entry.Value;
                    count++;
                }
                // A file with no usable entry reports failure, so LoadFirstMatch tries the next
                // directory.
                return count > 0;
            }
            catch (Exception failure)
            {
                LastLoadNote = failure.GetType().Name + " reading " + path;
                return false;
            }
        }
    }
}
