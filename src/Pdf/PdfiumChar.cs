namespace FastOCR.Pdf;

/// <summary>
/// One character of PDFium's text page: a UTF-16 unit (surrogate halves come separately) and its
/// box in PDF page points, or null when PDFium gives no box.
/// </summary>
public sealed record PdfiumChar(uint CodePoint, PdfBox? Box);
