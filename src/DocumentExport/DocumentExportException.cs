namespace FastOCR.DocumentExport;

/// <summary>
/// The input needed for a PDF export is incomplete or unreadable. Explicit export must fail as a
/// whole rather than silently producing a PDF from partial data.
/// </summary>
public sealed class DocumentExportException : Exception
{
    /// <summary>Why the export failed; the dialog maps each kind to a message.</summary>
    public DocumentExportErrorKind Kind { get; }
    /// <summary>Zero-based page that caused the failure, or -1.</summary>
    public int Page { get; }
    /// <summary>Cause of a read failure; null otherwise.</summary>
    public string? Reason { get; }

    public DocumentExportException(DocumentExportErrorKind kind, int page = -1, string? reason = null)
        : base(Describe(kind, page, reason)) => (Kind, Page, Reason) = (kind, page, reason);

    /// <summary>
    /// Page numbers in messages are one-based because the stored page is zero-based; any kind not
    /// listed, including future ones, falls to the generic creation message, and reason is only
    /// interpolated for read and verification failures.
    /// </summary>
    private static string Describe(DocumentExportErrorKind kind, int page, string? reason) => kind switch
    {
        DocumentExportErrorKind.RecordMissing => $"The layout of page {page + 1} is unavailable, so it cannot be exported.",
        DocumentExportErrorKind.RecordUnreadable => $"The layout of page {page + 1} could not be read: {reason}",
        DocumentExportErrorKind.VerificationFailed => $"The exported file did not match the recognized text: {reason}",
        DocumentExportErrorKind.PdfLocked => "The result PDF is password protected and could not be unlocked, so it cannot be exported.",
        _ => "The export file could not be created.",
    };
}
