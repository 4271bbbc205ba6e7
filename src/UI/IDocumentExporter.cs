/*
 * Synchronously builds an export outcome from a result, format, language and optional password,
 * and reports progress.
 */
using FastOCR.DocumentExport;
using FastOCR.Processing;

namespace FastOCR.UI;

public interface IDocumentExporter
{
    ExportOutcome Build(ExportFormat format, ProcessingResult result, string language, string? password,
        IProgress<ExportProgress> progress, CancellationToken cancellationToken);
}
