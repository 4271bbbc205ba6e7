using FastOCR.DocumentExport;
using FastOCR.Export;

namespace FastOCR.UI;

/* Thin interface over the system dialogs so the contracts can be exercised without WPF hosts. */
public interface IDialogs
{
    /// <summary>
    /// A null return means no file was chosen.
    /// </summary>
    string? PickDocument();
    string? PickSaveLocation(ArtifactKind kind, string suggestedName);
    string? PickSaveLocation(ExportOutcome outcome, string suggestedName);
    bool Confirm(string title, string message, string confirmLabel);
    /// <summary>
    /// Alert only informs, while Confirm returns the user's answer.
    /// </summary>
    void Alert(string title, string message);
}
