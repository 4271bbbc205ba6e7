namespace FastOCR.Export;

/// <summary>
/// A save of a completed file that did not happen; <see cref="Exception.Message"/> is shown to
/// the user as it is.
/// </summary>
public sealed class ExportException : Exception
{
    public ExportException(ExportError error, string message, Exception? inner = null)
        : base(message, inner)
    {
        Error = error;
    }

    /// <summary>The step that failed.</summary>
    public ExportError Error { get; }
}
