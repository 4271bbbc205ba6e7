namespace FastOCR.Processing;

/// <summary>A scored OCR pass at a clockwise retry rotation.</summary>
/// <param name="Rotation">The rotation in degrees.</param>
/// <param name="Page">The page as the engine read it.</param>
/// <param name="Score">The page score.</param>
/// <param name="Upright">A reading of the same content in the reading frame, or null.</param>
public sealed record RotationRetryResult(
    int Rotation,
    OcrPageResult Page,
    double Score,
    OcrPageResult? Upright = null);
