/*
 * Declares the native WinSparkle functions the updater calls.
 */
using System.Runtime.InteropServices;

namespace FastOCR.Updates;

/// <summary>The WinSparkle functions <see cref="WinSparkleUpdater"/> calls (WinSparkle.dll, cdecl).</summary>
internal static class WinSparkleNative
{
    /// <summary>
    /// The name has no extension, so the runtime loader resolves it to the platform library file.
    /// </summary>
    private const string Library = "WinSparkle";

    [DllImport(Library, EntryPoint = "win_sparkle_get_automatic_check_for_updates", CallingConvention = CallingConvention.Cdecl)]
    public static extern int GetAutomaticCheck();

    [DllImport(Library, EntryPoint = "win_sparkle_set_automatic_check_for_updates", CallingConvention = CallingConvention.Cdecl)]
    public static extern void SetAutomaticCheck(int state);

    [DllImport(Library, EntryPoint = "win_sparkle_check_update_with_ui", CallingConvention = CallingConvention.Cdecl)]
    public static extern void CheckUpdateWithUi();

    [DllImport(Library, EntryPoint = "win_sparkle_cleanup", CallingConvention = CallingConvention.Cdecl)]
    public static extern void Cleanup();
}
