/*
 * Opens a PDF through PDFium, reports a status for the cases where it cannot be used, and renders
 * its pages into BGRA byte arrays. Open is the only way to get an instance, and it guarantees the
 * document has at least one page. Every page operation goes through the shared document's
 * WithPage, and ReadInfo supplies the page's size and rotation that RenderPage turns into a pixel
 * size. Dispose releases the native document.
 */
using FastOCR.Pdf;

namespace FastOCR.Pdf;

public sealed class PdfRasterizer : IDisposable
{
    /// <summary>
    /// PDF sizes are in points, at 72 per inch, so each point becomes 300/72 pixels.
    /// </summary>
    public const double RenderDpi = 300;
    public const int MaxPixels = 32_000_000;

    private readonly PdfiumDocument document;
    private PdfRasterizer(PdfiumDocument document) => this.document = document;

    public int PageCount => document.PageCount;
    internal PdfiumDocument Native => document;
    public static PdfOpenResult Open(string path, string? password = null)
    {
        // An empty password is passed as null, so it counts as no password at all.
        var document = PdfiumDocument.TryOpen(path, string.IsNullOrEmpty(password) ? null : password, out int status);
        if (document is null)
            return new(status == 4 ? string.IsNullOrEmpty(password) ? PdfOpenStatus.NeedsPassword : PdfOpenStatus.WrongPassword : PdfOpenStatus.CannotBeOpened, null);

        if (document.PageCount <= 0)
        {
            // The document is released here because no rasterizer will own it.
            document.Dispose();
            return new(PdfOpenStatus.NoPages, null);
        }
        return new(PdfOpenStatus.Opened, new PdfRasterizer(document));
    }

    public PdfPageInfo GetPageInfo(int pageIndex) => document.WithPage(pageIndex, page => ReadInfo(page, pageIndex));

    public static (int Width, int Height) RenderSize(double widthPoints, double heightPoints, int maxDimension)
    {
        double requestedWidth = widthPoints * RenderDpi / 72, requestedHeight = heightPoints * RenderDpi / 72;
        // Scale never exceeds 1, so pages are only ever shrunk. For example, a 612 by 792 point
        // page requests 2550 by 3300 pixels, and with a maxDimension of 10000 the pixel cap allows
        // about 1.95, so the page renders at full size.
        double scale = Math.Min(1, Math.Min(maxDimension / Math.Max(requestedWidth, requestedHeight), Math.Sqrt(MaxPixels / (requestedWidth * requestedHeight))));
        // Each side is at least 1 pixel, so a very thin page still gives a valid bitmap.
        return (Math.Max(1, (int)Math.Floor(requestedWidth * scale)), Math.Max(1, (int)Math.Floor(requestedHeight * scale)));
    }

    public RenderedPage RenderPage(int pageIndex) => RenderPage(pageIndex, Processing.WindowsOcr.MaxImageDimension);
    public RenderedPage RenderPage(int pageIndex, int maxDimension) => document.WithPage(pageIndex, page =>
    {
        var info = ReadInfo(page, pageIndex);
        var (width, height) = RenderSize(info.DisplayWidthPoints, info.DisplayHeightPoints, maxDimension);
        return new RenderedPage(width, height, width * 4, Draw(page, width, height), info);
    });
    public byte[] RenderBgra(int pageIndex, int width, int height) => document.WithPage(pageIndex, page => Draw(page, width, height));

    private static unsafe byte[] Draw(nint page, int width, int height)
    {
        // The stride is 4 bytes per pixel, and the checked arithmetic throws OverflowException
        // instead of allocating a wrong size.
        var pixels = new byte[checked(width * 4 * height)];
        // Pinning lets PDFium write straight into the managed array, and the bitmap is destroyed
        // before the pin is released.
        fixed (byte* buffer = pixels)
        {
            nint bitmap = PdfiumNative.FPDFBitmap_CreateEx(width, height, 4, buffer, width * 4);
            if (bitmap == 0)
                throw new InvalidOperationException("PDFium could not allocate the page bitmap.");
            try
            {
                // The page is painted onto opaque white so that transparent areas do not stay
                // zeroed.
                PdfiumNative.FPDFBitmap_FillRect(bitmap, 0, 0, width, height, 0xffffffff);
                PdfiumNative.FPDF_RenderPageBitmap(bitmap, page, 0, 0, width, height, 0, 1);
            }
            finally { PdfiumNative.FPDFBitmap_Destroy(bitmap); }
        }
        return pixels;
    }

    public void Dispose() => document.Dispose();

    private static unsafe PdfPageInfo ReadInfo(nint page, int pageIndex)
    {
        PdfiumNative.RectF box = default;
        if (!PdfiumNative.FPDF_GetPageBoundingBox(page, &box))
            throw new InvalidOperationException($"PDFium could not read the size of page {pageIndex}.");
        // Min and max put the corners in order, so a box stored upside down still gives positive
        // width and height.
        var points = new PdfBox(Math.Min(box.Left, box.Right), Math.Min(box.Bottom, box.Top), Math.Max(box.Left, box.Right), Math.Max(box.Bottom, box.Top));
        if (!double.IsFinite(points.Width) || !double.IsFinite(points.Height) || points.Width <= 0 || points.Height <= 0)
            throw new InvalidOperationException($"Page {pageIndex} has an empty size.");
        // This maps negative rotation values into 0 to 3, so -1 becomes 3 and then 270 degrees.
        int rotationCode = (PdfiumNative.FPDFPage_GetRotation(page) % 4 + 4) % 4;
        return new(pageIndex, points, rotationCode * 90);
    }
}
