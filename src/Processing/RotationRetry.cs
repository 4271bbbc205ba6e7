namespace FastOCR.Processing;

/// <summary>
/// Reads a page that read badly again turned 90, 180 and 270 degrees clockwise, scores every
/// reading with <see cref="PageScore.Common"/> and keeps the best.
/// </summary>
internal static class RotationRetry
{
    /// <summary>The clockwise turns tried after the upright reading.</summary>
    public static readonly int[] Rotations = [90, 180, 270];

    /// <summary>
    /// The best of the first reading (rotation 0) and the readings of the turned page; the first
    /// reading wins ties.
    /// </summary>
    public static async Task<RotationRetryResult> RunAsync(OcrRecognizer recognize, string languageTag,
        PageBitmap bitmap, OcrPageResult first, CancellationToken cancellationToken)
    {
        var best = new RotationRetryResult(0, first, PageScore.Common(OcrResultText.Of(first)));
        foreach (int rotation in Rotations)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (pixels, width, height) = Rotate(bitmap.Pixels, bitmap.Width, bitmap.Height, bitmap.Stride, rotation);
            var page = await recognize(languageTag, width, height, width * 4, pixels, cancellationToken);
            double score = PageScore.Common(OcrResultText.Of(page));
            if (score > best.Score)
                best = new RotationRetryResult(rotation, page, score);
        }
        return best;
    }

    /// <summary>
    /// A BGRA image turned clockwise by 0, 90, 180 or 270 degrees, packed at 4 bytes per pixel
    /// (stride = width × 4). The source pixel (x, y) lands at (h−1−y, x) for 90, (w−1−x, h−1−y)
    /// for 180 and (y, w−1−x) for 270.
    /// </summary>
    public static (byte[] Pixels, int Width, int Height) Rotate(byte[] px, int w, int h, int stride, int degreesCw)
    {
        int turn = (degreesCw % 360 + 360) % 360;
        if (turn % 90 != 0)
            throw new ArgumentOutOfRangeException(nameof(degreesCw), degreesCw, "Only quarter turns are supported.");
        var (outWidth, outHeight) = turn is 90 or 270 ? (h, w) : (w, h);
        var turned = new byte[checked(outWidth * 4 * outHeight)];
        // Whole pixels are moved as 32-bit values; BGRA rows are whole pixels, so the stride is a
        // multiple of 4.
        var source = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(px);
        var target = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(turned);
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                var (tx, ty) = turn switch
                {
                    90 => (h - 1 - y, x),
                    180 => (w - 1 - x, h - 1 - y),
                    270 => (y, w - 1 - x),
                    _ => (x, y),
                };
                target[ty * outWidth + tx] = source[y * (stride / 4) + x];
            }
        }
        return (turned, outWidth, outHeight);
    }
}
