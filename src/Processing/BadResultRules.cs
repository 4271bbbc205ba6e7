namespace FastOCR.Processing;

/// <summary>
/// Detection of recognition results that would be published as junk, with no network calls.
/// </summary>
public static class BadResultRules
{
    // Pack tag of the Arabic language pack.
    public const string ArabicPack = "ar-SA";

    // The sparse-page gate: pages with at least InkMinTiles ink tiles and fewer than SparseQ
    // characters per ink tile.
    public const int InkMinTiles = 500;

    /// <summary>
    /// Example: 600 ink tiles and 24 characters give 0.04 characters per tile, below 0.05, so the
    /// page counts as sparse.
    /// </summary>
    public const double SparseQ = 0.05;

    // Mixed writing systems, digits or case changes inside words.
    public const int MixedMinTokens = 5;

    public const int MixedMinBad = 3;
    public const double MixedShare = 0.10;

    // No function words of the page language. CommonDigitMax keeps tables, listings and codes out.
    public const int CommonMinWords = 10;

    public const double CommonDigitMax = 0.15;
    public const double CommonShare = 0.08;

    // Short junk on a page with ink but few characters per ink tile.
    public const double ShortQ = 0.5;

    public const int ShortMinTokens = 3;
    public const double ShortMeanLen = 3.0;
    public const double ShortCommon = 0.12;

    // Arabic-pack gates: paragraph-length results only; Persian or Urdu text, and text
    // without the Arabic article.
    public const int ArMinTokens = 40;

    public const double PersianShare = 0.02;
    public const double UrduShare = 0.02;
    public const double NotArabicShare = 0.04;

    private const int ShortMinInkTiles = 100;

    /// <summary>
    /// Scores recognised text for known bad-result signatures. <paramref name="inkTiles"/> is
    /// the number of ink tiles of the page, or null when it is unknown; the rules that need it
    /// then stay silent.
    /// </summary>
    public static BadResultAnalysis Analyse(string text, string packTag, int? inkTiles)
    {
        var cps = PythonText.ToCodePoints(text ?? string.Empty);
        var words = FunctionWords.Instance;

        var total = 0;
        var digits = 0;
        var scriptCounts = new List<(UnicodeScript Script, int Count)>();
        foreach (var cp in cps)
        {
            if (PythonText.IsSpace(cp))
            {
                continue;
            }

            total++;
            if (PythonText.IsDigit(cp))
            {
                digits++;
            }
            else if (PythonText.IsAlpha(cp))
            {
                var script = UnicodeScripts.Of(cp);
                var existing = scriptCounts.FindIndex(e => e.Script == script);
                if (existing < 0)
                {
                    scriptCounts.Add((script, 1));
                }
                else
                {
                    scriptCounts[existing] = (script, scriptCounts[existing].Count + 1);
                }
            }
        }

        // Dominant script: the page-language signal. Only main scripts count.
        UnicodeScript? dominant = null;
        // A strict ">" keeps the first main script reached on a tie, so list order decides ties;
        // non-main scripts never become dominant.
        var dominance = 0;
        foreach (var (script, count) in scriptCounts)
        {
            if (IsMainScript(script) && count > dominance)
            {
                dominant = script;
                dominance = count;
            }
        }

        // Max(1, ...) keeps a zero tile count from dividing by zero; 0 tiles then give total / 1.
        double? charsPerInkTile = inkTiles is null ? null : total / (double)Math.Max(1, inkTiles.Value);
        var digitShare = total > 0 ? digits / (double)total : 0;

        // Tokens are built from the raw code points, so the space check above plays no part here.
        var tokens = Tokenize(cps);
        var tokenMean = tokens.Count > 0 ? tokens.Sum(t => t.Length) / (double)tokens.Count : 0;
        // Single-character tokens are left out of the implausible and common-word shares, so stray
        // letters do not dilute them.
        var longTokens = tokens.Where(t => t.Length >= 2).ToList();
        var implausibleCount = longTokens.Count(Implausible);
        var implausibleShare = longTokens.Count > 0 ? implausibleCount / (double)longTokens.Count : 0;

        var bare = longTokens.Where(IsAlphaWord).ToList();
        // Null when there are no alphabetic words; the NoCommon and ShortJunk checks then skip
        // their common-word test rather than treat the share as zero.
        double? commonShare = bare.Count > 0
            ? bare.Count(t => words.Common.Contains(PythonText.Fold(t))) / (double)bare.Count
            : null;

        int arabicTokens;
        double persianShare, urduShare, articleShare;
        // The Arabic features are computed only for the Arabic pack; other packs get zeros, and
        // Decide gates the Arabic rules on the same tag.
        if (string.Equals(packTag, ArabicPack, StringComparison.OrdinalIgnoreCase))
        {
            (arabicTokens, persianShare, urduShare, articleShare) = ArabicFeatures(cps, words);
        }
        else
        {
            arabicTokens = 0;
            persianShare = urduShare = articleShare = 0;
        }

        var features = new PageFeatures(
            total, charsPerInkTile, dominant, digitShare, tokens.Count, tokenMean,
            longTokens.Count, implausibleCount, implausibleShare,
            bare.Count, commonShare, arabicTokens, persianShare, urduShare, articleShare);

        return new BadResultAnalysis(features, Decide(features, packTag, inkTiles));
    }

    /// <summary>The sparse-page gate, usable without text.</summary>
    public static bool IsSparse(int chars, int inkTiles) =>
        inkTiles >= InkMinTiles && chars / (double)Math.Max(1, inkTiles) < SparseQ;

    /// <summary>
    /// Word tokens: letter/digit runs joined by a single in-word ' - or right single quotation
    /// mark that is followed by a letter or digit.
    /// </summary>
    internal static List<int[]> Tokenize(int[] cps)
    {
        var tokens = new List<int[]>();
        var current = new List<int>();

        void Flush()
        {
            if (current.Count > 0)
            {
                tokens.Add(current.ToArray());
                current.Clear();
            }
        }

        for (var i = 0; i < cps.Length; i++)
        {
            var cp = cps[i];
            if (PythonText.IsWordPart(cp))
            {
                current.Add(cp);
            }
            else if (cp is '\'' or '-' or '’' && current.Count > 0 &&
                     i + 1 < cps.Length && PythonText.IsLetterOrNumber(cps[i + 1]))
            {
                current.Add(cp);
            }
            else
            {
                Flush();
            }
        }

        Flush();
        return tokens;
    }

    // Scripts that can legitimately dominate (the page's own language).
    private static bool IsMainScript(UnicodeScript script) => script is
        UnicodeScript.Latn or
        UnicodeScript.Grek or
        UnicodeScript.Cyrl or
        UnicodeScript.Arab or
        UnicodeScript.Hang or
        UnicodeScript.Kana or
        UnicodeScript.Hani;

    private static bool IsAlphaWord(int[] word) => word.All(cp =>
        PythonText.IsAlpha(cp) || cp == '\'' || cp == '-' || cp == '’');

    /// <summary>
    /// A word is implausible when it has letters and either digits, a lowercase letter
    /// followed by an uppercase one, or letters from more than one script.
    /// </summary>
    private static bool Implausible(int[] word)
    {
        var hasAlpha = false;
        var digits = false;
        UnicodeScript? script = null;
        var mixed = false;
        foreach (var cp in word)
        {
            digits |= PythonText.IsDigit(cp);
            if (PythonText.IsAlpha(cp))
            {
                hasAlpha = true;
                var current = UnicodeScripts.Of(cp);
                // The first letter fixes the reference script; any later letter from another
                // script marks the word as mixed.
                script ??= current;
                mixed |= current != script.Value;
            }
        }

        if (!hasAlpha)
        {
            return false;
        }

        if (digits || mixed)
        {
            return true;
        }

        // Only lowercase followed by uppercase counts, so a capital at the start or an all-caps
        // word is not implausible.
        for (var i = 0; i + 1 < word.Length; i++)
        {
            if (PythonText.IsLower(word[i]) && PythonText.IsUpper(word[i + 1]))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>The Arabic-block letter runs, in page order.</summary>
    internal static List<string> ArabicWords(int[] cps)
    {
        var words = new List<string>();
        var current = new System.Text.StringBuilder();
        foreach (var cp in cps)
        {
            // Only the basic Arabic block forms words; its digits and punctuation, presentation
            // forms and anything else end the current run.
            if (cp is >= 0x0600 and <= 0x06FF && !char.IsDigit((char)cp) && !char.IsPunctuation((char)cp))
            {
                // Unify Persian ی/ک and alef maksura with ي/ك so the languages compare letter for letter.
                current.Append(cp is 0x0649 or 0x06CC ? 'ي' : cp == 0x06A9 ? 'ك' : (char)cp);
            }
            else if (current.Length > 0)
            {
                words.Add(current.ToString());
                current.Clear();
            }
        }

        if (current.Length > 0)
        {
            words.Add(current.ToString());
        }

        return words;
    }

    private static (int Tokens, double Persian, double Urdu, double Article) ArabicFeatures(
        int[] cps, FunctionWords words)
    {
        var ws = ArabicWords(cps);
        var n = ws.Count;
        if (n == 0)
        {
            return (0, 0, 0, 0);
        }

        double Share(Func<string, bool> hit) => ws.Count(hit) / (double)n;
        return (
            n,
            Share(w => words.Persian.Contains(w) || w.EndsWith("هاي", StringComparison.Ordinal)),
            Share(w => words.Urdu.Contains(w)),
            Share(w => w.StartsWith("ال", StringComparison.Ordinal)));
    }

    private static List<BadResultReason> Decide(PageFeatures f, string? packTag, int? inkTiles)
    {
        var reasons = new List<BadResultReason>();

        if (inkTiles is >= InkMinTiles &&
            f.CharsPerInkTile is { } ratio &&
            ratio < SparseQ)
        {
            reasons.Add(BadResultReason.Sparse);
        }

        // The mixed, no-common and short-junk rules apply only when the dominant script is Latin,
        // Greek or Cyrillic.
        if (f.Dominant is UnicodeScript.Latn or UnicodeScript.Grek or UnicodeScript.Cyrl)
        {
            if (f.LongTokens >= MixedMinTokens &&
                f.Implausible >= MixedMinBad &&
                f.ImplausibleShare >= MixedShare)
            {
                reasons.Add(BadResultReason.Mixed);
            }

            if (f.AlphaWords >= CommonMinWords &&
                f.DigitShare < CommonDigitMax &&
                f.CommonShare is { } share &&
                share < CommonShare)
            {
                reasons.Add(BadResultReason.NoCommon);
            }

            // This needs only 100 ink tiles, not the 500 of the sparse gate, and a ratio under 0.5
            // rather than 0.05.
            if (inkTiles is >= ShortMinInkTiles &&
                f.CharsPerInkTile is < ShortQ &&
                f.Tokens >= ShortMinTokens &&
                (f.MeanLength < ShortMeanLen || f.CommonShare is < ShortCommon))
            {
                reasons.Add(BadResultReason.ShortJunk);
            }
        }

        if (string.Equals(packTag, ArabicPack, StringComparison.OrdinalIgnoreCase) &&
            f.ArabicTokens >= ArMinTokens)
        {
            // Persian wins ties with Urdu, and at most one of the two reasons is added.
            if (f.PersianShare >= PersianShare && f.PersianShare >= f.UrduShare)
            {
                reasons.Add(BadResultReason.Persian);
            }
            else if (f.UrduShare >= UrduShare)
            {
                reasons.Add(BadResultReason.Urdu);
            }

            // Example: with 50 Arabic words, fewer than 2 starting with "ال" (a share under 0.04)
            // adds NotArabic.
            if (f.ArticleShare < NotArabicShare)
            {
                reasons.Add(BadResultReason.NotArabic);
            }
        }

        return reasons;
    }
}
