namespace FastOCR.Languages;

/// <summary>A pack the user asked to install.</summary>
/// <param name="ApiTag">The pack's capability tag (<see cref="LanguagePack.ApiTag"/>).</param>
public sealed record PackRequest(string ApiTag);
