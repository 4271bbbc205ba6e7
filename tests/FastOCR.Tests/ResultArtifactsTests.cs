/*
 * Tests ResultArtifacts, which hands out copies of a finished job's files, using the result of
 * processing a real one-page letter. ProcessAsync writes that PDF and runs DocumentProcessor with
 * its job files under a jobs folder inside the test folder, so the test's Dispose removes
 * everything. The tests cover saving a copy, staging one for drag and drop, cleanup on dispose,
 * and refusing a save to the source or from a missing output.
 */
using FastOCR.Export;
using FastOCR.Processing;

namespace FastOCR.Tests;

public sealed class ResultArtifactsTests : IDisposable
{
    private readonly string directory = Directory.CreateTempSubdirectory("fastocr-artifacts-").FullName;

    public void Dispose() => Directory.Delete(directory, recursive: true);

    private async Task<(ProcessingResult Result, string Source)> ProcessAsync()
    {
        string source = TestPdf.Write(directory, "letter.pdf",
            new TestPdf.Page(new[] { new TestPdf.Line("Dear reader, this is a letter.", 72, 700) }));
        var processor = new DocumentProcessor(new JobArtifacts(Path.Combine(directory, "jobs")), null, null);
        var result = await processor.ProcessAsync(new ProcessingRequest(source, "en-US", null),
            new Progress<ProcessingProgress>(), CancellationToken.None);
        return (result, source);
    }

    [Fact]
    public async Task AResultIsSavedStagedAndItsJobDirectoryRemoved()
    {
        var (result, _) = await ProcessAsync();
        string staging = Directory.CreateDirectory(Path.Combine(directory, "staging")).FullName;
        var artifacts = new ResultArtifacts(result, staging);
        // The suggested name follows the source file: letter.pdf for the PDF, and letter.txt for
        // the staged text checked below.
        string destination = Path.Combine(Directory.CreateDirectory(Path.Combine(directory, "saved")).FullName,
            artifacts.SuggestedName(ArtifactKind.Pdf));

        artifacts.Save(ArtifactKind.Pdf, destination);
        string staged = artifacts.StageForDrag(ArtifactKind.Text);

        Assert.Equal("letter.pdf", Path.GetFileName(destination));
        Assert.Equal(File.ReadAllBytes(result.PdfPath), File.ReadAllBytes(destination));
        Assert.True(artifacts.HasSavedCopy);
        Assert.Equal(destination, artifacts.SavedPdfPath);
        Assert.Equal("letter.txt", Path.GetFileName(staged));
        Assert.Equal(File.ReadAllText(result.TextPath), File.ReadAllText(staged));

        // Disposing deletes the job directory and the staged copy but keeps the staging folder
        // itself and the copy saved at destination.
        artifacts.Dispose();

        Assert.False(Directory.Exists(result.JobDirectory));
        Assert.False(File.Exists(staged));
        Assert.True(Directory.Exists(staging));
        Assert.True(File.Exists(destination));
    }

    [Fact]
    public async Task TheSourceAndAMissingFileAreRefused()
    {
        var (result, source) = await ProcessAsync();
        using var artifacts = new ResultArtifacts(result, directory);
        // The source bytes are kept to prove that the refused save left the source untouched.
        byte[] original = File.ReadAllBytes(source);

        var same = Assert.Throws<ExportException>(() => artifacts.Save(ArtifactKind.Pdf, source));
        // Deleting the text output leaves the next save with nothing to copy.
        File.Delete(result.TextPath);
        var missing = Assert.Throws<ExportException>(() =>
            artifacts.Save(ArtifactKind.Text, Path.Combine(directory, "letter.txt")));

        Assert.Equal(ExportError.SourceDestinationSame, same.Error);
        Assert.Equal(original, File.ReadAllBytes(source));
        Assert.Equal(ExportError.CompletedFileUnavailable, missing.Error);
        Assert.False(artifacts.HasSavedCopy);
        // Neither refused save leaves a temporary file behind.
        Assert.Empty(Directory.GetFiles(directory, "*.tmp"));
    }
}
