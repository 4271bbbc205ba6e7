namespace FastOCR.Pdf;

/// <summary>
/// The text PDFium reads from one page.
/// </summary>
public sealed record PdfPageText(string Text);
