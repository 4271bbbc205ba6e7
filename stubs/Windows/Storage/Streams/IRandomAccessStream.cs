// Stands in for Windows.Storage.Streams.IRandomAccessStream on Linux (net10.0 build): an open
// file stream that BitmapDecoder.CreateAsync reads.
namespace Windows.Storage.Streams;

/// <summary>Stand-in for the Windows Runtime random-access stream.</summary>
public interface IRandomAccessStream : IDisposable
{
    /// <summary>The .NET stream the stand-in reads from.</summary>
    internal Stream Stream { get; }
}

/// <summary>A random-access stream over a .NET stream, which it owns.</summary>
internal sealed class StreamAdapter(Stream stream) : IRandomAccessStream
{
    Stream IRandomAccessStream.Stream => stream;

    public void Dispose() => stream.Dispose();
}
