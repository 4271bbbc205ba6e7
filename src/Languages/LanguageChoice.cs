namespace FastOCR.Languages;

/// <summary>
/// One entry in the settings language combo box.
/// Display names are the languages' own names -- FastOCR is UI-English-only,
/// so there is deliberately no localization layer and no duplicate native
/// name. The stand-in entries are derived from the measured fallback chains
/// in <see cref="LanguageResolver.StandIns"/>.
/// </summary>
/// <param name="Key">
/// What gets persisted: a user-preference language code ("ar", "zh-Hant"), or
/// ":auto" for automatic detection. Installed-but-unconfigured entries already
/// appear as their own configured codes, so Key is disjoint from the configured
/// set -- never a (tag, pack) RecognizerKey, which would retarget the recognizer
/// away from the BCP-47 generics and their special cases.
/// </param>
/// <param name="DisplayName">The language's own name, as the platform writes it.</param>
/// <param name="EngineTag">The recognizer tag that serves it.</param>
/// <param name="Kind">Installed/stand-in distinction for rendering and status text.</param>
public sealed record LanguageChoice(
    string Key,
    string DisplayName,
    string EngineTag,
    LanguageChoiceKind Kind);
