/*
 * Converts OCR text for an upright page into a PageRecord and saves it together with the tables
 * detected on the page image. Build copies lines and words in order, numbering words across the
 * whole page and turning each x, y, width, height box into corner form in upright pixels.
 * WithTables rotates the bitmap to that same orientation before running the detector, and TryWrite
 * chains the two, adding the detection time and any table failure as notes.
 */
using FastOCR.Processing;
using System.Diagnostics;
using System.Globalization;

namespace FastOCR.DocumentExport;

internal static class OcrPageRecords
{
    public static PageRecord Build(int pageIndex, PageText upright, int rotation = 0)
    {
        var lines = new List<RecordLine>(upright.Lines.Count);
        var id = 0;
        foreach (var line in upright.Lines)
        {
            var words = new List<RecordWord>(line.Words.Count);
            foreach (var word in line.Words)
            {
                var b = word.Box;
                // Ids run on across lines, and each line's index is its position.
                words.Add(new(id++, word.Text, [b.X, b.Y, b.X + b.Width, b.Y + b.Height]));
            }
            lines.Add(new(lines.Count, line.IsRightToLeft, words));
        }
        return new(pageIndex, upright.PixelWidth, upright.PixelHeight, RecordSource.Ocr,
                   RecordEngine.WindowsOcr, lines) { Rotation = rotation };
    }

    public static PageRecord WithTables(PageRecord record, PageBitmap bitmap, int rotation,
        out TimeSpan elapsed, OcrTableDetector? detect = null, CancellationToken ct = default)
    {
        var clock = Stopwatch.StartNew();
        // The finally block sets elapsed even when rotation or detection throws, so TryWrite still
        // reports the cost of a failed attempt.
        try
        {
            // The detector must see the image in the orientation the record's coordinates use. A
            // rotated buffer is packed at 4 bytes per pixel, hence width * 4, while an unrotated
            // one keeps its original stride.
            var (pixels, width, height) = rotation != 0
                ? RotationRetry.Rotate(bitmap.Pixels, bitmap.Width, bitmap.Height, bitmap.Stride, rotation)
                : (bitmap.Pixels, bitmap.Width, bitmap.Height);
            var stride = rotation == 0 ? bitmap.Stride : width * 4;
            return record with { Tables = (detect ?? PageRecordTables.Detect).Invoke(record, pixels, width, height, stride, ct) };
        }
        finally { elapsed = clock.Elapsed; }
    }

    // Best-effort persistence for the streaming callback: a table failure becomes a note
    // rather than a lost page, and an ordinary disk failure never aborts the extraction.
    public static void TryWrite(string job, int pageIndex, PageText upright, PageBitmap bitmap,
        int rotation, OcrTableDetector? detect = null, CancellationToken ct = default)
    {
        // The record is built first, so the page is still written when table detection fails.
        var record = Build(pageIndex, upright, rotation);
        var elapsed = TimeSpan.Zero;
        try
        {
            record = WithTables(record, bitmap, rotation, out elapsed, detect, ct);
            record = record with { Notes = [Elapsed(elapsed)] };
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation is not caught here; it propagates and skips the write.
            record = record with { Notes = [Elapsed(elapsed), $"tables-failed: {exception.GetType().Name}"] };
        }
        // Invalid geometry is stripped before writing. Any exception other than the three listed
        // still propagates.
        try { RecordStore.Write(record.WithoutInvalidGeometry(), job); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or PageRecordException) { }
    }

    // Every page reports its own cost, including ones without tables.
    private static string Elapsed(TimeSpan elapsed)
        => string.Create(CultureInfo.InvariantCulture,
                         $"tables-ms: {(long)elapsed.TotalMilliseconds}");
}
