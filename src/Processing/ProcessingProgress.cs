namespace FastOCR.Processing;

/// <param name="Step">What the pipeline is currently doing.</param>
/// <param name="CurrentPage">The 1-based page being processed, for per-page steps. 0 when not applicable.</param>
/// <param name="TotalPages">How many pages the document has.</param>
/// <param name="CompletedPages">How many pages have finished OCR so far.</param>
public sealed record ProcessingProgress(
    ProcessingStep Step,
    int CurrentPage,
    int TotalPages,
    int CompletedPages);
