namespace FastOCR.Languages;

/// <summary>
/// The language chosen when the user has not picked one this session.
/// </summary>
public static class LanguageDefaults
{
    /// <summary>
    /// The remembered choice when it still resolves, else the first of the Windows user
    /// languages that an installed pack reads, else the first installed pack; null when no pack
    /// is installed.
    /// </summary>
    public static LanguageChoice? ChooseFromWindows(IReadOnlyCollection<string> installedTags,
        string? rememberedKey)
    {
        if (LanguageCatalog.ResolveChoice(rememberedKey, installedTags) is { } remembered)
        {
            return remembered;
        }
        foreach (var language in UserLanguages())
        {
            if (LanguageCatalog.MatchInstalled(language, installedTags) is { } tag)
            {
                return LanguageCatalog.ResolveChoice(tag, installedTags);
            }
        }
        return installedTags.Count > 0
            ? LanguageCatalog.ResolveChoice(installedTags.First(), installedTags)
            : null;
    }

    /// <summary>The user's languages in their order of preference.</summary>
    private static IEnumerable<string> UserLanguages()
    {
#if WINDOWS
        return Windows.System.UserProfile.GlobalizationPreferences.Languages;
#else
        return new[]
        {
            System.Globalization.CultureInfo.CurrentUICulture.Name,
            System.Globalization.CultureInfo.CurrentCulture.Name,
        }
            .Where(name => name.Length > 0);
#endif
    }
}
