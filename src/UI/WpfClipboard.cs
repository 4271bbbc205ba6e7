using System.Threading;
using FastOCR.Export;

namespace FastOCR.UI;

/// <summary>Copies text to the system clipboard.</summary>
public sealed class WpfClipboard : IClipboardService
{
    public bool TrySetText(string text)
    {
        // Another app can briefly hold the clipboard open; retry a few times before giving up.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                // With copy set, the text stays on the clipboard after this process exits.
                System.Windows.Clipboard.SetDataObject(text, copy: true);
                return true;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // Five attempts with 50 ms pauses block the calling thread for up to about 250 ms
                // before reporting failure.
                Thread.Sleep(50);
            }
        }

        return false;
    }
}
