/*
 * Wraps native WinSparkle calls behind IUpdater, and each public member does nothing while started
 * is false. Two static cdecl callbacks let native code ask whether the app may shut down, and
 * request that shutdown. With no active instance, they answer 0 or do nothing.
 */
using System.Runtime.InteropServices;
using FastOCR.UI;

namespace FastOCR.Updates;

/// <summary>WinSparkle-backed update checker.</summary>
public sealed class WinSparkleUpdater : IUpdater, IDisposable
{
    /// <summary>
    /// The static callbacks take no instance, so they reach the current updater through this field,
    /// which Dispose clears.
    /// </summary>
    private static WinSparkleUpdater? active;
    private readonly Func<bool> canShutdown;
    private readonly Action requestShutdown;
    private bool started;

    public WinSparkleUpdater(Func<bool> canShutdown, Action requestShutdown)
    {
        this.canShutdown = canShutdown;
        this.requestShutdown = requestShutdown;
    }

    public bool CheckAutomatically
    {
        get => started && WinSparkleNative.GetAutomaticCheck() != 0;
        set
        {
            if (started) WinSparkleNative.SetAutomaticCheck(value ? 1 : 0);
        }
    }

    public void CheckForUpdates()
    {
        if (!started) return;
        WinSparkleNative.CheckUpdateWithUi();
    }

    public void Dispose()
    {
        if (!started) return;
        started = false;
        WinSparkleNative.Cleanup();
        active = null;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static int CanShutdownCallback()
    {
        // An exception must not escape into native code, so a throwing check answers 0, the same
        // as refusing shutdown.
        try { return active?.canShutdown() == true ? 1 : 0; }
        catch (Exception) { return 0; }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static void ShutdownRequestCallback()
    {
        try { active?.requestShutdown(); }
        catch (Exception) { }
    }
}
