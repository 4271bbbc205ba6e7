using System.Runtime.InteropServices;

namespace FastOCR.Layout;

/// <summary>The one Windows call the layout worker makes for itself.</summary>
internal static partial class WorkerNative
{
    /// <summary>
    /// Sets the process error mode (kernel32 SetErrorMode), so a failing worker exits instead of
    /// showing a dialog. Does nothing where kernel32 does not exist.
    /// </summary>
    public static void SetErrorMode(uint mode)
    {
        if (OperatingSystem.IsWindows())
        {
            SetErrorModeNative(mode);
        }
    }

    [LibraryImport("kernel32.dll", EntryPoint = "SetErrorMode")]
    private static partial uint SetErrorModeNative(uint mode);
}
