// Stands in for the Windows.Graphics.Imaging enumerations on Linux (net10.0 build): only the
// members the core passes, with their Windows values.
namespace Windows.Graphics.Imaging;

/// <summary>Stand-in for the pixel format; the stand-in bitmaps are always BGRA, 8 bits a channel.</summary>
public enum BitmapPixelFormat
{
    Bgra8 = 87,
}

/// <summary>Stand-in for the alpha mode; the stand-in bitmaps keep straight (unpremultiplied) alpha.</summary>
public enum BitmapAlphaMode
{
    Straight = 1,
}

/// <summary>Stand-in for the EXIF orientation mode; the stand-in decoder always turns the image upright.</summary>
public enum ExifOrientationMode
{
    RespectExifOrientation = 1,
}

/// <summary>Stand-in for the colour management mode; the stand-in decoder leaves colours as stored.</summary>
public enum ColorManagementMode
{
    DoNotColorManage = 0,
}

/// <summary>Stand-in for the scaling filter of <see cref="BitmapTransform"/>.</summary>
public enum BitmapInterpolationMode
{
    NearestNeighbor = 0,
    Fant = 3,
}
