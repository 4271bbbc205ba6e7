namespace FastOCR.Languages;

/// <summary>A pack the user asked to install.</summary>
/// <param name="ApiTag">The pack's capability tag (<see cref="LanguagePack.ApiTag"/>).</param>
/// <param name="DisplayName">The pack's name as the user chose it.</param>
public sealed record PackRequest(string ApiTag, string DisplayName);
