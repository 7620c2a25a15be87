using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;

namespace Birdheim
{
    /// <summary>
    /// The mod's own strings, in the language the game is set to.
    ///
    /// The catalogs are embedded resources, one flat JSON object of key to text per language,
    /// compiled in as <c>lang/&lt;language&gt;.json</c>. A key missing from the active language
    /// falls back to the English catalog, and then to the key itself.
    /// </summary>
    internal static class Loc
    {
        private static string                                s_language;

        private static Dictionary<string, string>          s_current;

        /// <summary>
        /// The translation for this key, in the language the game is using — or the English text,
        /// or the key itself where there is none.
        /// </summary>
        public static string L(string key) { return In(Current(), key); }

        /// <summary>
        /// The same, in English.
        /// </summary>
        public static string En(string key) { return In(null, key); }

        private static string In(Dictionary<string, string> catalog, string key)
        {
            if (key == null)
                return null;

            if (catalog != null && catalog.TryGetValue(key, out string words) && !string.IsNullOrEmpty(words))
                return words;

            Dictionary<string, string> english = Catalog("English");

            if (english == null || !english.TryGetValue(key, out words))
                return key;

            return words;
        }

        /// <summary>
        /// Nothing: marks a string that is deliberately not translated.
        /// </summary>
        public static string N(string key) { return key; }

        /// <summary>
        /// The same, formatted with these arguments. If the translation's slots do not fit the
        /// arguments, the English text is formatted instead.
        /// </summary>
        public static string L(string key, params object[] args)
        {
            string words = L(key);

            try
            {
                return string.Format(CultureInfo.InvariantCulture, words, args);
            }
            catch (System.FormatException)
            {
                return string.Format(CultureInfo.InvariantCulture, En(key), args);
            }
        }

        /// <summary>
        /// Declares a localisation token of the mod's own, bound to a catalog key, and returns it
        /// in the form to put in a prefab's fields. The token is registered at once, and again at
        /// every change of language.
        /// </summary>
        public static string Word(string token, string key)
        {
            token = "birdheim_" + token;
            s_words[token] = key;
            Localization.m_instance?.AddWord(token, L(key));
            return "$" + token;
        }

        /// <summary>
        /// Binds a token the game resolves itself, to a key of the mod's own catalog.
        /// </summary>
        public static void Token(string token, string key)
        {
            s_words[token] = key;
            Localization.m_instance?.AddWord(token, L(key));
        }

        /// <summary>
        /// A name made for a sentence — lower-cased in English, and as it is in every other language.
        /// </summary>
        public static string InSentence(string name)
        {
            return Language == "English" && name != null ? name.ToLowerInvariant() : name;
        }

        /// <summary>
        /// The language this game is played in, as Valheim names it.
        /// </summary>
        public static string Language
        {
            get => s_language ?? (Localization.m_instance == null ? "English" : Localization.m_instance.GetSelectedLanguage());
        }

        private static Dictionary<string, string> Current()
        {
            string language = Language;

            if (language == s_language)
                return s_current;

            s_language = language;

            return s_current = Catalog(language);
        }

        // One embedded catalog per language, read once and remembered, a missing one too.
        private static Dictionary<string, string> Catalog(string language)
        {
            if (s_catalogs.TryGetValue(language, out Dictionary<string, string> catalog))
                return catalog;

            Dictionary<string, string> result = null;

            Stream resource = typeof(Loc).Assembly.GetManifestResourceStream("Birdheim.lang." + language + ".json");

            if (resource != null)
            {
                using (resource)
                using (StreamReader reader = new StreamReader(resource, Encoding.UTF8))
                {
                    try
                    {
                            result = FlatJson(reader.ReadToEnd());
                    }
                    catch (Exception e)
                    {
                        BirdheimPlugin.Log.LogWarning($"lang/{language}.json could not be read: {e.Message}");
                    }
                }
            }

            s_catalogs[language] = result; // memoize negative too: a missing catalog isn't worth re-reading

            return result;
        }

        // The languages the mod ships catalogs for besides English.
        public static readonly string[] Languages = { "German", "French", "Spanish", "Portuguese_Brazilian", "Russian", "Chinese" };

        private static readonly Dictionary<string, Dictionary<string, string>> s_catalogs = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// Every token registered with the game, and the catalog key it is bound to.
        /// </summary>
        private static readonly Dictionary<string, string> s_words = new Dictionary<string, string>();

        // A flat JSON object whose every value is a string. Hand-parsed rather than a JSON
        // dependency: this is one known, generated shape.
        internal static Dictionary<string, string> FlatJson(string json)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            int at = 0;

            Skip(json, ref at); Expect(json, ref at, '{'); Skip(json, ref at);

            if (at < json.Length && json[at] == '}')
                return result;

            while (true)
            {
                Skip(json, ref at); string key = Text(json, ref at);
                Skip(json, ref at); Expect(json, ref at, ':'); Skip(json, ref at);

                result[key] = Text(json, ref at);
                Skip(json, ref at);

                if (at < json.Length && json[at] == ',') { at++; continue; }

                break;
            }

            Expect(json, ref at, '}');

            return result;
        }

        private static void Skip(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) { i++; } }

        private static void Expect(string s, ref int i, char c)
        {
            if (i >= s.Length || s[i] != c)
                throw new FormatException($"'{c}' expected at {i}");

            i++;
        }

        private static string Text(string s, ref int i)
        {
            Expect(s, ref i, '"');

            StringBuilder sb = new StringBuilder();

            while (i < s.Length && s[i] != '"')
            {
                char c = s[i++];

                if (c != '\\') { sb.Append(c); continue; }

                char e = s[i++];

                switch (e)
                {
                    case 'n':
                        sb.Append('\n'); break;
                    case 't':
                        sb.Append('\t'); break;
                    case 'r':
                        sb.Append('\r'); break;
                    case 'b':
                        sb.Append('\b'); break;
                    case 'f':
                        sb.Append('\f'); break;
                    case 'u':
                    {
                        sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber));
                        i += 4;
                        break;
                    }
                    default:
                        sb.Append(e); break;
                }
            }

            Expect(s, ref i, '"');

            return sb.ToString();
        }

        private sealed class FormatException : Exception
        {
            public FormatException(string message) : base(message) { }
        }

        // Whenever the game sets up a language, the mod's tokens are registered again in it.
        [HarmonyPatch(typeof(Localization), nameof(Localization.SetupLanguage))]
        private static class Localization_SetupLanguage
        {
            private static void Postfix(Localization __instance, string language)
            {
                s_language = language;
                s_current = Catalog(s_language);

                foreach (KeyValuePair<string, string> word in s_words)
                    __instance.AddWord(word.Key, In(s_current, word.Value));

                // The configuration's texts follow the language too.
                Settings.Translate();
            }
        }
    }
}
