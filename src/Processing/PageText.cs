namespace FastOCR.Processing;

/// <summary>
/// The OCR'd form of one page: its pixel dimensions plus its text lines.
/// </summary>
public sealed record PageText(
    int PixelWidth,
    int PixelHeight,
    IReadOnlyList<TextLine> Lines)
{
    /// <summary>Every line's text, joined with newlines in list order.</summary>
    public string Text => string.Join('\n', Lines.Select(line => line.Text));
}
