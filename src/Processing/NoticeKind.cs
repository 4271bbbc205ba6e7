namespace FastOCR.Processing;

/// <summary>
/// Something the user should be told about a finished OCR run that is neither
/// a success nor a failure of the request itself: the document had nothing
/// usable on some pages, so the caller should point out that a different
/// language model might work better.
/// </summary>
public enum NoticeKind
{
    /// <summary>
    /// One or more pages produced nothing usable and no embedded text layer.
    /// A dedicated OCR model for a different language may do better there.
    /// </summary>
    GarbagePage,

    /// <summary>
    /// Every page's OCR result was flagged and there was no embedded text layer,
    /// which suggests the configured language may simply be wrong for this
    /// document and not a recognisable glitch on some pages.
    /// </summary>
    EveryPageBadAndNoNativeText
}
