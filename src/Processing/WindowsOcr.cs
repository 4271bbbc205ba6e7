using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace FastOCR.Processing;

/// <summary>
/// The recognizer over Windows.Media.Ocr: the installed recognition languages, the engine's size
/// limit, and recognition of BGRA pixels in the form of <see cref="OcrRecognizer"/>.
/// </summary>
public static class WindowsOcr
{
    /// <summary>The largest width or height, in pixels, the engine reads.</summary>
    public static int MaxImageDimension => (int)OcrEngine.MaxImageDimension;

    /// <summary>The BCP-47 tags of the installed recognition languages.</summary>
    public static IReadOnlyList<string> InstalledLanguageTags() =>
        OcrEngine.AvailableRecognizerLanguages.Select(language => language.LanguageTag).ToList();

    /// <summary>
    /// Recognises BGRA pixels with the engine of <paramref name="languageTag"/>; a tag with no
    /// installed engine is <see cref="ProcessingErrorKind.LanguagePackMissing"/>.
    /// </summary>
    public static async Task<OcrPageResult> RecognizeAsync(string languageTag, int width, int height,
        int stride, byte[] pixels, CancellationToken cancellationToken)
    {
        var engine = OcrEngine.TryCreateFromLanguage(new Language(languageTag))
            ?? throw new ProcessingException(ProcessingErrorKind.LanguagePackMissing, null, languageTag);

        // The bitmap takes rows of exactly width × 4 bytes, so padded rows are packed first.
        var packed = pixels;
        if (stride != width * 4)
        {
            packed = new byte[checked(width * 4 * height)];
            for (var row = 0; row < height; row++)
            {
                Buffer.BlockCopy(pixels, row * stride, packed, row * width * 4, width * 4);
            }
        }

        using var bitmap = SoftwareBitmap.CreateCopyFromBuffer(packed.AsBuffer(), BitmapPixelFormat.Bgra8, width, height);
        var result = await engine.RecognizeAsync(bitmap).AsTask(cancellationToken);
        var lines = result.Lines
            .Select(line => new OcrLine(line.Words
                .Select(word => new OcrWord(word.Text, new PixelRect(
                    word.BoundingRect.X, word.BoundingRect.Y, word.BoundingRect.Width, word.BoundingRect.Height)))
                .ToList()))
            .ToList();
        return new OcrPageResult(languageTag, width, height, result.TextAngle, lines);
    }
}
