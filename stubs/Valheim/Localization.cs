// Stand-in for the game's Localization: a plain stand-in (replaces $tokens in a text by the words added for them; $KEY_<button> by the key bound to the button).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

public class Localization
{
    public static Localization m_instance;

    public static Localization instance
    {
        get
        {
            if (m_instance == null)
            {
                m_instance = new Localization();
                m_instance.SetupLanguage(UnityEngine.PlayerPrefs.GetString("language", "English"));
            }
            return m_instance;
        }
    }

    private static readonly Regex s_token = new Regex(@"\$([A-Za-z0-9_]+)", RegexOptions.Compiled);

    public string m_language = "English";
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public string GetSelectedLanguage() => m_language;
    public List<string> GetLanguages() => new List<string> { "English" };

    // Sets the language; the game's own words are not shipped here, so the table starts empty.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupLanguage(string language)
    {
        m_language = string.IsNullOrEmpty(language) ? "English" : language;
        m_translations.Clear();
        return true;
    }

    public void AddWord(string key, string text) => m_translations[key] = text;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return s_token.Replace(text, match =>
        {
            string word = match.Groups[1].Value;
            if (word.StartsWith("KEY_"))
            {
                string button = word.Substring(4);
                return ZInput.instance != null ? ZInput.instance.GetBoundKeyString(button, false) : button;
            }
            return m_translations.TryGetValue(word, out string found) ? Localize(found) : match.Value;
        });
    }

    public string Localize(string text, params string[] words)
    {
        for (int i = 0; i < words.Length; i++) text = text.Replace("$" + (i + 1), words[i]);
        return Localize(text);
    }

    public bool TryTranslate(string word, out string translated) => m_translations.TryGetValue(word.TrimStart('$'), out translated);
}
