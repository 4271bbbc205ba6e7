namespace FastOCR.Updates;

/// <summary>
/// One per-user instance.
/// </summary>
internal static class AppMutex
{
    /// <summary>
    /// Without a Global\ prefix the name is per session; changing it lets two builds run at once.
    /// </summary>
    public const string Name = @"FastOCR.Windows.App";
}
