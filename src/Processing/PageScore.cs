namespace FastOCR.Processing;

/// <summary>
/// The picker's scoring formulas. <see cref="Common"/> ranks readings of the
/// page against one another; <see cref="Family"/> says how plausible each script
/// the probes were seeded with is.
/// </summary>
public static class PageScore
{
    /// <summary>
    /// Non-space characters per ink tile at which <see cref="Family"/> stops
    /// scaling the score down for coverage.
    /// </summary>
    private const double InkFactorQ = 0.3;

    /// <summary>
    /// How plausibly this text is one language among several — the picker's
    /// "Detect for me" heuristic, used to choose among languages the user has
    /// installed.
    /// <list type="bullet">
    /// <item><term>Latin / Cyrillic / Greek</term><description>the non-space character
    /// count, discounted by twice the share of implausible words.</description></item>
    /// <item><term>CJK</term><description>the number of characters found in the
    /// common CJK character list.</description></item>
    /// <item><term>Anything else</term><description>the non-space character count.</description></item>
    /// </list>
    /// </summary>
    public static double Common(string? text)
    {
        var safe = text ?? string.Empty;
        var nonSpace = PythonText.NonSpaceLength(safe);
        // Empty, null or whitespace-only text scores 0 before any analysis runs.
        if (nonSpace == 0)
        {
            return 0d;
        }

        var analysis = BadResultRules.Analyse(safe, string.Empty, null);
        var features = analysis.Features;
        switch (features.Dominant)
        {
            case UnicodeScript.Latn:
            case UnicodeScript.Cyrl:
            case UnicodeScript.Grek:
                // Example: 40 non-space characters with an implausible share of 0.25 give 40 × (1
                // − 0.5) = 20. Any share of 0.5 or more scores 0.
                return nonSpace * (1d - System.Math.Min(1d, 2d * features.ImplausibleShare));

            case UnicodeScript.Hang:
            case UnicodeScript.Kana:
            case UnicodeScript.Hani:
                // CJK readings score by matched code points instead of by the non-space count.
                return PythonText.ToCodePoints(safe).Count(FunctionWords.Instance.CjkAll.Contains);

            default:
                return nonSpace;
        }
    }

    /// <summary>
    /// Plausibility of <paramref name="text"/> in <paramref name="family"/> for
    /// seeding the picker's <b>I don't know</b> offer: how much of the text is
    /// the family's own, scaled down when the probe read little of the text the
    /// ink detector saw.
    /// <list type="bullet">
    /// <item><term>Latin · Cyrillic · Greek</term><description>the share of folded
    /// words found in the script's function-word list.</description></item>
    /// <item><term>Arabic</term><description>the share of Arabic words that start
    /// with the article "ال" or are in the Arabic function-word list.</description></item>
    /// <item><term>Chinese · Japanese · Korean</term><description>the share of
    /// non-space characters found in the language's own character list.</description></item>
    /// </list>
    /// </summary>
    public static double Family(ProbeFamily family, string? text, int? inkTiles)
    {
        var safe = text ?? string.Empty;
        var share = Share(family, safe);

        // When inkTiles is null, zero or negative, the share is left unscaled.
        if (inkTiles is { } tiles && tiles > 0)
        {
            // Example: 6 non-space characters over 50 tiles give 6 / 50 / 0.3 = 0.4, which scales
            // the share by 0.4. From 15 characters per 50 tiles the factor is capped at 1, so the
            // score never rises above the share.
            share *= System.Math.Min(1d, (double)PythonText.NonSpaceLength(safe) / tiles / InkFactorQ);
        }

        return share;
    }

    private static double Share(ProbeFamily family, string text)
    {
        var functionWords = FunctionWords.Instance;
        switch (family)
        {
            case ProbeFamily.Latin:
            case ProbeFamily.Cyrillic:
            case ProbeFamily.Greek:
            {
                var list = family switch
                {
                    ProbeFamily.Latin => functionWords.Latin,
                    ProbeFamily.Cyrillic => functionWords.Cyrillic,
                    _ => functionWords.Greek,
                };
                var words = FoldedWords(PythonText.ToCodePoints(text));
                // No words of two or more characters gives 0 instead of dividing by zero.
                return words.Count == 0 ? 0d : words.Count(list.Contains) / (double)words.Count;
            }

            case ProbeFamily.Arabic:
            {
                var words = BadResultRules.ArabicWords(PythonText.ToCodePoints(text));
                // The article prefix is matched ordinally, and no Arabic words gives 0.
                return words.Count == 0 ? 0d
                    : words.Count(w => w.StartsWith("ال", StringComparison.Ordinal) || functionWords.ArabicWords.Contains(w))
                        / (double)words.Count;
            }

            default:
            {
                var total = PythonText.NonSpaceLength(text);
                // Text with no non-space characters gives 0 instead of dividing by zero.
                if (total == 0)
                {
                    return 0d;
                }

                var language = family switch
                {
                    ProbeFamily.Chinese => "zh",
                    ProbeFamily.Japanese => "ja",
                    _ => "ko",
                };
                var chars = functionWords.CjkByLanguage[language];
                return PythonText.ToCodePoints(text).Count(chars.Contains) / (double)total;
            }
        }
    }

    /// <summary>
    /// The text's folded words of at least two characters, in order.
    /// </summary>
    internal static List<string> FoldedWords(int[] cps)
    {
        // Words shorter than two characters are dropped before folding, not after.
        return BadResultRules.Tokenize(cps)
            .Where(word => word.Length >= 2)
            .Select(word => PythonText.Fold(word))
            .ToList();
    }
}
