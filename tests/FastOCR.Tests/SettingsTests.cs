/*
 * Checks that JsonSettingsStore writes settings as JSON and reads them back, and that any
 * unreadable file loads as plain defaults instead of failing.
 */
using FastOCR.Settings;

namespace FastOCR.Tests;

public sealed class SettingsTests : IDisposable
{
    private readonly string directory = Directory.CreateTempSubdirectory("fastocr-settings-").FullName;

    public void Dispose() => Directory.Delete(directory, recursive: true);

    [Fact]
    public void SavedSettingsLoadBackAndCreateTheFolder()
    {
        var store = new JsonSettingsStore(Path.Combine(directory, "sub", "settings.json"));
        var saved = new AppSettings
        {
            LanguageKey = "de-DE", LanguagesPromptShown = true,
            Appearance = AppearanceSetting.Dark, LayoutEnabled = false,
        };

        store.Save(saved);

        // Equality compares the loaded values with the saved ones, and the file text shows
        // property names are written in camel case with a space after the colon.
        Assert.Equal(saved, store.Load());
        Assert.Contains("\"layoutEnabled\": false", File.ReadAllText(Path.Combine(directory, "sub", "settings.json")));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    [InlineData("null")]
    [InlineData("{\"Appearance\": 7}")]
    public void MissingCorruptOrOutOfRangeFilesGiveDefaults(string? content)
    {
        var path = Path.Combine(directory, "settings.json");
        // With null no file exists at all. The other cases are bad syntax, a JSON null and an
        // Appearance value outside the enum, and each one loads as a new AppSettings.
        if (content != null)
            File.WriteAllText(path, content);

        var loaded = new JsonSettingsStore(path).Load();

        Assert.Equal(new AppSettings(), loaded);
        Assert.Equal(AppearanceSetting.Light, loaded.Appearance);
        Assert.True(loaded.LayoutEnabled);
    }
}
