namespace FastOCR.Languages;

/// <summary>A requested pack entering a new state during an install.</summary>
/// <param name="ApiTag">The pack's capability tag, as requested.</param>
/// <param name="State">The state it is in now.</param>
public sealed record PackProgress(string ApiTag, PackState State);
