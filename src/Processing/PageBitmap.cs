using FastOCR.Pdf;

namespace FastOCR.Processing;

/// <summary>
/// A decoded page: BGRA pixel bytes with their dimensions and stride, and the PDF page
/// information when the page came from a PDF.
/// </summary>
internal sealed record PageBitmap(byte[] Pixels, int Width, int Height, int Stride, PdfPageInfo? Info);
