// Stands in for Windows.Graphics.Imaging.BitmapTransform on Linux (net10.0 build): the scaling that
// BitmapDecoder.GetSoftwareBitmapAsync applies.
namespace Windows.Graphics.Imaging;

/// <summary>Stand-in for the decoder's transform; a zero size means no scaling.</summary>
public sealed class BitmapTransform
{
    public uint ScaledWidth { get; set; }

    public uint ScaledHeight { get; set; }

    public BitmapInterpolationMode InterpolationMode { get; set; }
}
