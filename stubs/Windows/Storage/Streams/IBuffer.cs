// Stands in for Windows.Storage.Streams.IBuffer on Linux (net10.0 build): a byte array wrapped by
// AsBuffer, which SoftwareBitmap copies pixels to and from.
namespace Windows.Storage.Streams;

/// <summary>Stand-in for the Windows Runtime byte buffer.</summary>
public interface IBuffer
{
}

/// <summary>The buffer AsBuffer hands out: the caller's array itself.</summary>
internal sealed class ArrayBuffer(byte[] data) : IBuffer
{
    public byte[] Data { get; } = data;
}
