using FastOCR.Processing;

namespace FastOCR.UI;

/// <summary>The words of the result screen's caution notice and stored-text note.</summary>
public static class NoticeText
{
    /// <summary>The note for pages whose text was already in the PDF and was kept as it was.</summary>
    public static string StoredText(IReadOnlyList<int> zeroBasedPages) =>
        $"The text already in this PDF was kept on {PageRanges.Describe(zeroBasedPages)}.";

    /// <summary>
    /// A notice with text is always worth showing; on a result with no text at all the
    /// no-text steps already say so, unless another language is worth trying.
    /// </summary>
    public static bool ShowsAboveCards(ResultNotice notice, bool hasText) =>
        hasText || notice.SuggestedLanguageKey != null;

    /// <summary>
    /// The notice for a finished run. <paramref name="suggestedName"/> is the display name of
    /// the installed language behind the notice's suggested key, or null when there is none
    /// to offer; only then is "Try again as" offered.
    /// </summary>
    public static NoticeContent For(ResultNotice notice, bool hasText, string? chosenName, string? suggestedName,
        int pageCount)
    {
        string language = chosenName ?? "the chosen language";
        // Pages are 1-based in the notice; PageRanges counts from zero.
        bool allPages = notice.Kind == NoticeKind.EveryPageBadAndNoNativeText
            || notice.Pages.Count == 0 || notice.Pages.Distinct().Count() >= pageCount;
        string where = allPages
            ? (pageCount == 1 ? "This page" : "These pages")
            : Capitalize(PageRanges.Describe(notice.Pages.Select(page => page - 1)));
        string title = !hasText
            ? "No usable text was found"
            : allPages ? "The text may be in another language" : "Some pages may not have been read well";
        string message = $"{where} did not read well with {language}.";
        if (suggestedName == null)
        {
            return new NoticeContent(title, message + " Check the text before you use it.", string.Empty, null);
        }
        return new NoticeContent(title, $"{message} Reading it as {suggestedName} may work better.",
            $"Try again as {suggestedName}", notice.SuggestedLanguageKey);
    }

    private static string Capitalize(string text) =>
        text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];
}
