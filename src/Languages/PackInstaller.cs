using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;

namespace FastOCR.Languages;

/// <summary>
/// Installs Windows OCR language packs: one elevated DISM run adds every requested capability,
/// then the packs present afterwards settle each pack's state and the outcome.
/// </summary>
public sealed class PackInstaller
{
    /// <summary>The Win32 error a declined elevation prompt raises.</summary>
    private const int ErrorCancelled = 1223;

    private readonly IUserContext user;
    private readonly IElevatedLauncher launcher;
    private readonly INetworkStatus network;
    private readonly IUpdatePolicy updatePolicy;
    private readonly IInstalledPacks installedPacks;
    private readonly TimeSpan timeout;

    /// <summary>Installs through the running Windows.</summary>
    [SupportedOSPlatform("windows")]
    public PackInstaller()
        : this(new WindowsUserContext(), new ShellElevatedLauncher(), new WindowsNetworkStatus(),
            new WindowsUpdatePolicy(), new WindowsInstalledPacks(), TimeSpan.FromMinutes(30))
    {
    }

    internal PackInstaller(IUserContext user, IElevatedLauncher launcher, INetworkStatus network,
        IUpdatePolicy updatePolicy, IInstalledPacks installedPacks, TimeSpan timeout)
    {
        this.user = user;
        this.launcher = launcher;
        this.network = network;
        this.updatePolicy = updatePolicy;
        this.installedPacks = installedPacks;
        this.timeout = timeout;
    }

    /// <summary>
    /// Whether adding a language in Windows Settings also adds its OCR pack, so the Settings page
    /// is worth offering: Windows 11 (build 22000) and later.
    /// </summary>
    public static bool SettingsAddsOcrPack(int windowsBuild) => windowsBuild >= 22000;

    /// <summary>Opens the Language and region page of Windows Settings.</summary>
    public static void OpenWindowsLanguageSettings() =>
        Process.Start(new ProcessStartInfo("ms-settings:regionlanguage") { UseShellExecute = true })?.Dispose();

    /// <summary>
    /// Installs the packs not yet present in one elevated run, reporting each pack's state as it
    /// changes. Packs already present count as installed; cancelling stops the wait, not the run.
    /// </summary>
    public async Task<PackInstallResult> InstallAsync(IReadOnlyList<PackRequest> packs,
        IProgress<PackProgress> progress, CancellationToken cancellationToken)
    {
        var present = installedPacks.InstalledTags();
        var installed = new List<string>();
        var pending = new List<string>();
        foreach (var pack in packs)
        {
            bool isPresent = LanguageCatalog.MatchInstalled(pack.ApiTag, present) != null;
            (isPresent ? installed : pending).Add(pack.ApiTag);
            progress.Report(new PackProgress(pack.ApiTag, isPresent ? PackState.Installed : PackState.Pending));
        }
        if (pending.Count == 0)
        {
            return new PackInstallResult(PackInstallOutcome.Success, installed);
        }
        if (!network.HasInternet)
        {
            return Fail(PackInstallOutcome.NoInternet);
        }

        IElevatedRun run;
        try
        {
            run = launcher.Start(Path.Combine(Environment.SystemDirectory, "dism.exe"),
                "/Online /Add-Capability /NoRestart /Quiet "
                + string.Join(' ', pending.Select(tag => $"/CapabilityName:Language.OCR~~~{tag}~0.0.1.0")));
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            // A standard user's prompt asks for an administrator's password; cancelling it means
            // no administrator was at hand.
            return Fail(user.IsStandardUser ? PackInstallOutcome.NoAdminAvailable : PackInstallOutcome.Declined);
        }
        catch (Win32Exception)
        {
            return Fail(PackInstallOutcome.Failed);
        }
        foreach (var tag in pending)
        {
            progress.Report(new PackProgress(tag, PackState.Installing));
        }

        PackInstallOutcome? ended = null;
        int exitCode = 0;
        try
        {
            exitCode = await run.Exited.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            ended = PackInstallOutcome.TimedOut;
        }
        catch (OperationCanceledException)
        {
            ended = PackInstallOutcome.Cancelled;
        }

        // Whatever the run reported, the packs present now are what was installed.
        var after = installedPacks.InstalledTags();
        int added = 0;
        foreach (var tag in pending)
        {
            bool isPresent = LanguageCatalog.MatchInstalled(tag, after) != null;
            if (isPresent)
            {
                installed.Add(tag);
                added++;
            }
            progress.Report(new PackProgress(tag, isPresent ? PackState.Installed : PackState.Failed));
        }
        var outcome = ended
            ?? (added == pending.Count ? PackInstallOutcome.Success
                : added > 0 ? PackInstallOutcome.Partial
                : OutcomeOf(Classify(exitCode)));
        return new PackInstallResult(outcome, installed);

        PackInstallResult Fail(PackInstallOutcome failure)
        {
            foreach (var tag in pending)
            {
                progress.Report(new PackProgress(tag, PackState.Failed));
            }
            return new PackInstallResult(failure, installed);
        }
    }

    /// <summary>What the run's exit code (an HRESULT from DISM) says went wrong.</summary>
    internal static PackErrorKind Classify(int exitCode) => unchecked((uint)exitCode) switch
    {
        // WININET name not resolved, cannot connect, timeout; Windows Update name not resolved.
        0x80072EE7 or 0x80072EFD or 0x80072EE2 or 0x8024402C => PackErrorKind.NoInternet,
        // Windows Update's connection refused by policy.
        0x8024500C => PackErrorKind.BlockedByOrganisation,
        // The capability's source files could not be had from the update service.
        0x800F0954 or 0x800F081F => PackErrorKind.UpdateServerUnreachable,
        // ERROR_SUCCESS_REBOOT_REQUIRED.
        3010 => PackErrorKind.RestartRequired,
        _ => PackErrorKind.Other,
    };

    /// <summary>
    /// An unreachable update service is the organisation's doing when its own server stands in for
    /// Windows Update.
    /// </summary>
    private PackInstallOutcome OutcomeOf(PackErrorKind kind) => kind switch
    {
        PackErrorKind.NoInternet => PackInstallOutcome.NoInternet,
        PackErrorKind.BlockedByOrganisation => PackInstallOutcome.BlockedByOrganisation,
        PackErrorKind.UpdateServerUnreachable when updatePolicy.UsesOrganisationUpdateServer =>
            PackInstallOutcome.BlockedByOrganisation,
        _ => PackInstallOutcome.Failed,
    };
}
