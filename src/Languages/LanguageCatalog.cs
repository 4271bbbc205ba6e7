namespace FastOCR.Languages;

/// <summary>
/// The Windows OCR language packs, the languages read with another pack (stand-ins) and the
/// languages Windows cannot read; and the rules that match language tags to them.
/// </summary>
public static class LanguageCatalog
{
    /// <summary>The OCR packs Windows offers as capabilities, by their capability tags.</summary>
    public static IReadOnlyList<LanguagePack> Packs { get; } = new LanguagePack[]
    {
        new("ar-SA", "Arabic"),
        new("bg-BG", "Bulgarian"),
        new("bs-Latn-BA", "Bosnian (Latin)"),
        new("cs-CZ", "Czech"),
        new("da-DK", "Danish"),
        new("de-DE", "German"),
        new("el-GR", "Greek"),
        new("en-GB", "English (United Kingdom)"),
        new("en-US", "English (United States)"),
        new("es-ES", "Spanish (Spain)"),
        new("es-MX", "Spanish (Mexico)"),
        new("fi-FI", "Finnish"),
        new("fr-CA", "French (Canada)"),
        new("fr-FR", "French (France)"),
        new("hr-HR", "Croatian"),
        new("hu-HU", "Hungarian"),
        new("it-IT", "Italian"),
        new("ja-JP", "Japanese"),
        new("ko-KR", "Korean"),
        new("nb-NO", "Norwegian (Bokmål)"),
        new("nl-NL", "Dutch"),
        new("pl-PL", "Polish"),
        new("pt-BR", "Portuguese (Brazil)"),
        new("pt-PT", "Portuguese (Portugal)"),
        new("ro-RO", "Romanian"),
        new("ru-RU", "Russian"),
        new("sk-SK", "Slovak"),
        new("sl-SI", "Slovenian"),
        new("sr-Cyrl-RS", "Serbian (Cyrillic)"),
        new("sr-Latn-RS", "Serbian (Latin)"),
        new("sv-SE", "Swedish"),
        new("tr-TR", "Turkish"),
        new("zh-CN", "Chinese (Simplified)"),
        new("zh-HK", "Chinese (Traditional, Hong Kong)"),
        new("zh-TW", "Chinese (Traditional, Taiwan)"),
    };

    /// <summary>Languages no pack reads, most asked-for first.</summary>
    public static IReadOnlyList<UnsupportedLanguage> Unsupported { get; } = new UnsupportedLanguage[]
    {
        new("Hindi", "hindi"),
        new("Hebrew", "hebrew"),
        new("Thai", "thai"),
        new("Vietnamese", "vietnamese"),
        new("Bengali", "bengali"),
        new("Tamil", "tamil"),
        new("Urdu", "urdu"),
        new("Georgian", "georgian"),
        new("Armenian", "armenian"),
        new("Amharic", "amharic"),
    };

    /// <summary>The pack that serves a tag: the same tag, else the same language and script.</summary>
    public static LanguagePack? FindPack(string tag) =>
        MatchInstalled(tag, Packs.Select(p => p.ApiTag).ToArray()) is { } match
            ? Packs.First(p => p.ApiTag == match)
            : null;

    /// <summary>
    /// The tag among <paramref name="tags"/> that reads <paramref name="language"/>: the same tag
    /// (ignoring case), else one of the same language and script, preferring the same region;
    /// null when none does.
    /// </summary>
    public static string? MatchInstalled(string language, IReadOnlyCollection<string> tags)
    {
        if (tags.FirstOrDefault(t => string.Equals(t, language, StringComparison.OrdinalIgnoreCase)) is { } exact)
        {
            return exact;
        }
        var wanted = Parse(language);
        string? sameScript = null;
        foreach (var tag in tags)
        {
            var have = Parse(tag);
            if (have.Language != wanted.Language
                || (have.Script != null && wanted.Script != null && have.Script != wanted.Script))
            {
                continue;
            }
            if (wanted.Region != null && have.Region == wanted.Region)
            {
                return tag;
            }
            sameScript ??= tag;
        }
        return sameScript;
    }

    /// <summary>
    /// The picker's groups: every installed pack, the stand-ins an installed pack can read, and
    /// the unsupported languages. Installed tags outside the catalog are named by
    /// <paramref name="displayNameForTag"/>.
    /// </summary>
    public static LanguagePicker BuildPicker(IReadOnlyCollection<string> installed,
        Func<string, string?> displayNameForTag)
    {
        var packs = installed
            .Select(tag => PackChoice(tag, FindPack(tag)?.DisplayName ?? displayNameForTag(tag) ?? tag))
            .OrderBy(choice => choice.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        var standIns = LanguageResolver.StandIns
            .Select(standIn => ResolveChoice(standIn.Key, installed))
            .Where(choice => choice is { Kind: LanguageChoiceKind.StandIn })
            .Select(choice => choice!)
            .ToList();
        return new LanguagePicker(packs, standIns, Unsupported);
    }

    /// <summary>
    /// The choice a key stands for with the packs installed now: a saved choice key, a freshly
    /// installed pack tag or a suggested language key all resolve to the installed pack that reads
    /// them, else to a stand-in; null when nothing installed can read it.
    /// </summary>
    public static LanguageChoice? ResolveChoice(string? key, IReadOnlyCollection<string> installed)
    {
        if (string.IsNullOrEmpty(key))
        {
            return null;
        }
        return MatchInstalled(key, installed) is { } tag
            ? PackChoice(tag, FindPack(tag)?.DisplayName ?? tag)
            : StandInChoice(key, installed);
    }

    private static LanguageChoice PackChoice(string tag, string displayName) =>
        new(tag, displayName, tag, LanguageChoiceKind.Pack);

    /// <summary>A stand-in for the key, served by the first of its packs that is installed.</summary>
    private static LanguageChoice? StandInChoice(string key, IReadOnlyCollection<string> installed)
    {
        foreach (var (standInKey, displayName, packs) in LanguageResolver.StandIns)
        {
            if (!string.Equals(standInKey, Parse(key).Language, StringComparison.Ordinal))
            {
                continue;
            }
            foreach (var pack in packs)
            {
                if (MatchInstalled(pack, installed) is { } tag)
                {
                    return new LanguageChoice(standInKey, displayName, tag, LanguageChoiceKind.StandIn);
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Splits a BCP-47 tag into language, script and region. Chinese without a script takes
    /// Traditional for Taiwan, Hong Kong and Macao and Simplified for any other region.
    /// </summary>
    private static (string Language, string? Script, string? Region) Parse(string tag)
    {
        var parts = tag.Split('-', '_');
        string language = parts[0].ToLowerInvariant();
        string? script = parts.Skip(1).FirstOrDefault(p => p.Length == 4)?.ToLowerInvariant();
        string? region = parts.Skip(1).FirstOrDefault(p => p.Length == 2 || (p.Length == 3 && p.All(char.IsAsciiDigit)))
            ?.ToUpperInvariant();
        if (language == "zh" && script == null && region != null)
        {
            script = region is "TW" or "HK" or "MO" ? "hant" : "hans";
        }
        return (language, script, region);
    }
}
