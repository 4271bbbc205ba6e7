using System.Runtime.InteropServices;

namespace FastOCR.Pdf;

/// <summary>
/// The project's own P/Invoke declarations for PDFium. The native library comes from the
/// bblanchon.PDFium packages (pdfium.dll on Windows, libpdfium.so on Linux). FPDF_BOOL is a
/// 4-byte int, so every BOOL return is marshalled as <see cref="UnmanagedType.Bool"/>.
/// </summary>
internal static partial class PdfiumNative
{
    private const string Library = "pdfium";

    /// <summary>FS_RECTF: left, top, right, bottom in page points.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RectF
    {
        public float Left, Top, Right, Bottom;
    }

    /// <summary>FS_MATRIX: the PDF matrix [a b c d e f].</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Matrix
    {
        public float A, B, C, D, E, F;
    }

    [LibraryImport(Library)]
    public static partial void FPDF_InitLibrary();

    /// <summary>The path is passed as UTF-8, which PDFium expects on every platform.</summary>
    [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
    public static partial nint FPDF_LoadDocument(string path, string? password);

    [LibraryImport(Library)]
    public static partial void FPDF_CloseDocument(nint document);

    [LibraryImport(Library, EntryPoint = "FPDF_GetLastError")]
    private static partial CULong GetLastError();

    /// <summary>The last error code: 4 is FPDF_ERR_PASSWORD.</summary>
    public static int FPDF_GetLastError() => (int)GetLastError().Value;

    [LibraryImport(Library)]
    public static partial int FPDF_GetPageCount(nint document);

    [LibraryImport(Library)]
    public static partial nint FPDF_LoadPage(nint document, int pageIndex);

    [LibraryImport(Library)]
    public static partial void FPDF_ClosePage(nint page);

    [LibraryImport(Library)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static unsafe partial bool FPDF_GetPageBoundingBox(nint page, RectF* rect);

    [LibraryImport(Library)]
    public static partial int FPDFPage_GetRotation(nint page);

    [LibraryImport(Library)]
    public static unsafe partial nint FPDFBitmap_CreateEx(int width, int height, int format, void* firstScan, int stride);

    [LibraryImport(Library, EntryPoint = "FPDFBitmap_FillRect")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool BitmapFillRect(nint bitmap, int left, int top, int width, int height, CULong color);

    /// <summary>The colour is an FPDF_DWORD, a C unsigned long: 4 bytes on Windows, 8 on 64-bit Linux.</summary>
    public static bool FPDFBitmap_FillRect(nint bitmap, int left, int top, int width, int height, uint color) =>
        BitmapFillRect(bitmap, left, top, width, height, new CULong(color));

    [LibraryImport(Library)]
    public static partial void FPDFBitmap_Destroy(nint bitmap);

    [LibraryImport(Library)]
    public static partial void FPDF_RenderPageBitmap(nint bitmap, nint page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);

    [LibraryImport(Library)]
    public static partial int FPDFPage_CountObjects(nint page);

    [LibraryImport(Library)]
    public static partial nint FPDFPage_GetObject(nint page, int index);

    [LibraryImport(Library)]
    public static partial int FPDFPageObj_GetType(nint pageObject);

    [LibraryImport(Library)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static unsafe partial bool FPDFPageObj_GetBounds(nint pageObject, float* left, float* bottom, float* right, float* top);

    [LibraryImport(Library)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static unsafe partial bool FPDFPageObj_GetMatrix(nint pageObject, Matrix* matrix);

    [LibraryImport(Library)]
    public static partial int FPDFFormObj_CountObjects(nint formObject);

    [LibraryImport(Library, EntryPoint = "FPDFFormObj_GetObject")]
    private static partial nint FormObjGetObject(nint formObject, CULong index);

    /// <summary>The index is a C unsigned long: 4 bytes on Windows, 8 on 64-bit Linux.</summary>
    public static nint FPDFFormObj_GetObject(nint formObject, int index) => FormObjGetObject(formObject, new CULong((uint)index));

    [LibraryImport(Library)]
    public static partial nint FPDFText_LoadPage(nint page);

    [LibraryImport(Library)]
    public static partial void FPDFText_ClosePage(nint textPage);

    [LibraryImport(Library)]
    public static partial int FPDFText_CountChars(nint textPage);

    [LibraryImport(Library)]
    public static partial uint FPDFText_GetUnicode(nint textPage, int index);

    [LibraryImport(Library)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static unsafe partial bool FPDFText_GetCharBox(nint textPage, int index, double* left, double* right, double* bottom, double* top);

    /// <summary>Writes UTF-16 units and a terminating NUL; returns the count written, NUL included.</summary>
    [LibraryImport(Library)]
    public static unsafe partial int FPDFText_GetText(nint textPage, int startIndex, int count, ushort* result);
}
