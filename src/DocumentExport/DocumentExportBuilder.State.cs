namespace FastOCR.DocumentExport;

public sealed partial class DocumentExportBuilder
{
    /// <summary>
    /// The layout state an export was written under and whether layout was applied, read from the
    /// sidecar <see cref="WriteState"/> leaves beside it; a missing or unreadable sidecar gives no
    /// state.
    /// </summary>
    private static (string? State, bool Composed) StoredState(string path)
    {
        string text;
        try { text = File.ReadAllText(Sidecar(path)); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return (null, false); }

        var split = text.LastIndexOf(' ');
        return split < 0 ? (null, false) : (text[..split], text[(split + 1)..] == "applied");
    }
}
