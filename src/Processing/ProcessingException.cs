namespace FastOCR.Processing;

/// <summary>Any failure the processor can surface to the view.</summary>
/// <param name="Kind">What went wrong.</param>
/// <param name="Page">The zero-based page involved, when there is one.</param>
/// <param name="Detail">Extra display detail a kind cannot carry on its own.</param>
/// <param name="inner">The failure that caused this one, when there is one.</param>
public sealed class ProcessingException(
    ProcessingErrorKind kind,
    int? page = null,
    string? detail = null,
    Exception? inner = null) : Exception(kind.ToString(), inner)
{
    public ProcessingErrorKind Kind { get; } = kind;
    public int? Page { get; } = page;
    public string? Detail { get; } = detail;

    /// <summary>
    /// Retryable kinds are transient conditions where running the same job again can succeed; every
    /// other kind needs a change in input or set-up first.
    /// </summary>
    public bool IsRetryable => Kind is
        ProcessingErrorKind.StorageVolumeNotReady or
        ProcessingErrorKind.StorageBusy or
        ProcessingErrorKind.Cancelled or
        ProcessingErrorKind.LockTimeout;
}
