using FastOCR.Pdf;

namespace FastOCR.Layout;

/// <summary>The page as the layout detector sees it: upright, at 200 pixels per inch (or at the
/// record's own pixel size for image jobs), tightly packed RGB.</summary>
internal static class PageRender
{
    /// <summary>200 pixels per inch, the resolution crops are rendered at too.</summary>
    public const double PixelsPerPoint = 200.0 / 72;

    /// <summary>The detector's frame in pixels.</summary>
    public sealed record Frame(int Width, int Height);

    /// <summary>The page size in points after turning it by <paramref name="rotation"/> degrees
    /// clockwise; a quarter turn swaps width and height.</summary>
    public static (double Width, double Height) UprightPoints(PdfPageInfo info, int rotation) =>
        rotation is 90 or 270
            ? (info.DisplayHeightPoints, info.DisplayWidthPoints)
            : (info.DisplayWidthPoints, info.DisplayHeightPoints);

    /// <summary>
    /// The frame for an upright page of the given size in points: the record's pixel size when
    /// given, else 200 pixels per inch. Null when the size is not finite, rounds to nothing, or
    /// exceeds <see cref="PdfRasterizer.MaxPixels"/>.
    /// </summary>
    public static Frame? FrameFor(double width, double height, (double Width, double Height)? recordPixels)
    {
        var (w, h) = recordPixels ?? (width * PixelsPerPoint, height * PixelsPerPoint);
        if (!double.IsFinite(w) || !double.IsFinite(h))
        {
            return null;
        }

        var frame = new Frame((int)Math.Round(w), (int)Math.Round(h));
        return frame.Width > 0 && frame.Height > 0 && (long)frame.Width * frame.Height <= PdfRasterizer.MaxPixels
            ? frame
            : null;
    }

    /// <summary>
    /// Renders the page turned by <paramref name="rotation"/> into the frame and returns its
    /// pixels as RGB, three bytes per pixel, rows without padding.
    /// </summary>
    public static byte[] Rgb(PdfRasterizer pdf, int page, int rotation, Frame frame)
    {
        // A quarter turn renders the unturned page at swapped sides, then turns the pixels.
        var turned = rotation is 90 or 270;
        var (width, height) = turned ? (frame.Height, frame.Width) : (frame.Width, frame.Height);
        var bgra = pdf.RenderBgra(page, width, height);
        if (rotation != 0)
        {
            (bgra, _, _) = Processing.RotationRetry.Rotate(bgra, width, height, width * 4, rotation);
        }

        var rgb = new byte[checked(frame.Width * frame.Height * 3)];
        for (int source = 0, target = 0; target < rgb.Length; source += 4, target += 3)
        {
            rgb[target] = bgra[source + 2];
            rgb[target + 1] = bgra[source + 1];
            rgb[target + 2] = bgra[source];
        }

        return rgb;
    }
}
