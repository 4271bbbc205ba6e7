namespace FastOCR.Pdf;

/// <summary>
/// An open PDFium document. PDFium is not thread-safe, so every call into it, for every document,
/// runs under one process-wide lock.
/// </summary>
internal sealed class PdfiumDocument : IDisposable
{
    private static readonly object Gate = new();
    private static bool initialized;

    private nint handle;

    private PdfiumDocument(nint handle, int pageCount) => (this.handle, PageCount) = (handle, pageCount);

    public int PageCount { get; }

    /// <summary>
    /// Opens the file, or returns null with PDFium's error code in <paramref name="status"/>
    /// (4 is a password failure); status is 0 on success.
    /// </summary>
    public static PdfiumDocument? TryOpen(string path, string? password, out int status)
    {
        lock (Gate)
        {
            if (!initialized)
            {
                PdfiumNative.FPDF_InitLibrary();
                initialized = true;
            }
            nint document = PdfiumNative.FPDF_LoadDocument(path, password);
            if (document == 0)
            {
                status = PdfiumNative.FPDF_GetLastError();
                return null;
            }
            status = 0;
            return new PdfiumDocument(document, PdfiumNative.FPDF_GetPageCount(document));
        }
    }

    /// <summary>
    /// Loads the page, runs <paramref name="action"/> on its handle under the lock and closes the
    /// page again.
    /// </summary>
    public T WithPage<T>(int pageIndex, Func<nint, T> action)
    {
        lock (Gate)
        {
            ObjectDisposedException.ThrowIf(handle == 0, this);
            nint page = PdfiumNative.FPDF_LoadPage(handle, pageIndex);
            if (page == 0)
                throw new InvalidOperationException($"PDFium could not load page {pageIndex}.");
            try { return action(page); }
            finally { PdfiumNative.FPDF_ClosePage(page); }
        }
    }

    /// <summary>
    /// The page's characters in PDFium's order, as UTF-16 units, each with its box in page points.
    /// </summary>
    public unsafe IReadOnlyList<PdfiumChar> ReadChars(int pageIndex) => WithText(pageIndex, text =>
    {
        int count = PdfiumNative.FPDFText_CountChars(text);
        var chars = new List<PdfiumChar>(Math.Max(count, 0));
        for (int i = 0; i < count; i++)
        {
            double left, right, bottom, top;
            PdfBox? box = PdfiumNative.FPDFText_GetCharBox(text, i, &left, &right, &bottom, &top)
                ? new PdfBox(left, bottom, right, top)
                : null;
            chars.Add(new PdfiumChar(PdfiumNative.FPDFText_GetUnicode(text, i), box));
        }
        return (IReadOnlyList<PdfiumChar>)chars;
    });

    /// <summary>
    /// The page's text as PDFium extracts it. <paramref name="order"/> and
    /// <paramref name="spaces"/> name how a text layer was written; Logical and None read the
    /// text as PDFium gives it.
    /// </summary>
    public unsafe PdfPageText ReadText(int pageIndex, RtlLayerOrder order, SpaceSlot spaces) => WithText(pageIndex, text =>
    {
        int count = PdfiumNative.FPDFText_CountChars(text);
        if (count <= 0)
            return new PdfPageText(string.Empty);
        var buffer = new ushort[count + 1];
        int written;
        fixed (ushort* units = buffer)
            written = PdfiumNative.FPDFText_GetText(text, 0, count, units);
        // The count written includes the terminating NUL.
        var chars = new char[Math.Max(written - 1, 0)];
        for (int i = 0; i < chars.Length; i++)
            chars[i] = (char)buffer[i];
        return new PdfPageText(new string(chars));
    });

    private T WithText<T>(int pageIndex, Func<nint, T> action) => WithPage(pageIndex, page =>
    {
        nint text = PdfiumNative.FPDFText_LoadPage(page);
        if (text == 0)
            throw new InvalidOperationException($"PDFium could not read the text of page {pageIndex}.");
        try { return action(text); }
        finally { PdfiumNative.FPDFText_ClosePage(text); }
    });

    public void Dispose()
    {
        lock (Gate)
        {
            if (handle == 0)
                return;
            PdfiumNative.FPDF_CloseDocument(handle);
            handle = 0;
        }
    }
}
