namespace FastOCR.Languages;

/// <summary>
/// The stand-in table: languages with no Windows OCR pack of their own that a related pack reads
/// well enough, each with the packs to try in order.
/// </summary>
public static class LanguageResolver
{
    /// <summary>
    /// Key (the language code a choice is saved under), display name, and the packs that can read
    /// the language, best first; the first installed one serves it.
    /// </summary>
    internal static readonly (string Key, string DisplayName, string[] Packs)[] StandIns =
    {
        ("ca", "Catalan", new[] { "es-ES", "fr-FR" }),
        ("gl", "Galician", new[] { "pt-PT", "es-ES" }),
        ("eu", "Basque", new[] { "es-ES" }),
        ("lb", "Luxembourgish", new[] { "de-DE", "fr-FR" }),
        ("af", "Afrikaans", new[] { "nl-NL" }),
        ("nn", "Norwegian Nynorsk", new[] { "nb-NO", "da-DK" }),
        ("et", "Estonian", new[] { "fi-FI" }),
        ("id", "Indonesian", new[] { "en-US", "en-GB" }),
        ("ms", "Malay", new[] { "en-US", "en-GB" }),
        ("uk", "Ukrainian", new[] { "ru-RU" }),
        ("be", "Belarusian", new[] { "ru-RU" }),
        ("mk", "Macedonian", new[] { "sr-Cyrl-RS", "bg-BG" }),
        ("fa", "Persian", new[] { "ar-SA" }),
    };
}
