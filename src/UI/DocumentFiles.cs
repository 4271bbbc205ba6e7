/*
 * Keeps the accepted document extensions in one place, along with a display list and a file-dialog
 * filter that repeat them by hand. TryGetSingleFile turns a dropped or picked path list into a
 * single usable file.
 */
using System.IO;

namespace FastOCR.UI;

public static class DocumentFiles
{
    public static readonly string[] Extensions = [".pdf", ".png", ".jpg", ".jpeg", ".tif", ".tiff", ".bmp"];
    public const string FormatList = "PDF, PNG, JPEG, TIFF, BMP";
    public const string PickerFilter = "Documents (PDF, PNG, JPEG, TIFF, BMP)|*.pdf;*.png;*.jpg;*.jpeg;*.tif;*.tiff;*.bmp|All files|*.*";

    /// <summary>
    /// Case-insensitive, so "SCAN.PDF" passes, while a path with no extension gives "" and fails.
    /// </summary>
    public static bool IsSupported(string path) =>
        Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>Accepts exactly one supported, existing file.</summary>
    public static bool TryGetSingleFile(IReadOnlyList<string>? paths, out string file)
    {
        file = string.Empty;
        // A null list, an empty list, several paths, a missing file or an unlisted extension all
        // fail, and file is left empty.
        if (paths is not { Count: 1 } || !File.Exists(paths[0]) || !IsSupported(paths[0]))
            return false;
        file = paths[0];
        return true;
    }
}
