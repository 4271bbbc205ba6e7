// Stands in for Windows.Storage.StorageFile on Linux (net10.0 build): a file found by its full path
// and opened for reading through System.IO.
using Windows.Storage.Streams;

namespace Windows.Storage;

/// <summary>Stand-in for the Windows Runtime storage file.</summary>
public sealed class StorageFile
{
    private readonly string path;

    private StorageFile(string path) => this.path = path;

    /// <summary>
    /// The file at <paramref name="path"/>; like Windows, a missing file faults with
    /// FileNotFoundException, a folder with UnauthorizedAccessException and a relative path with
    /// ArgumentException.
    /// </summary>
    public static Task<StorageFile> GetFileFromPathAsync(string path) => Task.Run(() =>
    {
        if (!Path.IsPathFullyQualified(path))
        {
            throw new ArgumentException("The path must be absolute.", nameof(path));
        }

        if (Directory.Exists(path))
        {
            throw new UnauthorizedAccessException($"'{path}' is a folder.");
        }

        if (!File.Exists(path))
        {
            throw new FileNotFoundException("The file was not found.", path);
        }

        return new StorageFile(path);
    });

    /// <summary>Opens the file for reading, sharing it with other readers and writers.</summary>
    public Task<IRandomAccessStream> OpenAsync(FileAccessMode accessMode) => Task.Run<IRandomAccessStream>(() =>
        new StreamAdapter(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)));
}
