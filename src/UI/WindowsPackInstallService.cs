/*
 * Adapts the shared pack installer to the install-service interface: installs, progress and
 * cancellation pass straight through, and the settings questions go to the installer's static
 * helpers.
 */
using FastOCR.Languages;

namespace FastOCR.UI;

/// <summary>
/// <see cref="IPackInstallService"/> backed by the operating system through
/// <see cref="PackInstaller"/>.
/// </summary>
public sealed class WindowsPackInstallService : IPackInstallService
{
    private readonly PackInstaller installer = new();

    public Task<PackInstallResult> InstallAsync(IReadOnlyList<PackRequest> packs,
        IProgress<PackProgress> progress, CancellationToken cancellationToken) =>
        installer.InstallAsync(packs, progress, cancellationToken);

    /// <summary>
    /// Recomputed on every read from the running system's build number; the cutoff itself lives in
    /// PackInstaller.
    /// </summary>
    public bool SettingsAddsOcrPack =>
        PackInstaller.SettingsAddsOcrPack(Environment.OSVersion.Version.Build);

    public void OpenWindowsLanguageSettings() => PackInstaller.OpenWindowsLanguageSettings();
}
