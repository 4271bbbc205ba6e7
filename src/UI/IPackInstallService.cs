using FastOCR.Languages;

namespace FastOCR.UI;

/* Seam so the flow is exercisable with a stub. */
public interface IPackInstallService
{
    /// <summary>
    /// Takes the whole pack list at once and reports one combined result.
    /// </summary>
    Task<PackInstallResult> InstallAsync(IReadOnlyList<PackRequest> packs,
        IProgress<PackProgress> progress, CancellationToken cancellationToken);
    bool SettingsAddsOcrPack { get; }
    void OpenWindowsLanguageSettings();
}
