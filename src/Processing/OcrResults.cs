namespace FastOCR.Processing;

/// <summary>
/// A box in the pixel space the recogniser worked on.
/// </summary>
public sealed record PixelRect(double X, double Y, double Width, double Height);

/// <summary>One recognised word and where it is.</summary>
public sealed record OcrWord(string Text, PixelRect Box);

/// <summary>
/// A line of recognised words.
/// </summary>
public sealed record OcrLine(IReadOnlyList<OcrWord> Words);

/// <summary>
/// What an OCR engine hands back for one page.
/// <para>
/// <paramref name="PixelWidth"/> and <paramref name="PixelHeight"/> are the size
/// of the image actually recognised.
/// </para>
/// </summary>
public sealed record OcrPageResult(
    string LanguageTag,
    int PixelWidth,
    int PixelHeight,
    double? TextAngleDegrees,
    IReadOnlyList<OcrLine> Lines);

/// <summary>Flattening shared by the language probe and the quality signals.</summary>
internal static class OcrResultText
{
    /// <summary>Words joined by a space within a line, lines joined with a newline.</summary>
    public static string Of(OcrPageResult page)
    {
        // Example: lines ["a","b"] and ["c"] give "a b\nc". A page with no lines gives an empty
        // string, and there is no trailing newline.
        return string.Join('\n', page.Lines.Select(line => string.Join(' ', line.Words.Select(word => word.Text))));
    }
}
