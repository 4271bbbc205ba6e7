/*
 * One async, cancellable, progress-reporting call that turns a request into a result.
 */
namespace FastOCR.Processing;

public interface IDocumentProcessor
{
    Task<ProcessingResult> ProcessAsync(ProcessingRequest request,
        IProgress<ProcessingProgress> progress, CancellationToken cancellationToken);
}
