namespace FastOCR.Languages;

/// <summary>
/// A language no Windows OCR pack reads, not even as a stand-in; it links to its page on the web.
/// </summary>
/// <param name="DisplayName">The language's name.</param>
/// <param name="Slug">The last part of the language's web address.</param>
public sealed record UnsupportedLanguage(string DisplayName, string Slug);
