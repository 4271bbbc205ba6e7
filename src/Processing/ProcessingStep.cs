namespace FastOCR.Processing;

/// <summary>
/// Which phase of the pipeline a progress report is describing. Grouped rather
/// than per-engine: the GUI only needs to know which of these it is in and how
/// far along, not which OCR engine produced it.
/// </summary>
public enum ProcessingStep
{
    /// <summary>Opening the PDF or image. No page count is known yet.</summary>
    Opening,

    /// <summary>Reading a PDF page's own embedded text layer, without OCR.</summary>
    ReadingNativeText,

    /// <summary>Recognising one page. <see cref="ProcessingProgress.CurrentPage"/> is meaningful.</summary>
    RecognisingPage,

    /// <summary>Serializing the in-memory result as JSON.</summary>
    SerializingJson,

    /// <summary>Rendering an XPS document from the result.</summary>
    RenderingXps,

    /// <summary>Writing a searchable PDF from the result.</summary>
    WritingSearchablePdf,

    /// <summary>Re-rendering one page as an image.</summary>
    RenderingImage,

    /// <summary>Writing the PDF report after the run.</summary>
    WritingReport
}
