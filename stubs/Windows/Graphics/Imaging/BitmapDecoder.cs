// Stands in for Windows.Graphics.Imaging.BitmapDecoder on Linux (net10.0 build): decoding hands on
// to SixLabors.ImageSharp 2.1.13. The codec ids are the Windows Imaging Component decoder ids;
// formats other than PNG, JPEG, BMP, TIFF and GIF get the empty id.
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Bmp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Formats.Tiff;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging;

/// <summary>Stand-in for the Windows image decoder, over an image ImageSharp decoded in full.</summary>
public sealed class BitmapDecoder
{
    private static readonly Guid GifDecoderId = new("381dda3c-9ce9-4834-a23e-1f98f8fc52be");

    private readonly Image<Bgra32> image;

    private BitmapDecoder(Image<Bgra32> image, IImageFormat format)
    {
        this.image = image;
        DecoderInformation = new BitmapCodecInformation(format switch
        {
            PngFormat => PngDecoderId,
            JpegFormat => JpegDecoderId,
            BmpFormat => BmpDecoderId,
            TiffFormat => TiffDecoderId,
            GifFormat => GifDecoderId,
            _ => Guid.Empty,
        });
    }

    public static Guid PngDecoderId { get; } = new("389ea17b-5078-4cde-b6ef-25c15175c751");

    public static Guid JpegDecoderId { get; } = new("9456a480-e88b-43ea-9e73-0b2d9b71b1ca");

    public static Guid BmpDecoderId { get; } = new("6b462062-7cbf-400d-9fdb-813dd10f2778");

    public static Guid TiffDecoderId { get; } = new("b54e85d9-fe23-499f-8b88-6acea713752b");

    public BitmapCodecInformation DecoderInformation { get; }

    public uint FrameCount => (uint)image.Frames.Count;

    /// <summary>The stored width, before EXIF orientation, as on Windows.</summary>
    public uint PixelWidth => (uint)image.Width;

    /// <summary>The stored height, before EXIF orientation, as on Windows.</summary>
    public uint PixelHeight => (uint)image.Height;

    /// <summary>Decodes the stream; an unknown or damaged image faults the task.</summary>
    public static Task<BitmapDecoder> CreateAsync(IRandomAccessStream stream) => Task.Run(() =>
    {
        var image = Image.Load<Bgra32>(stream.Stream, out var format);
        return new BitmapDecoder(image, format);
    });

    /// <summary>
    /// The first frame, scaled to the transform's size (when set) and then turned upright by its
    /// EXIF orientation, as straight-alpha BGRA.
    /// </summary>
    public Task<SoftwareBitmap> GetSoftwareBitmapAsync(
        BitmapPixelFormat pixelFormat,
        BitmapAlphaMode alphaMode,
        BitmapTransform transform,
        ExifOrientationMode exifOrientationMode,
        ColorManagementMode colorManagementMode) => Task.Run(() =>
    {
        using var frame = image.Frames.CloneFrame(0);
        frame.Mutate(context =>
        {
            if (transform.ScaledWidth > 0 && transform.ScaledHeight > 0)
            {
                var sampler = transform.InterpolationMode == BitmapInterpolationMode.Fant
                    ? KnownResamplers.Box
                    : KnownResamplers.NearestNeighbor;
                context.Resize((int)transform.ScaledWidth, (int)transform.ScaledHeight, sampler);
            }

            context.AutoOrient();
        });

        var pixels = new byte[checked(frame.Width * 4 * frame.Height)];
        frame.CopyPixelDataTo(pixels);
        return new SoftwareBitmap(pixels, frame.Width, frame.Height);
    });
}
