/*
 * Declares source-generated P/Invoke bindings to the native fastocr_layout library, which is
 * searched for only in the application directory. Inputs pass as raw byte pointers with lengths or
 * pixel dimensions, and results come back as int codes, an nint handle, or nint values written
 * through out pointers.
 */
using System.Runtime.InteropServices;

namespace FastOCR.Layout;

internal static partial class LayoutNativeMethods
{
    private const string Lib = "fastocr_layout";

    [LibraryImport(Lib), DefaultDllImportSearchPaths(DllImportSearchPath.ApplicationDirectory)]
    public static partial int fastocr_layout_version();

    [LibraryImport(Lib), DefaultDllImportSearchPaths(DllImportSearchPath.ApplicationDirectory)]
    public static unsafe partial int fastocr_layout_compose(
        byte* documentJson, nuint length, nint* outJson);

    /// <summary>
    /// Returns an nint handle and writes into a second nint pointer; detect and detector_free take
    /// that same handle.
    /// </summary>
    [LibraryImport(Lib), DefaultDllImportSearchPaths(DllImportSearchPath.ApplicationDirectory)]
    public static unsafe partial nint fastocr_layout_detector_new(
        byte* manifestJson, byte* weightsPath, nint* errJson);

    [LibraryImport(Lib), DefaultDllImportSearchPaths(DllImportSearchPath.ApplicationDirectory)]
    public static unsafe partial int fastocr_layout_detect(
        nint detector, byte* rgb, uint width, uint height, nint* outJson);

    [LibraryImport(Lib), DefaultDllImportSearchPaths(DllImportSearchPath.ApplicationDirectory)]
    public static partial void fastocr_layout_detector_free(nint detector);

    [LibraryImport(Lib), DefaultDllImportSearchPaths(DllImportSearchPath.ApplicationDirectory)]
    public static partial void fastocr_layout_free(nint pointer);
}

public enum ModelState { NotStarted, Downloading, Ready, Failed }
