namespace FastOCR.Pdf;

/// <summary>
/// A PDF failure with its kind and, where one page failed, that page's 0-based index.
/// </summary>
public sealed class PdfProcessingException(PdfFailure failure, string message, int? pageIndex, Exception? inner)
    : Exception(message, inner)
{
    public PdfFailure Failure { get; } = failure;
    public int? PageIndex { get; } = pageIndex;
}
