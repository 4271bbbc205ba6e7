namespace FastOCR.DocumentExport;

/// <summary>
/// Describes how the selected PDF-type format was actually honored. A color or DOCX request can
/// fall back to grayscale or plain text; the caller uses this to tell the user what was written.
/// </summary>
/// <param name="Path">The folder that was actually written.</param>
/// <param name="Format">The requested format.</param>
/// <param name="HasPictures">True when the document contains stretched OCR image pages.</param>
/// <param name="UsedFallback">True when the written format differs from the request.</param>
/// <param name="FallbackReason">Why the format was downgraded; null when it was not.</param>
/// <param name="LayoutApplied">
/// True when the visual composition paths (reconstruct the page, keep a picture where one was
/// photographed) produced pages, so a recognized picture is drawn from its own pixels rather than
/// as a block of letters. False for every gesture that writes text and does not build the layout
/// the worker recorded, which is what the dialog's picture warning refers to.
/// </param>
public sealed record ExportOutcome(
    string Path,
    ExportFormat Format,
    bool HasPictures,
    bool UsedFallback,
    string? FallbackReason,
    bool LayoutApplied = false);
