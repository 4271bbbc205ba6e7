namespace FastOCR.Processing;

/// <summary>Log codes for <see cref="BadResultReason"/> values.</summary>
public static class BadResultReasons
{
    /// <summary>The log code for a reason.</summary>
    public static string Code(this BadResultReason reason) => reason switch
    {
        BadResultReason.Sparse => "SPARSE",
        BadResultReason.Mixed => "MIXED",
        BadResultReason.NoCommon => "NO_COMMON",
        BadResultReason.ShortJunk => "SHORT_JUNK",
        BadResultReason.Persian => "PERSIAN",
        BadResultReason.Urdu => "URDU",
        BadResultReason.NotArabic => "NOT_ARABIC",
        _ => throw new ArgumentOutOfRangeException(nameof(reason)),
    };
}

/// <summary>
/// Measures taken from OCR text, read when deciding whether the output looks like a bad extraction.
/// </summary>
public sealed record PageFeatures(
    int Chars,
    double? CharsPerInkTile,
    UnicodeScript? Dominant,
    double DigitShare,
    int Tokens,
    double MeanLength,
    int LongTokens,
    int Implausible,
    double ImplausibleShare,
    int AlphaWords,
    double? CommonShare,
    int ArabicTokens,
    double PersianShare,
    double UrduShare,
    double ArticleShare);

/// <summary>
/// The measures of a text together with the reasons, if any, it was flagged as a bad extraction.
/// </summary>
public sealed record BadResultAnalysis(PageFeatures Features, IReadOnlyList<BadResultReason> Reasons)
{
    /// <summary>Whether any rule fired.</summary>
    public bool IsFlagged => Reasons.Count > 0;
}
