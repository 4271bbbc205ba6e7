namespace FastOCR.DocumentExport;

/// <summary>What an export run is doing, so a waiting dialog can tell its steps apart.</summary>
public enum ExportStage
{
    /// <summary>Composing or writing pages.</summary>
    Writing,
    /// <summary>Detecting the page layout before writing.</summary>
    Detecting,
}

/// <summary>Progress of an explicit export, reported to the save dialog.</summary>
/// <param name="CompletedPages">Pages processed so far.</param>
/// <param name="TotalPages">All pages that will be processed.</param>
/// <param name="Stage">What the run is doing; writing and checking complete separately.</param>
public sealed record ExportProgress(int CompletedPages, int TotalPages, ExportStage Stage = ExportStage.Writing);
