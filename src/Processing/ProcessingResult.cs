namespace FastOCR.Processing;

/// <summary>Everything the view needs to show a successful job.</summary>
/// <param name="JobDirectory">The job's working directory.</param>
/// <param name="PdfPath">The resulting PDF.</param>
/// <param name="TextPath">The accompanying text file.</param>
/// <param name="SourcePath">The sidecar source whose grid print loop may reuse, or the
///   original input when it is a PDF.</param>
/// <param name="SourceIsPdf">True when the input was a PDF.</param>
/// <param name="PageCount">Pages in the result.</param>
/// <param name="StoredTextPages">Zero-based pages whose recognized strings were persisted
///   for reuse.</param>
/// <param name="PdfIsUnchangedCopy">True when the text layer was already in place and the
///   output is the unchanged source, not a rewrite.</param>
/// <param name="HasText">False for a valid completed run that found no words.</param>
/// <param name="TextPreview">A preview of the text file.</param>
/// <param name="IsTextPreviewTruncated">True when <see cref="TextPreview"/> does not hold
///   the whole file.</param>
/// <param name="Notice">A plain-language note to show alongside, or null.</param>
public sealed record ProcessingResult(
    string JobDirectory,
    string PdfPath,
    string TextPath,
    string SourcePath,
    bool SourceIsPdf,
    int PageCount,
    IReadOnlyList<int> StoredTextPages,
    bool PdfIsUnchangedCopy,
    bool HasText,
    string TextPreview,
    bool IsTextPreviewTruncated,
    ResultNotice? Notice);
