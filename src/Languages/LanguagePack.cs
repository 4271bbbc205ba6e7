namespace FastOCR.Languages;

/// <summary>
/// A Windows OCR language pack that can be installed as a Windows capability.
/// </summary>
/// <param name="ApiTag">The tag Windows names the capability by, for example "de-DE".</param>
/// <param name="DisplayName">The language's name as the add-languages list shows it.</param>
public sealed record LanguagePack(string ApiTag, string DisplayName);
