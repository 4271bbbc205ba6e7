using System.Globalization;

namespace FastOCR.DocumentExport;

/// <summary>Page-record notes in the <c>key: detail</c> form the other notes use.</summary>
internal static class DiagnosticNote
{
    /// <summary>The first text layer reading covered too little of the stored text, so PDFium's was used.</summary>
    public static string RetriedWithPdfium(int covered, int expected) =>
        string.Create(CultureInfo.InvariantCulture,
            $"retried-with-pdfium: first reading covered {covered} of {expected} stored characters");
}
