namespace FastOCR.Pdf;

/// <summary>
/// A page rendered upright as BGRA pixels, <paramref name="Stride"/> bytes per row.
/// </summary>
public sealed record RenderedPage(int Width, int Height, int Stride, byte[] Pixels, PdfPageInfo Info);
