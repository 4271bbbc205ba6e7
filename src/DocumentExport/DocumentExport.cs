/*
 * Declares the shared vocabulary of document export: enums for output format, rung, record origin
 * and engine, error kinds and layout kinds, and delegate types through which page records, figures
 * and tables are produced from a native PDF page or, for OCR, from a raw BGRA bitmap.
 */
namespace FastOCR.DocumentExport;

public enum ExportFormat { Word, Markdown }
public enum ExportRung { Composed, Layout, Fallback }

public enum RecordSource { Ocr, Native }

public enum RecordEngine { AppleVision, WindowsOcr, PdfKit, Pdfium, PdfPig }

public enum DocumentExportErrorKind
{
    RecordMissing,
    RecordUnreadable,
    VerificationFailed,
    ArtifactUnavailable,
    PdfLocked,
}

public enum LayoutKind { Flow, Lines, Empty }

public delegate PageRecord NativeRecordBuilder(NativePdf pdf, int pageIndex);
public delegate IReadOnlyList<FigureRecord> FigureExtractor(NativePdf pdf, int pageIndex,
    string assetsDirectory, CancellationToken cancellationToken);
public delegate IReadOnlyList<TableRecord> TablesDetector(NativePdf pdf, int pageIndex,
    PageRecord record);
/// <summary>
/// The OCR variant takes the page as a pixel buffer with its width, height and stride, not a
/// NativePdf, next to the already built record.
/// </summary>
internal delegate IReadOnlyList<TableRecord> OcrTableDetector(PageRecord record, byte[] bgra,
    int width, int height, int stride, CancellationToken ct);

internal static class RegexText
{
    // "\z" with an optional preceding line break, not "$": in .NET "$" also matches before a
    // trailing "\n".
    public const string EndOfLine = @"(?:\r\n|[\n\v\f\r\x85\u2028\u2029])?\z";
}
