namespace FastOCR.Processing;

/// <summary>The reason a page was flagged.</summary>
public enum FlagKind
{
    /// <summary>
    /// Chosen by priority from a page's reasons, in PageVerdict.From.
    /// </summary>
    PersianScript,
    UrduScript,
    NotArabic,
    NoArabicText,
    Sparse
}
