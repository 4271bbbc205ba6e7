namespace FastOCR.Processing;

/// <param name="SourcePath">The PDF or image to OCR.</param>
/// <param name="EngineTag">Which OCR engine to run on it.</param>
/// <param name="Password">The document's open password, if it has one. Null otherwise.</param>
public sealed record ProcessingRequest(
    string SourcePath,
    string EngineTag,
    string? Password = null);
