namespace FastOCR.Languages;

/// <summary>How an install ended.</summary>
/// <param name="Outcome">The outcome the user is told about.</param>
/// <param name="InstalledTags">The requested packs present after the run, as requested; every
///   requested pack when the outcome is <see cref="PackInstallOutcome.Success"/>.</param>
public sealed record PackInstallResult(PackInstallOutcome Outcome, IReadOnlyList<string> InstalledTags);
