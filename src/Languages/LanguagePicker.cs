namespace FastOCR.Languages;

/// <summary>
/// The three groups the settings language combo box renders. Returned by
/// <see cref="LanguageCatalog.BuildPicker"/>.
///   - <see cref="Installed"/>: languages with active capture (in the
///     configured list AND pack probed on the machine), listed first and
///     flagged as such
///   - <see cref="StandIns"/>: the configured languages that cannot run
///     right now. Only reported when something genuinely needs it: an
///     Auto selection, or a configured language whose pack is absent
///     (capturing would otherwise fall through silently). Empty when every
///     configured language is installed
///   - <see cref="Unsupported"/>: a configured language code that is not
///     in the supported table -- the status line notes it as ignored
/// Reuses <see cref="LanguageChoice"/> so the UI binds to one shape for
/// all entries.
/// </summary>
public sealed record LanguagePicker(
    IReadOnlyList<LanguageChoice> Installed,
    IReadOnlyList<LanguageChoice> StandIns,
    IReadOnlyList<UnsupportedLanguage> Unsupported);
