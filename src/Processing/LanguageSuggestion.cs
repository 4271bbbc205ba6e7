namespace FastOCR.Processing;

/// <summary>
/// Which script family a probe was recognised with.
/// </summary>
public enum ProbeFamily
{
    Latin,
    Cyrillic,
    Greek,
    Arabic,
    Chinese,
    Japanese,
    Korean,
}

/// <summary>
/// One family's probe: the pack run on the page and how well it read the text.
/// </summary>
public sealed record FamilyScore(ProbeFamily Family, string ProbeTag, double Score);

/// <summary>
/// A confirmed page-language: the family the probes found strongest and the pack
/// worth using for it. <see cref="RecognizerTag"/> is the probe's own pack unless
/// the family is Latin and a narrower installed pack was found for the text.
/// </summary>
public sealed record LanguageSuggestionResult(
    ProbeFamily Family,
    string RecognizerTag,
    double Score,
    IReadOnlyList<FamilyScore> Probes);

/// <summary>
/// The picker's "I don't know" flow, step one: probe the installed families on
/// the capture and report which script it is written in so the offer can name the
/// language. A suggester, not a translator.
/// </summary>
public static class LanguageSuggestion
{
    /// <summary>The probe packs, one per family the picker can seed.</summary>
    private static readonly (ProbeFamily Family, string[] Candidates)[] ProbePacks =
    {
        (ProbeFamily.Latin, new[] { "en-US", "en-GB" }),
        (ProbeFamily.Cyrillic, new[] { "ru", "bg", "sr-Cyrl-RS" }),
        (ProbeFamily.Greek, new[] { "el" }),
        (ProbeFamily.Arabic, new[] { "ar-SA" }),
        (ProbeFamily.Chinese, new[] { "zh-Hans-CN", "zh-Hant-TW", "zh-Hant-HK" }),
        (ProbeFamily.Japanese, new[] { "ja" }),
        (ProbeFamily.Korean, new[] { "ko" }),
    };

    /// <summary>How to recommend one pack per Latin branch.</summary>
    private static readonly (string Language, string[] Candidates)[] LatinPacks =
    {
        ("en", new[] { "en-US", "en-GB" }),
        ("fr", new[] { "fr-FR", "fr-CA" }),
        ("de", new[] { "de-DE" }),
        ("es", new[] { "es-ES", "es-MX" }),
        ("it", new[] { "it-IT" }),
        ("pt", new[] { "pt-BR", "pt-PT" }),
        ("nl", new[] { "nl-NL" }),
        ("pl", new[] { "pl" }),
        ("cs", new[] { "cs" }),
        ("sk", new[] { "sk" }),
        ("sl", new[] { "sl" }),
        ("hr", new[] { "hr-HR" }),
        ("ro", new[] { "ro-RO" }),
        ("hu", new[] { "hu" }),
        ("fi", new[] { "fi" }),
        ("sv", new[] { "sv-SE" }),
        ("da", new[] { "da" }),
        ("nb", new[] { "nb" }),
        ("tr", new[] { "tr" }),
    };

    /// <summary>
    /// Probe the installed families; return the page's script, or null when none
    /// of the probes reads (so the picker says nothing rather than guess).
    /// </summary>
    public static async Task<LanguageSuggestionResult?> SuggestAsync(
        IReadOnlyCollection<string> installedTags,
        byte[] bgra,
        int width,
        int height,
        int stride,
        int? inkTiles,
        OcrRecognizer recognize,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(installedTags);
        ArgumentNullException.ThrowIfNull(bgra);
        ArgumentNullException.ThrowIfNull(recognize);

        var probes = new List<FamilyScore>();
        string? latinText = null;
        // Families are probed in ProbePacks order, and a family with none of its candidate packs
        // installed is skipped and gets no score. That order also settles ties further down.
        foreach (var (family, candidates) in ProbePacks)
        {
            // Candidates are tried in array order and the first installed one is the probe pack.
            // Tags match ignoring case, so "EN-us" matches "en-US".
            var tag = FirstInstalled(installedTags, candidates);
            if (tag is null)
            {
                continue;
            }

            var text = OcrResultText.Of(
                await recognize(tag, width, height, stride, bgra, cancellationToken));
            if (family == ProbeFamily.Latin)
            {
                // Only the Latin probe's text is kept, because narrowing to a specific pack is
                // done only for Latin.
                latinText = text;
            }

            probes.Add(new FamilyScore(family, tag, PageScore.Family(family, text, inkTiles)));
        }

        FamilyScore? best = null;
        foreach (var probe in probes)
        {
            // The strict comparison means that on equal scores the family earlier in ProbePacks
            // wins, for example Latin over Cyrillic.
            if (best is null || probe.Score > best.Score)
            {
                best = probe;
            }
        }

        // Null covers two cases: no probe pack installed, or every probe scoring zero.
        if (best is null || best.Score <= 0d)
        {
            return null;
        }

        // If none of the best Latin branch's packs is installed, the Latin probe's own pack is
        // kept.
        var recognizerTag = best.Family == ProbeFamily.Latin && latinText is not null
            ? LatinPackFor(latinText, installedTags) ?? best.ProbeTag
            : best.ProbeTag;
        return new LanguageSuggestionResult(best.Family, recognizerTag, best.Score, probes);
    }

    /// <summary>
    /// The Latin branch the probe text reads best under, turned into the installed
    /// pack to recommend; null when none of the branch's packs is installed.
    /// </summary>
    internal static string? LatinPackFor(
        string latinText,
        IReadOnlyCollection<string> installedTags)
    {
        var functionWords = FunctionWords.Instance;
        var folded = PageScore.FoldedWords(PythonText.ToCodePoints(latinText));
        string? bestLanguage = null;
        // Starting below zero means the first language is taken even with no hits. After the loop
        // bestLanguage is always set, and with no hits anywhere it is "en".
        var bestHits = -1;
        foreach (var (language, _) in LatinPacks)
        {
            var list = functionWords.LatinByLanguage[language];
            // Each occurrence counts, so a function word repeated three times adds three hits.
            // Ties keep the earlier language in LatinPacks.
            var hits = folded.Count(list.Contains);
            if (hits > bestHits)
            {
                bestLanguage = language;
                bestHits = hits;
            }
        }

        // First cannot fail here, because bestLanguage was taken from LatinPacks itself.
        var candidates = LatinPacks.First(p => p.Language == bestLanguage!).Candidates;
        return FirstInstalled(installedTags, candidates);
    }

    private static string? FirstInstalled(
        IReadOnlyCollection<string> installedTags,
        string[] candidates)
    {
        return candidates.FirstOrDefault(
            c => installedTags.Contains(c, StringComparer.OrdinalIgnoreCase));
    }
}
