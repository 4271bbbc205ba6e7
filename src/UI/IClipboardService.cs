namespace FastOCR.UI;

/// <summary>
/// Another process can hold the clipboard, so implementations report that as false.
/// </summary>
public interface IClipboardService
{
    /* Must not throw: a failure comes back as false. */
    bool TrySetText(string text);
}
