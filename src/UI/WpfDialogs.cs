/*
 * Shows modal open, save and message dialogs for the UI, each parented to whatever window the
 * owner callback returns when it is shown. Every picker gives back the chosen path, or null when
 * the user cancels or closes the dialog.
 */
using System.Windows;
using Microsoft.Win32;
using FastOCR.DocumentExport;
using FastOCR.Export;
using FastOCR.Layout;
using FastOCR.Processing;

namespace FastOCR.UI;

/// <summary>Wraps the WPF file dialogs, owned by the given window.</summary>
public sealed class WpfDialogs(Func<Window> owner) : IDialogs
{
    public string? PickDocument()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose a document",
            Filter = DocumentFiles.PickerFilter,
            CheckFileExists = true,
            Multiselect = false,
        };

        // ShowDialog returns a nullable bool, so only an explicit true counts as a choice; false
        // and null both give null.
        return dialog.ShowDialog(owner()) == true ? dialog.FileName : null;
    }

    public string? PickSaveLocation(ArtifactKind kind, string suggestedName)
    {
        // Any kind other than Pdf gets the plain-text title, extension and filter.
        var dialog = new SaveFileDialog
        {
            Title = kind == ArtifactKind.Pdf ? "Save searchable PDF" : "Save text",
            FileName = suggestedName,
            DefaultExt = kind == ArtifactKind.Pdf ? ".pdf" : ".txt",
            AddExtension = true,
            Filter = kind == ArtifactKind.Pdf
                ? "PDF document (*.pdf)|*.pdf"
                : "Text file (*.txt)|*.txt",
            OverwritePrompt = true,
        };

        return dialog.ShowDialog(owner()) == true ? dialog.FileName : null;
    }

    /// <summary>
    /// The save prompt for a document artifact. Markdown with pictures saves as a zip.
    /// </summary>
    public string? PickSaveLocation(ExportOutcome outcome, string suggestedName)
    {
        // Word wins whatever the pictures; any other format saves as a zip when the outcome has
        // pictures, and as plain .md otherwise.
        var (title, extension, filter) = outcome.Format switch
        {
            ExportFormat.Word => ("Save Word document", ".docx", "Word document (*.docx)|*.docx"),
            _ when outcome.HasPictures => ("Save Markdown with pictures (ZIP)", ".zip", "Markdown with pictures (ZIP) (*.zip)|*.zip"),
            _ => ("Save Markdown", ".md", "Markdown file (*.md)|*.md"),
        };

        var dialog = new SaveFileDialog
        {
            Title = title,
            FileName = suggestedName,
            DefaultExt = extension,
            AddExtension = true,
            Filter = filter,
            OverwritePrompt = true,
        };

        return dialog.ShowDialog(owner()) == true ? dialog.FileName : null;
    }

    public bool Confirm(string title, string message, string confirmLabel) =>
        MessageDialog.Show(owner(), title, message, confirmLabel, "Cancel");

    /// <summary>
    /// Alert reuses the same message dialog with no cancel label and ignores its result.
    /// </summary>
    public void Alert(string title, string message) =>
        MessageDialog.Show(owner(), title, message, "OK", null);
}
