namespace FastOCR.Pdf;

/// <summary>
/// The outcome of <see cref="PdfRasterizer.Open"/>: the document only when the status is Opened.
/// </summary>
public sealed record PdfOpenResult(PdfOpenStatus Status, PdfRasterizer? Document);
