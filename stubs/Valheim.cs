// Stand-in for Valheim, the game: its Localization, which selects a language and turns $word keys into text.
using System.Text.RegularExpressions;

public class Localization
{
    public static Localization instance { get; } = new Localization();
    private string language = "English";
    public string GetSelectedLanguage() { return language; }
    public bool SetupLanguage(string language)
    {
        if (string.IsNullOrEmpty(language)) return false;
        this.language = language;
        return true;
    }
    /// <summary>
    /// No table here, unlike Valheim: every key comes back bracketed.
    /// </summary>
    public string Translate(string word) { return "[" + word + "]"; }
    public string Localize(string text) { return Regex.Replace(text, @"\$(\w+)", match => Translate(match.Groups[1].Value)); }
}
