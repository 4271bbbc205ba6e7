// Stands in for Windows.Globalization.Language on Linux (net10.0 build): a BCP-47 language tag.
namespace Windows.Globalization;

/// <summary>Stand-in for the Windows language: the tag it was made from.</summary>
public sealed class Language(string languageTag)
{
    public string LanguageTag { get; } = languageTag;
}
