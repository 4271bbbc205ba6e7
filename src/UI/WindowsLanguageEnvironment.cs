using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using FastOCR.Languages;
using FastOCR.Processing;

namespace FastOCR.UI;

/// <summary>
/// The real language host facts: <see cref="WindowsOcr"/> reads the
/// installed OCR languages, and <see cref="LanguageDefaults"/> applies
/// the default rule to them.
/// </summary>
public sealed class WindowsLanguageEnvironment : ILanguageEnvironment
{
    public IReadOnlyList<string> InstalledTags()
    {
        try
        {
            // A host without usable OCR, or one refusing access, yields an empty list rather than
            // an error.
            return WindowsOcr.InstalledLanguageTags();
        }
        catch (Exception ex) when (
            ex is System.InvalidOperationException
            or COMException
            or System.UnauthorizedAccessException)
        {
            // An empty list means no OCR language is installed, and the default rule is then
            // applied to nothing.
            return Array.Empty<string>();
        }
    }

    public LanguageChoice ChooseDefault(
        IReadOnlyCollection<string> installedTags, string? rememberedKey) =>
        LanguageDefaults.ChooseFromWindows(installedTags, rememberedKey);
}
