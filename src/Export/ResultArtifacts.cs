using FastOCR.DocumentExport;
using FastOCR.Processing;

namespace FastOCR.Export;

/// <summary>
/// Owns a shown result's job directory: saves copies of its files under the names the user
/// chooses, stages copies for dragging out, and deletes the directory and the staged copies when
/// disposed.
/// </summary>
public sealed class ResultArtifacts : IDisposable
{
    private readonly ProcessingResult result;
    private readonly string stagingRoot;
    private string? stagingDirectory;

    /// <summary>Creates nothing until a copy is staged.</summary>
    public ResultArtifacts(ProcessingResult result, string stagingRoot)
    {
        this.result = result;
        this.stagingRoot = stagingRoot;
    }

    /// <summary>True once any copy has been saved.</summary>
    public bool HasSavedCopy { get; private set; }

    /// <summary>Where the searchable PDF was last saved, or null.</summary>
    public string? SavedPdfPath { get; private set; }

    /// <summary>The source's name with the artifact's extension.</summary>
    public string SuggestedName(ArtifactKind kind) =>
        BaseName + (kind == ArtifactKind.Pdf ? ".pdf" : ".txt");

    /// <summary>The source's name with the export's extension: Word, Markdown with pictures
    /// (zip) or Markdown.</summary>
    public string SuggestedName(ExportOutcome outcome) =>
        BaseName + (outcome.Format == ExportFormat.Word ? ".docx" : outcome.HasPictures ? ".zip" : ".md");

    /// <summary>Saves a copy of the searchable PDF or the text file.</summary>
    /// <exception cref="ExportException">The copy was not saved.</exception>
    public void Save(ArtifactKind kind, string destination)
    {
        Copy(PathOf(kind), destination);
        if (kind == ArtifactKind.Pdf)
        {
            SavedPdfPath = destination;
        }
    }

    /// <summary>Saves a copy of a built Word or Markdown export.</summary>
    /// <exception cref="ExportException">The copy was not saved.</exception>
    public void Save(ExportOutcome outcome, string destination) => Copy(outcome.Path, destination);

    /// <summary>
    /// Copies the artifact, under its suggested name, into a staging folder of its own and returns
    /// the copy's path, for dragging out.
    /// </summary>
    public string StageForDrag(ArtifactKind kind)
    {
        stagingDirectory ??= Directory.CreateDirectory(
            Path.Combine(stagingRoot, "fastocr-drag-" + Guid.NewGuid().ToString("N"))).FullName;
        string staged = Path.Combine(stagingDirectory, SuggestedName(kind));
        File.Copy(PathOf(kind), staged, overwrite: true);
        return staged;
    }

    /// <summary>Deletes the job directory and the staged copies; what cannot be deleted stays.</summary>
    public void Dispose()
    {
        foreach (string? directory in new[] { result.JobDirectory, stagingDirectory })
        {
            try
            {
                if (directory != null && Directory.Exists(directory))
                {
                    Directory.Delete(directory, recursive: true);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
        stagingDirectory = null;
    }

    private string BaseName => Path.GetFileNameWithoutExtension(result.SourcePath);

    private string PathOf(ArtifactKind kind) => kind == ArtifactKind.Pdf ? result.PdfPath : result.TextPath;

    /// <summary>
    /// Copies into a temporary file beside the destination, then moves it over the destination,
    /// so a failed save never leaves a half-written file under the chosen name.
    /// </summary>
    private void Copy(string completed, string destination)
    {
        if (!File.Exists(completed))
        {
            throw new ExportException(ExportError.CompletedFileUnavailable,
                "The finished file is no longer available. Open the document again.");
        }
        string full;
        string? folder;
        try
        {
            full = Path.GetFullPath(destination);
            folder = Path.GetDirectoryName(full);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            throw new ExportException(ExportError.InvalidDestination,
                "The file cannot be saved there. Choose another name or folder.", ex);
        }
        if (folder == null || !Directory.Exists(folder) || Path.GetFileName(full).Length == 0)
        {
            throw new ExportException(ExportError.InvalidDestination,
                "The file cannot be saved there. Choose another name or folder.");
        }
        if (SamePath(full, result.SourcePath) || SamePath(full, completed))
        {
            throw new ExportException(ExportError.SourceDestinationSame,
                "That would replace the original document. Choose another name.");
        }

        string temporary = Path.Combine(folder, $".{Path.GetFileName(full)}.{Guid.NewGuid():N}.tmp");
        try
        {
            FileStream target;
            try
            {
                target = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new ExportException(ExportError.StagingFailed,
                    "The file could not be written in that folder. Choose another folder.", ex);
            }
            try
            {
                using (target)
                using (var source = File.OpenRead(completed))
                {
                    source.CopyTo(target);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new ExportException(ExportError.CopyFailed,
                    "The file could not be copied. Check that there is enough space and try again.", ex);
            }
            try
            {
                File.Move(temporary, full, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new ExportException(ExportError.ReplaceFailed,
                    "The existing file could not be replaced. Close it if it is open, or choose another name.", ex);
            }
        }
        finally
        {
            if (File.Exists(temporary))
            {
                try
                {
                    File.Delete(temporary);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
        HasSavedCopy = true;
    }

    private static bool SamePath(string full, string other) =>
        string.Equals(full, Path.GetFullPath(other),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
}
