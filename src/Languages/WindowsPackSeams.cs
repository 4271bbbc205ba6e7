using System.ComponentModel;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using FastOCR.Processing;

namespace FastOCR.Languages;

/// <summary>
/// A user whose elevation prompt asks for an administrator's password: not an administrator,
/// and not an administrator running with a filtered token.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed partial class WindowsUserContext : IUserContext
{
    private const int TokenElevationType = 18;
    private const int TokenElevationTypeLimited = 3;

    public bool IsStandardUser
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            if (new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
            {
                return false;
            }
            return !GetTokenInformation(identity.AccessToken, TokenElevationType, out int type, sizeof(int), out _)
                || type != TokenElevationTypeLimited;
        }
    }

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetTokenInformation(SafeAccessTokenHandle token, int informationClass,
        out int information, int length, out int returnedLength);
}

/// <summary>Starts a program through the shell's "runas" verb, which raises the elevation prompt.</summary>
[SupportedOSPlatform("windows")]
internal sealed class ShellElevatedLauncher : IElevatedLauncher
{
    public IElevatedRun Start(string fileName, string arguments)
    {
        var process = Process.Start(new ProcessStartInfo(fileName, arguments)
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
        }) ?? throw new Win32Exception($"{fileName} did not start.");
        return new ProcessRun(process);
    }

    private sealed class ProcessRun(Process process) : IElevatedRun
    {
        public Task<int> Exited { get; } = WaitAsync(process);

        private static async Task<int> WaitAsync(Process process)
        {
            using (process)
            {
                await process.WaitForExitAsync().ConfigureAwait(false);
                return process.ExitCode;
            }
        }
    }
}

/// <summary>Whether any network connection is up.</summary>
internal sealed class WindowsNetworkStatus : INetworkStatus
{
    public bool HasInternet => NetworkInterface.GetIsNetworkAvailable();
}

/// <summary>Reads the Windows Update policy for an organisation's own update server (WSUS).</summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsUpdatePolicy : IUpdatePolicy
{
    public bool UsesOrganisationUpdateServer =>
        Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU",
            "UseWUServer", null) is int use && use == 1;
}

/// <summary>The OCR languages the Windows OCR engine can use now.</summary>
internal sealed class WindowsInstalledPacks : IInstalledPacks
{
    public IReadOnlyCollection<string> InstalledTags() => WindowsOcr.InstalledLanguageTags();
}
