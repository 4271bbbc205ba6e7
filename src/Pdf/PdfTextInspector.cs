/*
 * Decides whether a page's embedded text is present and clean enough to use instead of OCR.
 * Inspect opens the file with PdfPig on its first call and reuses it afterwards. If PdfPig fails,
 * it opens the file once with PDFium and reads the text from there. Both paths hand the raw text
 * to Judge. Dispose releases whichever documents were opened.
 */
using System.Text;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace FastOCR.Pdf;

public sealed record PageTextInspection(bool HasSavedText, bool HasGarbageText, string Text)
{
    /// <summary>
    /// Text counts as usable only when it is non-empty and no character was flagged.
    /// </summary>
    public bool IsUsable => HasSavedText && !HasGarbageText;
}

public sealed class PdfTextInspector : IDisposable
{
    private readonly string path;
    private readonly string? password;
    private UglyToad.PdfPig.PdfDocument? document;
    private PdfiumDocument? fallback;

    private PdfTextInspector(string path, string? password) => (this.path, this.password) = (path, password);

    public static PdfTextInspector Open(string path, string? password = null) => new(path, password);

    public static PageTextInspection Judge(string text)
    {
        // Whitespace-only text, such as " \n", gives no saved text and an empty string.
        var trimmed = text.Trim();
        if (trimmed.Length == 0)
            return new(false, false, string.Empty);

        bool garbage = false;
        foreach (var rune in trimmed.EnumerateRunes())
        {
            var value = rune.Value;
            if (value == '\uFFFD' || Rune.IsControl(rune) && value is not ('\t' or '\n' or '\r') || value is >= 0xE000 and <= 0xF8FF or >= 0xF0000 and <= 0xFFFFD or >= 0x100000 and <= 0x10FFFD)
            {
                garbage = true;
                break;
            }
        }
        return new(true, garbage, trimmed);
    }

    public PageTextInspection Inspect(int pageIndex)
    {
        try
        {
            document ??= UglyToad.PdfPig.PdfDocument.Open(path, new()
            {
                Passwords = string.IsNullOrEmpty(password) ? [] : [password],
                UseLenientParsing = true,
                SkipMissingFonts = true,
            });
            // PdfPig numbers pages from 1, while pageIndex starts at 0.
            return Judge(ContentOrderTextExtractor.GetText(document.GetPage(pageIndex + 1), false));
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            return InspectWithPdfium(pageIndex, error);
        }
    }

    public void Dispose()
    {
        document?.Dispose();
        fallback?.Dispose();
    }

    private PageTextInspection InspectWithPdfium(int pageIndex, Exception original)
    {
        // If opening fails, fallback stays null, so a later page tries to open it again.
        fallback ??= PdfiumDocument.TryOpen(path, string.IsNullOrEmpty(password) ? null : password, out _);
        if (fallback is null)
            throw new PdfProcessingException(PdfFailure.PageFailure, "The page text could not be read.", pageIndex, original);
        try { return Judge(fallback.ReadText(pageIndex, 0, 0).Text); }
        catch (Exception error) { throw new PdfProcessingException(PdfFailure.PageFailure, "The page text could not be read.", pageIndex, error); }
    }
}
