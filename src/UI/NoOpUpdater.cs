namespace FastOCR.UI;

/// <summary>
/// The updater for a build that carries no update feed: checking is
/// silently a no-op.
/// </summary>
public sealed class NoOpUpdater : IUpdater
{
    /// <summary>
    /// The flag is kept for settings but has no effect, since checking does nothing.
    /// </summary>
    public bool CheckAutomatically { get; set; } = true;
    public void CheckForUpdates()
    {
    }
}
