namespace FastOCR.UI;

/* The launcher seam keeps retained files and web destinations testable without launching anything. */
public interface IShell
{
    /// <summary>
    /// Each returns a bool so callers can react when a launch does not happen.
    /// </summary>
    bool OpenUri(Uri uri);
    bool OpenFile(string path);
}

/* Seam so automatic checks stay testable. */
public interface IUpdater
{
    bool CheckAutomatically { get; set; }
    void CheckForUpdates();
}
