using System.Runtime.InteropServices;

namespace FastOCR.Pdf;

/// <summary>
/// PDFium's edit and save functions, used by <see cref="SearchablePdfWriter"/>. FPDF_BOOL is a
/// 4-byte int; C <c>unsigned long</c> is 4 bytes on Windows and 8 on 64-bit Linux, hence
/// <see cref="CULong"/>.
/// </summary>
internal static unsafe partial class PdfiumNative
{
    /// <summary>FPDFBitmap_BGRx: 4 bytes per pixel, the fourth unused.</summary>
    public const int FPDFBitmap_BGRx = 3;
    public const int FPDF_FONT_TRUETYPE = 2;
    public const int FPDF_TEXTRENDERMODE_INVISIBLE = 3;
    public const uint FPDF_NO_INCREMENTAL = 1 << 1;
    public const uint FPDF_REMOVE_SECURITY = 1 << 2;
    /// <summary>Subsets the font files embedded for new text objects.</summary>
    public const uint FPDF_SUBSET_NEW_FONTS = 1 << 3;
    /// <summary>Permission bit 4: modify the contents of the document.</summary>
    public const uint PermissionModify = 1 << 3;

    /// <summary>
    /// FPDF_FILEWRITE: <c>version</c> (1) and the <c>WriteBlock</c> callback. PDFium hands the
    /// struct back to the callback, so <see cref="Target"/> after it carries the managed sink.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FileWrite
    {
        public int Version;
        public delegate* unmanaged[Cdecl]<FileWrite*, void*, CULong, int> WriteBlock;
        public nint Target;
    }

    [LibraryImport(Library)]
    public static partial nint FPDF_CreateNewDocument();

    [LibraryImport(Library)]
    public static partial nint FPDFPage_New(nint document, int pageIndex, double width, double height);

    [LibraryImport(Library)]
    public static partial nint FPDFText_LoadFont(nint document, byte* data, uint size, int fontType,
        [MarshalAs(UnmanagedType.Bool)] bool cid);

    [LibraryImport(Library)]
    public static partial void FPDFFont_Close(nint font);

    [LibraryImport(Library)]
    public static partial nint FPDFPageObj_CreateTextObj(nint document, nint font, float fontSize);

    [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool FPDFText_SetText(nint textObject, string text);

    [LibraryImport(Library)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool FPDFTextObj_SetTextRenderMode(nint textObject, int renderMode);

    [LibraryImport(Library)]
    public static partial void FPDFPageObj_Transform(nint pageObject, double a, double b, double c, double d, double e, double f);

    [LibraryImport(Library)]
    public static partial void FPDFPageObj_Destroy(nint pageObject);

    [LibraryImport(Library)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool FPDFPage_InsertObject(nint page, nint pageObject);

    [LibraryImport(Library)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool FPDFPage_GenerateContent(nint page);

    [LibraryImport(Library)]
    public static partial nint FPDFPageObj_NewImageObj(nint document);

    [LibraryImport(Library)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool FPDFImageObj_SetBitmap(nint* pages, int count, nint imageObject, nint bitmap);

    [LibraryImport(Library)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool FPDF_SaveAsCopy(nint document, FileWrite* fileWrite, CULong flags);

    [LibraryImport(Library)]
    public static partial int FPDF_GetSignatureCount(nint document);

    [LibraryImport(Library)]
    public static partial CULong FPDF_GetDocPermissions(nint document);
}
