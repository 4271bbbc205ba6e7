using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FastOCR.Settings;

/// <summary>
/// User preferences that outlive a session.
/// </summary>
public sealed record AppSettings
{
    /// <summary>The OCR language key.</summary>
    public string? LanguageKey { get; init; }

    /// <summary>Whether the first-run language prompt has been answered.</summary>
    public bool LanguagesPromptShown { get; init; }

    /// <summary>Display theme.</summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public AppearanceSetting Appearance { get; init; } = AppearanceSetting.Light;

    /// <summary>
    /// Whether the layout model assists export. Enabled by default. Serialised as <c>layoutEnabled</c>.
    /// </summary>
    [JsonPropertyName("layoutEnabled")]
    public bool LayoutEnabled { get; init; } = true;
}

/// <summary>Stores <see cref="AppSettings"/> as JSON in the user's local application data.</summary>
public sealed class JsonSettingsStore : ISettingsStore
{
    /// <summary>
    /// Per-user and machine-local, so the settings do not roam between machines.
    /// </summary>
    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FastOCR", "settings.json");

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private string _path;

    public JsonSettingsStore(string path) => _path = path;

    public AppSettings Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                // A missing file is the first-run case: Light theme, layout enabled, no language
                // chosen.
                return new AppSettings();
            }

            var loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path), Options);
            // A file holding a literal null deserialises to null. A numeric theme outside the enum
            // passes the converter. Both fall back to full defaults rather than keeping part of
            // the file.
            return loaded is { Appearance: var theme } && Enum.IsDefined(theme)
                ? loaded
                : new AppSettings();
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            // Unreadable or corrupt settings silently fall back to defaults.
            return new AppSettings();
        }
    }

    public void Save(AppSettings settings)
    {
        // Writing to a sibling file and then moving it over the target means a failed write leaves
        // the previous settings intact instead of a truncated file.
        var temporary = _path + ".tmp";
        try
        {
            // Creates the settings folder on the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(temporary, JsonSerializer.Serialize(settings, Options));
            File.Move(temporary, _path, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Persisting preferences is best-effort. Clean up the partial temporary file if the
            // failure left one behind.
            try
            {
                File.Delete(temporary);
            }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
