namespace FastOCR.Processing;

/// <summary>
/// Which phase of the pipeline a progress report is describing. Grouped rather
/// than per-engine: the GUI only needs to know which of these it is in and how
/// far along, not which OCR engine produced it.
/// Declaration order fixes the numeric values; reordering changes any stored or compared step.
/// </summary>
public enum ProcessingStep
{
    /// <summary>Opening the PDF or image. No page count is known yet.</summary>
    Opening,

    /// <summary>Reading one page. <see cref="ProcessingProgress.CurrentPage"/> is meaningful.</summary>
    ReadingPage,

    /// <summary>Writing a searchable PDF from the result.</summary>
    WritingPdf,

    /// <summary>Checking the result after the run.</summary>
    Checking
}
