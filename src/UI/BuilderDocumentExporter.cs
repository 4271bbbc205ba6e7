/*
 * Turns a processing result into a Markdown or Word export by configuring a fresh
 * DocumentExportBuilder with the caller's language, password and bundled layout support, then
 * handing the whole build to it.
 */
using System.Threading;
using FastOCR.DocumentExport;
using FastOCR.Layout;
using FastOCR.Processing;

namespace FastOCR.UI;

/// <summary>
/// Builds a Markdown or Word export for a processing result through <see cref="DocumentExportBuilder"/>.
/// </summary>
public sealed class BuilderDocumentExporter(ModelStore? modelStore = null) : IDocumentExporter
{
    public ExportOutcome Build(
        ExportFormat format,
        ProcessingResult result,
        string language,
        string? password,
        IProgress<ExportProgress>? progress,
        CancellationToken cancellationToken)
    {
        // A new builder is made for every call, so no settings carry over from one export to the
        // next.
        var builder = new DocumentExportBuilder
        {
            Language = language,
            Password = password,
            Layout = LayoutExportSupport.Bundled(modelStore),
            LayoutManifestState = LayoutExportSupport.BundledManifestState(),
        };

        return builder.Build(format, result, cancellationToken, progress);
    }
}
