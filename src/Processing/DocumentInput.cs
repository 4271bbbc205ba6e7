using System.Runtime.InteropServices.WindowsRuntime;
using FastOCR.Pdf;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace FastOCR.Processing;

/// <summary>
/// Document classification and image decoding (the Windows edge of the core).
/// </summary>
internal static class DocumentInput
{
    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff"];

    /// <summary>
    /// PDF decision by content, not by extension: true when the signature "%PDF-" occurs
    /// within the first 1024 bytes of the file.
    /// </summary>
    public static bool IsPdf(string path)
    {
        try
        {
            // Write and delete sharing lets the probe open a file that another process still holds
            // open.
            using var handle = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);

            var head = new byte[1024];
            var read = handle.Read(head, 0, head.Length);
            // The signature may occur anywhere in the first 1024 bytes, not only at offset 0; a
            // shorter file is scanned as far as it was read.
            return head.AsSpan(0, read).IndexOf("%PDF-"u8) >= 0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
        {
            throw new ProcessingException(ProcessingErrorKind.UnreadableInput, null, e.GetType().Name, e);
        }
    }

    /// <summary>
    /// Decodes a single-frame PNG, JPEG, BMP or TIFF image into BGRA pixels flattened onto
    /// white, downscaled when it exceeds the recognizer's limits.
    /// </summary>
    public static async Task<PageBitmap> LoadImageAsync(string path, CancellationToken cancellationToken)
    {
        // The extension only picks the error kind on decode failure; the format itself comes from
        // the decoder.
        var imageExtension = ImageExtensions.Contains(
            Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
        StorageFile file;
        try
        {
            file = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(path))
                .AsTask(cancellationToken);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            throw new ProcessingException(ProcessingErrorKind.UnreadableInput, null, e.GetType().Name, e);
        }

        using var stream = await file.OpenAsync(FileAccessMode.Read).AsTask(cancellationToken);
        BitmapDecoder decoder;
        try
        {
            decoder = await BitmapDecoder.CreateAsync(stream).AsTask(cancellationToken);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Files with an image extension are reported as malformed images, all others as
            // malformed documents.
            var kind = imageExtension ? ProcessingErrorKind.MalformedImage : ProcessingErrorKind.MalformedDocument;
            throw new ProcessingException(kind, null, null, e);
        }

        var codec = decoder.DecoderInformation.CodecId;
        if (codec != BitmapDecoder.PngDecoderId &&
            codec != BitmapDecoder.JpegDecoderId &&
            codec != BitmapDecoder.BmpDecoderId &&
            codec != BitmapDecoder.TiffDecoderId)
        {
            throw new ProcessingException(ProcessingErrorKind.UnsupportedImage);
        }

        if (decoder.FrameCount != 1)
        {
            throw new ProcessingException(ProcessingErrorKind.MultiFrameImage);
        }

        // Downscale when the recognizer's per-axis cap or pixel budget demands it.
        var scale = Math.Min(1.0, Math.Min(
            (double)WindowsOcr.MaxImageDimension / Math.Max(decoder.PixelWidth, decoder.PixelHeight),
            Math.Sqrt(PdfRasterizer.MaxPixels / ((double)decoder.PixelWidth * decoder.PixelHeight))));
        var transform = new BitmapTransform();
        if (scale < 1.0)
        {
            // Floor, with a minimum of 1, keeps each scaled side at least one pixel and never
            // above the cap.
            transform.ScaledWidth = (uint)Math.Max(1.0, Math.Floor(decoder.PixelWidth * scale));
            transform.ScaledHeight = (uint)Math.Max(1.0, Math.Floor(decoder.PixelHeight * scale));
            transform.InterpolationMode = BitmapInterpolationMode.Fant;
        }

        using var bitmap = await decoder.GetSoftwareBitmapAsync(
                BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight,
                transform, ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage)
            .AsTask(cancellationToken);

        // The stride is taken as exactly width × 4 with no padding; checked turns an oversized
        // buffer into an overflow exception rather than a wrong size.
        var pixels = new byte[checked(bitmap.PixelWidth * 4 * bitmap.PixelHeight)];
        bitmap.CopyToBuffer(pixels.AsBuffer());

        // Flatten transparent areas onto white, matching the white recognition canvas.
        FlattenOnWhite(pixels);

        return new PageBitmap(pixels, bitmap.PixelWidth, bitmap.PixelHeight, bitmap.PixelWidth * 4, null);
    }

    /// <summary>
    /// Composites straight-alpha BGRA pixels onto white and makes them opaque.
    /// </summary>
    private static void FlattenOnWhite(byte[] bgra)
    {
        for (var i = 0; i < bgra.Length; i += 4)
        {
            var a = bgra[i + 3];
            if (a != 255)
            {
                for (var c = 0; c < 3; c++)
                {
                    // This rounds c·a/255 + (255 − a); example: value 0 at alpha 128 becomes 127,
                    // and alpha 0 gives 255 (white).
                    bgra[i + c] = (byte)((bgra[i + c] * a + 255 * (255 - a) + 127) / 255);
                }

                bgra[i + 3] = 255;
            }
        }
    }
}
