/*
 * Script codes, plus an async delegate that takes a language tag and raw pixels with dimensions
 * and stride.
 */
using Windows.Graphics.Imaging;

namespace FastOCR.Processing;

public enum UnicodeScript { Other, Latn, Grek, Cyrl, Hebr, Arab, Deva, Thai, Hang, Kana, Hani }

public delegate Task<OcrPageResult> OcrRecognizer(string languageTag, int width, int height,
    int stride, byte[] pixels, CancellationToken cancellationToken);
