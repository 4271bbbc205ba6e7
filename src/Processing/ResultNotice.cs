namespace FastOCR.Processing;

/// <param name="Kind">Which situation this notice describes.</param>
/// <param name="Pages">The 1-based page numbers involved, for notice kinds that have any.</param>
/// <param name="SuggestedLanguageKey">
/// For <see cref="NoticeKind.GarbagePage"/>: the key of the language whose OCR
/// model looks likely to fix the page, or null if nothing is worth positively
/// suggesting.
/// </param>
public sealed record ResultNotice(
    NoticeKind Kind,
    IReadOnlyList<int> Pages,
    string? SuggestedLanguageKey);
