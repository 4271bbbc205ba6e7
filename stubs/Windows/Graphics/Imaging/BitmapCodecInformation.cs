// Stands in for Windows.Graphics.Imaging.BitmapCodecInformation on Linux (net10.0 build).
namespace Windows.Graphics.Imaging;

/// <summary>Stand-in for the codec description of a decoder: its id.</summary>
public sealed class BitmapCodecInformation
{
    internal BitmapCodecInformation(Guid codecId) => CodecId = codecId;

    public Guid CodecId { get; }
}
