namespace FastOCR.DocumentExport;

/// <summary>
/// One word read from a PDF text layer, in points with a top-left origin: its box, the baseline
/// it sits on, and whether its box is only partly measured.
/// </summary>
internal sealed record NativeWord(string Text, double X0, double Y0, double X1, double Y1, double Baseline,
    bool Whole = false);
