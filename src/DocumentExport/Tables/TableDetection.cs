/*
 * Turns page words into table units and runs ruled-table detection on a grayscale page image. The
 * two Detect overloads differ only in how that image is made: converted from a BGRA buffer, or
 * rendered from a PDF page. Both use the scale RuledTables.RenderScale derives from the page's
 * width and height, and Tables passes that same scale to detection.
 */
using FastOCR.Pdf;

namespace FastOCR.DocumentExport.Tables;

/// <summary>
/// The pixel-gated ruled-table path.
/// </summary>
internal static class TableDetection
{
    public static IReadOnlyList<DetectedTable> Tables(IReadOnlyList<TableWord> words, GrayImage gray, double scale)
    {
        var units = words
            .Select(w => new TableUnit(w.Id, w.Line, w.Text, w.X0, w.Y0, w.X1, w.Y1, w.Whole))
            .ToList();
        return RuledTables.Detect(gray, scale, units);
    }

    public static IReadOnlyList<DetectedTable> Detect(byte[] bgra, int width, int height, int stride,
        double pageWidth, double pageHeight, IReadOnlyList<TableWord> words, CancellationToken ct = default)
    {
        // No words means no tables, so the image is never converted.
        if (words.Count == 0)
        {
            return [];
        }
        ct.ThrowIfCancellationRequested();
        double scale = RuledTables.RenderScale(pageWidth, pageHeight);
        var gray = GrayImage.FromBgra(bgra, width, height, stride, pageWidth, pageHeight, scale);
        // Cancellation is checked only around the conversion; detection itself cannot be cancelled
        // here.
        ct.ThrowIfCancellationRequested();
        return Tables(words, gray, scale);
    }

    public static IReadOnlyList<DetectedTable> Detect(PdfRasterizer document, int pageIndex, IReadOnlyList<TableWord> words)
    {
        // An empty word list returns before the page is rendered.
        if (words.Count == 0)
        {
            return [];
        }
        PdfPageInfo page = document.GetPageInfo(pageIndex);
        double scale = RuledTables.RenderScale(page.DisplayWidthPoints, page.DisplayHeightPoints);
        return Tables(words, GrayImage.RenderPdf(document, pageIndex, scale), scale);
    }
}

internal sealed record TableWord(int Id, int Line, string Text, double X0, double Y0, double X1, double Y1,
    bool Whole = false);
