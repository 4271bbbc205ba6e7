using FastOCR.DocumentExport.Tables;
using FastOCR.Pdf;

namespace FastOCR.DocumentExport;

/// <summary>
/// Expresses one page record in the detector's public vocabulary and lifts its output back
/// into the record. The record is the object being examined, so detection runs on what
/// production revision wrote rather than on a parallel copy of the run that produced it.
/// </summary>
internal static class PageRecordTables
{
    /// <summary>
    /// Every word, whole or as its pieces, carried onward with the line it belongs to so the
    /// caller can recover which line a cell's words came from without a second bookkeeping.
    /// </summary>
    public static IReadOnlyList<TableWord> Words(PageRecord record) =>
        record.Lines.SelectMany(line => line.Words.Select(
                w => new TableWord(w.Id, line.Id, w.Text, w.Box[0], w.Box[1], w.Box[2], w.Box[3], w.Whole)))
            .ToList();

    /// <summary>Converts a detected table into its public record.</summary>
    public static IReadOnlyList<TableRecord> Records(IReadOnlyList<DetectedTable> tables) =>
        tables.Select(t => new TableRecord(
            t.Box.ToArray(), t.Rows, t.Cols, t.Widths,
            t.Cells.Select(c => new TableCellRecord(c.R, c.C, c.Rs, c.Cs, c.Words)).ToList())).ToList();

    /// <summary>
    /// Detects tables on an already rendered page. This is the seam unit tests exercise: they
    /// supply a rendered image and the record's words rather than going through PDFium.
    /// Returns nothing when the page carries no word that places itself, since detection runs
    /// off the recognised text.
    /// </summary>
    public static IReadOnlyList<TableRecord> Detect(
        PageRecord record,
        byte[] bgra,
        int width,
        int height,
        int stride,
        CancellationToken ct = default)
    {
        // An OCR record measures in image pixels, taken as rendered at RenderDpi, while the
        // detector's thresholds are in points: page and words go over in points, boxes come back.
        var points = record.Source == RecordSource.Ocr ? 72 / PdfRasterizer.RenderDpi : 1;
        var words = Words(record).Select(w => w with { X0 = w.X0 * points, Y0 = w.Y0 * points, X1 = w.X1 * points, Y1 = w.Y1 * points }).ToList();
        return Records(TableDetection.Detect(bgra, width, height, stride, record.Width * points, record.Height * points, words, ct))
            .Select(t => t with { Box = t.Box.Select(v => PageRecord.Rounded(v / points)).ToArray() }).ToList();
    }

    /// <summary>
    /// Detects tables on a native page. The page is rasterised again here rather than handed
    /// in: table detection was introduced to an existing cache, so only a record that has
    /// detection carries a rendered page, and the detector needs both at once. Locking glyphs
    /// fails closed, so a page the rectifier cannot place simply yields no tables.
    /// </summary>
    public static IReadOnlyList<TableRecord> DetectNative(NativePdf pdf, int pageIndex, PageRecord record)
    {
        // Detection works only from the recognised words, so a page with no words skips the second
        // rasterisation entirely.
        var words = Words(record);
        if (words.Count == 0)
        {
            return [];
        }

        // Only these three exception types are treated as a page the detector cannot place;
        // cancellation and any other failure still propagate.
        try
        {
            return Records(TableDetection.Detect(pdf.Pdfium, pageIndex, words));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IndexOutOfRangeException)
        {
            // The caller cannot tell an empty result here apart from a page that simply has no
            // tables.
            return [];
        }
    }
}
