namespace FastOCR.Processing;

/// <summary>
/// Declaration order fixes the numeric values; reordering changes any stored or compared step.
/// </summary>
public enum ProcessingStep { Opening, ReadingPage, WritingPdf, Checking }
