using System.IO;

namespace FastOCR.Layout;

public sealed class ModelStoreOptions
{
    /// <summary>
    /// The pinned model and the folder that holds its versions. <c>required</c> rather than
    /// defaulted: there is no value here that would not be wrong for someone.
    /// </summary>
    public required ModelManifest Manifest { get; init; }
    public required string Directory { get; init; }

    /// <summary>Free space on the volume that holds <paramref name="directory"/>, or null when the OS will not say.</summary>
    private static long? FreeBytesOnVolume(string directory)
    {
        try
        {
            // GetFullPath resolves a relative directory first; otherwise GetPathRoot could return
            // an empty root for it.
            var root = Path.GetPathRoot(Path.GetFullPath(directory));
            return root is null ? null : new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception unknown) when (unknown is IOException or ArgumentException or UnauthorizedAccessException)
        {
            // Null means the space check is skipped, not that the volume is full.
            return null;
        }
    }

    /// <summary>
    /// Options for the running app: the embedded manifest, models under local app data.
    /// </summary>
    public static ModelStoreOptions Live(bool enabled) =>
        new()
        {
            Manifest = ModelManifest.LoadEmbedded(),
            Directory = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "FastOCR", "models"),
            Enabled = enabled,
        };

    /// <summary>
    /// Off means the feature is absent: no folder, no request, no file.
    /// </summary>
    public bool Enabled { get; init; } = true;

    /// <summary>
    /// https and nothing else — http is refused outright, not upgraded. The check itself
    /// lives in the store's Send, against <see cref="System.Uri.Scheme"/>, at every redirect hop.
    /// </summary>
    public IReadOnlySet<string> AllowedSchemes { get; init; } = new HashSet<string> { "https" };

    /// <summary>
    /// Retry cap: unlimited by default; the backoff keeps retries cheap.
    /// </summary>
    public int MaxAttempts { get; init; } = int.MaxValue;

    /// <summary>
    /// The first retry wait; each later wait doubles, up to MaxRetryDelay.
    /// </summary>
    public TimeSpan RetryDelay { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan MaxRetryDelay { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>Per read call, not per download — a download long enough to give up on simply isn't.</summary>
    public TimeSpan ReadTimeout { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>Free space on the volume that holds the folder, or null when unknown.</summary>
    public Func<string, long?> FreeBytes { get; init; } = FreeBytesOnVolume;
}
