/*
 * Lists installed tags and chooses a default, optionally from a remembered key.
 */
using FastOCR.Languages;

namespace FastOCR.UI;

public interface ILanguageEnvironment
{
    IReadOnlyList<string> InstalledTags();
    LanguageChoice ChooseDefault(IReadOnlyCollection<string> installedTags, string? rememberedKey);
}
