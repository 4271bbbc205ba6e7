#if WINDOWS
using System.Windows.Media.Imaging;
#endif
using FastOCR.Pdf;

namespace FastOCR.DocumentExport.Tables;

// An 8-bit grayscale raster, the substrate of table detection: cells are
// drawn rules, so the detector works perceptual luma and nothing finer.
internal sealed class GrayImage
{
    public GrayImage(int width, int height, byte[] pixels)
    {
        Width = width;
        Height = height;
        Pixels = pixels;
    }

    public int Width { get; }
    public int Height { get; }
    public byte[] Pixels { get; }

    // Page size in points -> raster size, rounded with Python's round()
    // (Py.Round) and never below one pixel.
    public static (int Width, int Height) RasterSize(double pageWidth, double pageHeight, double pxPerPoint)
    {
        // Example: a 612 by 792 point page at 2 px per point gives a 1224 by 1584 raster; a
        // zero-size page still gives 1 by 1.
        return (Math.Max(1, Py.Round(pageWidth * pxPerPoint)),
            Math.Max(1, Py.Round(pageHeight * pxPerPoint)));
    }

#if WINDOWS
    // Loads an 8-bit gray PNG; any other pixel format is rejected.
    public static GrayImage FromPng(string path)
    {
        var frame = new PngBitmapDecoder(new Uri(Path.GetFullPath(path)),
            BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad).Frames[0];
        // Only Gray8 is accepted, so the copy below can use a stride of exactly one byte per
        // pixel.
        if (frame.Format != System.Windows.Media.PixelFormats.Gray8)
            throw new InvalidDataException(path + " is not an 8-bit gray PNG.");
        var width = frame.PixelWidth;
        var height = frame.PixelHeight;
        var pixels = new byte[width * height];
        frame.CopyPixels(pixels, width, 0);
        return new GrayImage(width, height, pixels);
    }
#endif

    // Gray value of one pixel: channels decoded to linear light by 2.2,
    // weighted, then encoded back to 8 bits through a 4096-step table.
    public static byte Luma(byte blue, byte green, byte red) =>
        Encode[(int)((0.2235f * Linear[red] + 0.719f * Linear[green]
            + 0.0574f * Linear[blue]) * 4096f + 0.5f)];

    // Full-page gray raster from a BGRA buffer. A buffer that already has the
    // page's raster size is converted pixel by pixel; any other size is
    // converted to gray and then resampled to the raster size.
    public static GrayImage FromBgra(byte[] bgra, int width, int height,
        int stride, double pageWidth, double pageHeight, double pxPerPoint)
    {
        var (targetWidth, targetHeight) = RasterSize(pageWidth, pageHeight, pxPerPoint);
        if (targetWidth == width && targetHeight == height)
        {
            var pixels = new byte[width * height];
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                {
                    // Stride may exceed width times 4, so rows are addressed by stride and any row
                    // padding is skipped.
                    var at = (y * stride) + (x * 4);
                    pixels[y * width + x] = Luma(bgra[at], bgra[at + 1], bgra[at + 2]);
                }
            return new GrayImage(width, height, pixels);
        }
        // The gray conversion runs at the buffer's own size; only the averaging step changes the
        // size.
        return Resample(Gray(bgra, width, height, stride), width, height, targetWidth, targetHeight);
    }

    // Renders a page through PDFium at the page's raster size, onto white,
    // and converts it to gray.
    public static unsafe GrayImage RenderPdf(PdfRasterizer document, int pageIndex,
        double pxPerPoint)
    {
        var info = document.GetPageInfo(pageIndex);
        var (width, height) = RasterSize(info.DisplayWidthPoints, info.DisplayHeightPoints, pxPerPoint);
        // Checked arithmetic makes an oversized raster fail here instead of wrapping to a short
        // buffer that PDFium would write past.
        var bgra = new byte[checked(width * 4 * height)];
        document.Native.WithPage(pageIndex, page =>
        {
            fixed (byte* pixels = bgra)
            {
                // PDFium renders straight into the pinned managed array, so the bitmap must be
                // destroyed before the fixed block releases the pin.
                var bitmap = PdfiumNative.FPDFBitmap_CreateEx(width, height, 4, pixels, width * 4);
                if (bitmap == 0)
                    throw new InvalidOperationException("PDFium could not allocate the page bitmap.");
                try
                {
                    // Filling with opaque white first makes transparent page areas read as white
                    // paper, not black.
                    PdfiumNative.FPDFBitmap_FillRect(bitmap, 0, 0, width, height, 0xFFFFFFFF);
                    PdfiumNative.FPDF_RenderPageBitmap(bitmap, page, 0, 0, width, height,
                        0, 1);
                }
                finally
                {
                    PdfiumNative.FPDFBitmap_Destroy(bitmap);
                }
            }
            return 0;
        });
        return new GrayImage(width, height, Gray(bgra, width, height, width * 4));
    }

    private static byte[] Gray(byte[] bgra, int width, int height, int stride)
    {
        var output = new byte[width * height];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var at = (y * stride) + (x * 4);
                output[y * width + x] = Luma(bgra[at], bgra[at + 1], bgra[at + 2]);
            }
        return output;
    }

    // Area-average resampling: each output pixel is the coverage-weighted
    // mean of the source pixels under its box; a box covering nothing stays
    // white. Rows are computed in parallel.
    private static GrayImage Resample(byte[] source, int width, int height,
        int targetWidth, int targetHeight)
    {
        var output = new byte[targetWidth * targetHeight];
        var scaleX = (double)width / targetWidth;
        var scaleY = (double)height / targetHeight;

        Parallel.For(0, targetHeight, ty =>
        {
                var top = ty * scaleY;
                var bottom = (ty + 1) * scaleY;
                for (var tx = 0; tx < targetWidth; tx++)
                {
                    var left = tx * scaleX;
                    var right = (tx + 1) * scaleX;
                    double sum = 0;
                    double norm = 0;
                    // Box edges are fractional: a source pixel only partly under the box adds only
                    // its covered fraction. Example: halving a width gives boxes two source pixels
                    // wide, each weighted 1.
                    for (var y = (int)Math.Floor(top); y < Math.Min(height, (int)Math.Ceiling(bottom)); y++)
                    {
                        var vertical = Math.Min(y + 1.0, bottom) - Math.Max(y, top);
                        for (var x = (int)Math.Floor(left); x < Math.Min(width, (int)Math.Ceiling(right)); x++)
                        {
                            var weight = vertical * (Math.Min(x + 1.0, right) - Math.Max(x, left));
                            sum += weight * source[(y * width) + x];
                            norm += weight;
                        }
                    }
                    // norm is zero only when the box lies outside the source, so such pixels
                    // default to white.
                    output[(ty * targetWidth) + tx] = norm > 0 ? (byte)Math.Round(sum / norm) : (byte)255;
                }
        });
        return new GrayImage(targetWidth, targetHeight, output);
    }

    // sRGB decoded to linear light once instead of per pixel, and the
    // 4096-step table that encodes linear light back to 8 bits.
    private static readonly float[] Linear =
        [.. Enumerable.Range(0, 256).Select(v => (float)Math.Pow(v / 255.0, 2.2))];
    private static readonly byte[] Encode =
        [.. Enumerable.Range(0, 4097).Select(i => (byte)Math.Round(255.0 * Math.Pow(i / 4096.0, 1 / 2.2)))];
}
