// Stand-in for the game's Localization ($token lookup) (Valheim is not available here).
using System.Collections.Generic;
using System.Text.RegularExpressions;

public partial class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();

    /// Words by token without the '$' (e.g. "item_wood" -> "Wood"); unknown tokens stay as written.
    public Dictionary<string, string> m_translations = new Dictionary<string, string>();

    private static readonly Regex Token = new Regex(@"\$[A-Za-z0-9_]+");

    public void AddWord(string key, string value) { m_translations[key.TrimStart('$')] = value; }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        return Token.Replace(text, m => m_translations.TryGetValue(m.Value.Substring(1), out string word) ? word : m.Value);
    }
}
