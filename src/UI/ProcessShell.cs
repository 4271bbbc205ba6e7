using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace FastOCR.UI;

/// <summary>Opens URLs and files in their registered handlers.</summary>
public sealed class ProcessShell : IShell
{
    public bool OpenUri(Uri uri) => Launch(uri.AbsoluteUri);

    public bool OpenFile(string path) => Launch(path);

    private static bool Launch(string target)
    {
        try
        {
            // Shell execution lets the OS choose the registered handler. The returned process may
            // be null, and it is disposed at once, so the launched app is never tracked.
            using var process = Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            return true;
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            // No handler could open the target.
            return false;
        }
    }
}
