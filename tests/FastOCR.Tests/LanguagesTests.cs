/*
 * Checks how the language catalog matches regional tags to pack tags, builds the picker from the
 * installed tags, resolves saved keys and chooses a default from the Windows languages. Every test
 * passes its installed tags in directly, so the result never depends on what the machine has
 * installed.
 */
using FastOCR.Languages;

namespace FastOCR.Tests;

public sealed class LanguagesTests
{
    /// <summary>
    /// Every pack tag the catalog knows. It serves as the installed list, so each tag is matched
    /// against the whole catalog.
    /// </summary>
    private static readonly string[] CatalogTags = LanguageCatalog.Packs.Select(p => p.ApiTag).ToArray();

    [Theory]
    [InlineData("de-AT", "de-DE")]
    [InlineData("EN-gb", "en-GB")]
    [InlineData("zh-Hant-TW", "zh-TW")]
    [InlineData("zh-MO", "zh-HK")]
    [InlineData("sr-Latn-ME", "sr-Latn-RS")]
    [InlineData("he-IL", null)]
    public void RegionalTagsMatchTheCatalogPackOfTheirLanguageAndScript(string language, string? expected)
    {
        // Per the cases, matching ignores case and falls back to the pack for the same language
        // and script. For example, zh-Hant-TW gives zh-TW, zh-MO gives zh-HK and sr-Latn-ME gives
        // sr-Latn-RS, while he-IL finds no pack and gives null.
        Assert.Equal(expected, LanguageCatalog.MatchInstalled(language, CatalogTags));
    }

    [Fact]
    public void PickerListsInstalledPacksAndTheStandInsTheyRead()
    {
        // The callback names tags that the catalog lacks. Here xx-YY gets the display name
        // Example, and the assert expects it sorted between English and Spanish.
        var picker = LanguageCatalog.BuildPicker(new[] { "es-ES", "en-US", "xx-YY" },
            tag => tag == "xx-YY" ? "Example" : null);

        Assert.Equal(new[] { "English (United States)", "Example", "Spanish (Spain)" },
            picker.Installed.Select(c => c.DisplayName));
        // Each installed entry is a Pack whose engine tag equals its own key.
        Assert.All(picker.Installed, c => Assert.Equal((c.Key, LanguageChoiceKind.Pack), (c.EngineTag, c.Kind)));
        // StandIn entries let a language with no pack of its own be read by an installed pack,
        // such as Catalan by es-ES. Ukrainian, which is read by ru in the next test, is absent
        // here because ru is not installed.
        Assert.Contains(new LanguageChoice("ca", "Catalan", "es-ES", LanguageChoiceKind.StandIn), picker.StandIns);
        Assert.Contains(new LanguageChoice("id", "Indonesian", "en-US", LanguageChoiceKind.StandIn), picker.StandIns);
        Assert.DoesNotContain(picker.StandIns, c => c.Key == "uk");
        Assert.Equal(LanguageCatalog.Unsupported, picker.Unsupported);
    }

    [Theory]
    [InlineData("de-DE", "de-DE", "de-DE", LanguageChoiceKind.Pack)]
    [InlineData("uk-UA", "uk", "ru", LanguageChoiceKind.StandIn)]
    [InlineData("fr-FR", null, null, null)]
    [InlineData("ca", null, null, null)]
    [InlineData(null, null, null, null)]
    public void SavedInstalledAndSuggestedKeysResolveToWhatIsInstalled(
        string? key, string? expectedKey, string? engineTag, LanguageChoiceKind? kind)
    {
        // The installed tags are en-US, de-DE and ru. So de-DE resolves to itself as a Pack and
        // uk-UA to the uk StandIn read by ru. fr-FR, ca (whose es-ES is not installed) and null
        // all resolve to null.
        var choice = LanguageCatalog.ResolveChoice(key, new[] { "en-US", "de-DE", "ru" });

        Assert.Equal((expectedKey, engineTag, kind), (choice?.Key, choice?.EngineTag, choice?.Kind));
    }

    [Fact]
    public void WindowsDefaultPrefersTheRememberedKey()
    {
        var installed = new[] { "en-US", "de-DE" };

        Assert.Equal("de-DE", LanguageDefaults.ChooseFromWindows(installed, "de-DE")?.Key);
        // A remembered key that is not installed still gives some installed key, and an empty
        // installed list gives null.
        Assert.Contains(LanguageDefaults.ChooseFromWindows(installed, "fr-FR")?.Key, installed);
        Assert.Null(LanguageDefaults.ChooseFromWindows(Array.Empty<string>(), "de-DE"));
    }
}
