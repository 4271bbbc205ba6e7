namespace FastOCR.Processing;

/// <summary>
/// Where recognition leaves its work: one directory per job under a root, by default
/// <c>%LOCALAPPDATA%\FastOCR\jobs</c>.
/// </summary>
public sealed class JobArtifacts
{
    /// <summary>The default root: per-user and machine-local.</summary>
    public static string DefaultRoot { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FastOCR", "jobs");

    /// <param name="root">The directory holding the job directories; null for <see cref="DefaultRoot"/>.</param>
    public JobArtifacts(string? root) => Root = root ?? DefaultRoot;

    public string Root { get; }

    /// <summary>
    /// Removes every job directory left under the root by earlier runs. A directory that cannot
    /// be removed now is left for a later sweep.
    /// </summary>
    public void CleanStale()
    {
        if (!Directory.Exists(Root))
            return;
        foreach (var job in Directory.EnumerateDirectories(Root))
            Remove(job);
    }

    /// <summary>Creates a new, empty job directory and returns its path.</summary>
    public string Create()
    {
        try
        {
            return Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            throw new ProcessingException(ProcessingErrorKind.TempStorageUnavailable, null, e.GetType().Name, e);
        }
    }

    /// <summary>Removes a job directory with everything in it; failures are ignored.</summary>
    public void Remove(string job)
    {
        try { Directory.Delete(job, recursive: true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
