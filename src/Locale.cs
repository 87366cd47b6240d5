/*
 * Polls the game's selected language at most once per second. When the language changes, it maps
 * the name to a code and sets the glossary chain to that code, its base language for regional
 * codes, then "en" and "de".
 */
using System.Collections.Generic;
using DeepTip.Core;

namespace DeepTip;

/// <summary>
/// Follows the game's selected language and sets the glossary's locale chain.
/// </summary>
internal static class Locale
{
    private static string last;
    private static float nextCheck;

    /// <summary>
    /// Both Spanish variants share "es", and Brazilian Portuguese gets the regional "pt-br".
    /// </summary>
    private static readonly Dictionary<string, string> Codes = new()
    {
        ["English"] = "en",
        ["German"] = "de",
        ["French"] = "fr",
        ["Spanish"] = "es",
        ["Spanish_Latam"] = "es",
        ["Italian"] = "it",
        ["Portuguese_European"] = "pt",
        ["Portuguese_Brazilian"] = "pt-br",
        ["Russian"] = "ru",
        ["Polish"] = "pl",
        ["Czech"] = "cs",
        ["Slovak"] = "sk",
        ["Hungarian"] = "hu",
        ["Romanian"] = "ro",
        ["Bulgarian"] = "bg",
        ["Greek"] = "el",
        ["Turkish"] = "tr",
        ["Ukrainian"] = "uk",
        ["Swedish"] = "sv",
        ["Norwegian"] = "no",
        ["Danish"] = "da",
        ["Finnish"] = "fi",
        ["Icelandic"] = "is",
        ["Dutch"] = "nl",
        ["Estonian"] = "et",
        ["Latvian"] = "lv",
        ["Lithuanian"] = "lt",
        ["Croatian"] = "hr",
        ["Serbian"] = "sr",
        ["Slovenian"] = "sl",
        ["Japanese"] = "ja",
        ["Korean"] = "ko",
        ["Chinese"] = "zh",
        ["Chinese_Trad"] = "zh-tw",
        ["Thai"] = "th",
        ["Vietnamese"] = "vi",
        ["Indonesian"] = "id",
        ["Arabic"] = "ar",
        ["Hindi"] = "hi",
    };

    /// <summary>
    /// A name missing from the table is lowercased, e.g. "Esperanto" gives "esperanto".
    /// </summary>
    internal static string CodeOf(string language) =>
        Codes.TryGetValue(language, out var code) ? code : language.ToLowerInvariant();

    internal static void Update(float now)
    {
        if (now < nextCheck) return;
        // The next check is scheduled before anything else, so a missing Localization instance is
        // simply retried a second later.
        nextCheck = now + 1f;

        var language = Localization.instance?.GetSelectedLanguage();
        // last is set only after a non-empty name, so an unchanged language does no work.
        if (string.IsNullOrEmpty(language) || language == last) return;
        last = language;

        var code = CodeOf(language);
        var fallbacks = new List<string>();
        // For example, "pt-br" gives the chain pt-br, pt, en, de.
        if (code.Contains("-")) fallbacks.Add(code.Split('-')[0]);
        fallbacks.Add("en");
        fallbacks.Add("de");
        Glossary.SetLocale(code, fallbacks);
        Plugin.Log.LogInfo("Language " + language + " → glossary chain " + string.Join(", ", Glossary.Chain));
    }
}
