// Stands in for Windows.Storage.FileAccessMode on Linux (net10.0 build).
namespace Windows.Storage;

/// <summary>Stand-in for the Windows Runtime file access mode.</summary>
public enum FileAccessMode
{
    Read = 0,
}
