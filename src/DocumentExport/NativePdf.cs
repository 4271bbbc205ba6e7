using FastOCR.Pdf;
using UglyToad.PdfPig;

namespace FastOCR.DocumentExport;

/// <summary>
/// The result PDF opened for export: PDFium for geometry, rendering and characters, and PdfPig's
/// reading of the same file, opened on first use.
/// </summary>
public sealed class NativePdf : IDisposable
{
    private readonly string path;
    private readonly string? password;
    private PdfDocument? pig;
    private bool pigOpened;

    private NativePdf(string path, string? password, PdfRasterizer pdfium)
    {
        this.path = path;
        this.password = password;
        Pdfium = pdfium;
    }

    public PdfRasterizer Pdfium { get; }

    /// <summary>
    /// Opens the PDF; a needed or wrong password throws <see cref="DocumentExportException"/>
    /// with <see cref="DocumentExportErrorKind.PdfLocked"/>, any other failure an
    /// <see cref="IOException"/>.
    /// </summary>
    public static NativePdf Open(string path, string? password)
    {
        var opened = PdfRasterizer.Open(path, password);
        if (opened.Document is { } document)
        {
            return new NativePdf(path, password, document);
        }

        if (opened.Status is PdfOpenStatus.NeedsPassword or PdfOpenStatus.WrongPassword)
        {
            throw new DocumentExportException(DocumentExportErrorKind.PdfLocked);
        }

        throw new IOException($"The PDF could not be opened ({opened.Status}).");
    }

    /// <summary>PdfPig's document, or null when PdfPig cannot open the file; tried once.</summary>
    public PdfDocument? Pig()
    {
        if (!pigOpened)
        {
            pigOpened = true;
            try
            {
                pig = PdfDocument.Open(path, new ParsingOptions
                {
                    Passwords = string.IsNullOrEmpty(password) ? [] : [password],
                    UseLenientParsing = true,
                    SkipMissingFonts = true,
                });
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                pig = null;
            }
        }

        return pig;
    }

    public void Dispose()
    {
        pig?.Dispose();
        Pdfium.Dispose();
    }
}
