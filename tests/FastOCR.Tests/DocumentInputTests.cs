/*
 * Checks that DocumentInput.LoadImageAsync decodes images into BGRA pixels. Transparency is
 * flattened onto white, and an image too large for the recognizer is scaled down. Files it cannot
 * read are refused with a matching ProcessingErrorKind. Each test writes its own images with
 * ImageSharp into a temp folder that Dispose removes.
 */
using FastOCR.Processing;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Formats.Tiff;
using SixLabors.ImageSharp.PixelFormats;

namespace FastOCR.Tests;

public sealed class DocumentInputTests : IDisposable
{
    private readonly string directory = Directory.CreateTempSubdirectory("fastocr-input-").FullName;

    public void Dispose() => Directory.Delete(directory, true);

    [Fact]
    public async Task LoadImageDecodesPngAndJpegFlattenedOnWhite()
    {
        var pngPath = Path.Combine(directory, "page.png");
        using (var png = new Image<Bgra32>(2, 1))
        {
            // Black at alpha 128 over white gives 255 × (1 − 128/255) = 127 in each channel. The
            // red pixel is opaque and stays pure red.
            png[0, 0] = new Bgra32(0, 0, 0, 128);
            png[1, 0] = new Bgra32(255, 0, 0, 255);
            await png.SaveAsync(pngPath, new PngEncoder());
        }

        var decoded = await DocumentInput.LoadImageAsync(pngPath, CancellationToken.None);
        Assert.Equal((2, 1, 8), (decoded.Width, decoded.Height, decoded.Stride));
        // Bytes are in B, G, R, A order, so red reads as 0, 0, 255, 255. The stride is 2 pixels ×
        // 4 bytes = 8.
        Assert.Equal(new byte[] { 127, 127, 127, 255, 0, 0, 255, 255 }, decoded.Pixels);

        var jpegPath = Path.Combine(directory, "scan.jpg");
        using (var jpeg = new Image<Bgra32>(16, 8, new Bgra32(100, 100, 100, 255)))
        {
            await jpeg.SaveAsync(jpegPath, new JpegEncoder());
        }

        decoded = await DocumentInput.LoadImageAsync(jpegPath, CancellationToken.None);
        Assert.Equal((16, 8, 64), (decoded.Width, decoded.Height, decoded.Stride));
        // JPEG is lossy, so the first channel only has to land within 4 of the drawn 100. Alpha
        // must stay fully opaque.
        Assert.All(decoded.Pixels.Chunk(4), pixel =>
        {
            Assert.InRange(pixel[0], 96, 104);
            Assert.Equal(255, pixel[3]);
        });
    }

    [Fact]
    public async Task LoadImageScalesAnImageBeyondTheRecognizerLimit()
    {
        var path = Path.Combine(directory, "wide.png");
        using (var wide = new Image<Bgra32>(WindowsOcr.MaxImageDimension + 2000, 10, new Bgra32(0, 0, 0, 255)))
        {
            await wide.SaveAsPngAsync(path);
        }

        var decoded = await DocumentInput.LoadImageAsync(path, CancellationToken.None);
        // Scaling keeps the aspect ratio, and rounding may leave the width one pixel under the
        // limit.
        Assert.InRange(decoded.Width, WindowsOcr.MaxImageDimension - 1, WindowsOcr.MaxImageDimension);
        // The 10-pixel height shrinks by the same factor as the width and ends up at 8.
        Assert.Equal(8, decoded.Height);
        // The pixel buffer has no padding: width × 4 bytes × 8 rows.
        Assert.Equal(decoded.Width * 4 * 8, decoded.Pixels.Length);
    }

    [Theory]
    [InlineData("two-frame.tif", ProcessingErrorKind.MultiFrameImage)]
    [InlineData("still.gif", ProcessingErrorKind.UnsupportedImage)]
    [InlineData("damaged.png", ProcessingErrorKind.MalformedImage)]
    [InlineData("damaged.dat", ProcessingErrorKind.MalformedDocument)]
    [InlineData("missing.png", ProcessingErrorKind.UnreadableInput)]
    public async Task LoadImageRefusesWhatItCannotRead(string name, ProcessingErrorKind expected)
    {
        var path = Path.Combine(directory, name);
        using var image = new Image<Bgra32>(4, 4, new Bgra32(0, 0, 0, 255));
        switch (name)
        {
            case "two-frame.tif":
                // Adding a copy of the root frame makes the TIFF hold two frames.
                image.Frames.AddFrame(image.Frames.RootFrame);
                await image.SaveAsync(path, new TiffEncoder());
                break;
            case "still.gif":
                await image.SaveAsync(path, new GifEncoder());
                break;
            case "damaged.png" or "damaged.dat":
                // The same seven bytes under a .png name and a .dat name give different kinds, so
                // the file name decides which error is reported.
                await File.WriteAllBytesAsync(path, [0x89, (byte)'P', (byte)'N', (byte)'G', 1, 2, 3]);
                break;
        }

        // missing.png matches no case, so no file is ever written and the read reports
        // UnreadableInput.
        var error = await Assert.ThrowsAsync<ProcessingException>(() => DocumentInput.LoadImageAsync(path, CancellationToken.None));
        Assert.Equal(expected, error.Kind);
    }
}
