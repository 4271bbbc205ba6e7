// Stands in for Windows.Graphics.Imaging.SoftwareBitmap on Linux (net10.0 build): BGRA pixels,
// four bytes a pixel with no row padding, in managed memory.
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging;

/// <summary>Stand-in for the Windows software bitmap.</summary>
public sealed class SoftwareBitmap : IDisposable
{
    internal SoftwareBitmap(byte[] pixels, int width, int height)
    {
        Pixels = pixels;
        PixelWidth = width;
        PixelHeight = height;
    }

    public int PixelWidth { get; }

    public int PixelHeight { get; }

    /// <summary>The BGRA pixels, width × 4 bytes a row.</summary>
    internal byte[] Pixels { get; }

    /// <summary>A bitmap holding a copy of the first width × height × 4 bytes of <paramref name="source"/>.</summary>
    public static SoftwareBitmap CreateCopyFromBuffer(IBuffer source, BitmapPixelFormat format, int width, int height)
    {
        var data = ((ArrayBuffer)source).Data;
        var size = checked(width * 4 * height);
        if (data.Length < size)
        {
            throw new ArgumentException("The buffer is smaller than the bitmap.", nameof(source));
        }

        return new SoftwareBitmap(data.AsSpan(0, size).ToArray(), width, height);
    }

    /// <summary>Copies the pixels into <paramref name="buffer"/>, which must be large enough.</summary>
    public void CopyToBuffer(IBuffer buffer)
    {
        var data = ((ArrayBuffer)buffer).Data;
        if (data.Length < Pixels.Length)
        {
            throw new ArgumentException("The buffer is smaller than the bitmap.", nameof(buffer));
        }

        Pixels.CopyTo(data, 0);
    }

    public void Dispose()
    {
    }
}
