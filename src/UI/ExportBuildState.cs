/*
 * Derives the title, page text and progress values for an export progress indicator from a format,
 * page counts and stage. With one page or fewer, the indicator is indeterminate and shows no page
 * numbers.
 */
using FastOCR.DocumentExport;

namespace FastOCR.UI;

/// <summary>Immutable presentation state for the export progress indicator.</summary>
public sealed record ExportBuildState(
    ExportFormat Format,
    int CompletedPages,
    int TotalPages,
    ExportStage Stage = ExportStage.Writing)
{
    public string Title => Stage == ExportStage.Detecting
        ? "Finding headings and pictures…"
        : Format == ExportFormat.Word ? "Preparing Word document…" : "Preparing Markdown…";

    /// <summary>
    /// Names the page now in progress, capped at the total: 3 of 5 done reads "Page 4 of 5", and 5
    /// of 5 reads "Page 5 of 5".
    /// </summary>
    public string PageText => TotalPages <= 1
        ? string.Empty
        : $"Page {Math.Min(CompletedPages + 1, TotalPages)} of {TotalPages}";

    public bool IsIndeterminate => TotalPages <= 1;

    public double Fraction => TotalPages <= 1
        ? 0
        : (double)CompletedPages / TotalPages;

    public string ValueText => TotalPages <= 1
        ? "In progress"
        : $"{CompletedPages} of {TotalPages} pages done";
}
