// Stands in for Windows.Media.Ocr.OcrResult, OcrLine and OcrWord on Linux (net10.0 build): what the
// tesseract command read, in lines of words with their boxes.
using Windows.Foundation;

namespace Windows.Media.Ocr;

/// <summary>Stand-in for the recognised page. Tesseract reports no skew, so the angle is unknown (null).</summary>
public sealed class OcrResult(IReadOnlyList<OcrLine> lines)
{
    public IReadOnlyList<OcrLine> Lines { get; } = lines;

    public double? TextAngle => null;
}

/// <summary>Stand-in for one recognised line.</summary>
public sealed class OcrLine(IReadOnlyList<OcrWord> words)
{
    public IReadOnlyList<OcrWord> Words { get; } = words;
}

/// <summary>Stand-in for one recognised word and its box in pixels.</summary>
public sealed class OcrWord(string text, Rect boundingRect)
{
    public string Text { get; } = text;

    public Rect BoundingRect { get; } = boundingRect;
}
