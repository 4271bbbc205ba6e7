using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using FastOCR.Processing;

namespace FastOCR.Pdf;

/// <summary>
/// One recognised page's invisible text layer.
/// </summary>
/// <param name="Text">The words as read, in the pixel space of the image turned by <paramref name="Rotation"/>.</param>
/// <param name="Rotation">The clockwise turn of the image the words were read from.</param>
/// <param name="ImageWidth">The width of the page image before the turn.</param>
/// <param name="ImageHeight">The height of the page image before the turn.</param>
/// <param name="Info">The PDF page the image was rendered from; null for an image input.</param>
internal sealed record TextLayer(PageText Text, int Rotation, int ImageWidth, int ImageHeight, PdfPageInfo? Info);

/// <summary>
/// Writes the searchable PDF: a PDF input keeps its pages and gains an invisible text layer on
/// the recognised pages; an image input becomes a one-page PDF holding the image with the same
/// layer. Each word is placed over its box in a Unicode TrueType font. The output is saved
/// unencrypted.
/// </summary>
internal static class SearchablePdfWriter
{
    /// <summary>The resolution an image input is laid out at, the same as PDF pages are rendered at.</summary>
    public const double ImageDpi = PdfRasterizer.RenderDpi;

    /// <summary>
    /// The font of the text layer: Arial from the Windows fonts folder; on Linux, DejaVu Sans
    /// from Debian's fonts-dejavu-core.
    /// </summary>
    public static string FontPath { get; } = OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "arial.ttf")
        : "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";

    private static readonly Lazy<byte[]> Font = new(() => File.ReadAllBytes(FontPath));

    /// <summary>
    /// Adds the layers to a copy of the PDF at <paramref name="source"/> and saves it as
    /// <paramref name="output"/>. Signed sources and sources that forbid changes are refused.
    /// </summary>
    public static void WritePdf(string source, string? password, IReadOnlyList<TextLayer> layers, string output)
    {
        using var document = PdfiumDocument.TryOpen(source, password, out _)
            ?? throw new PdfProcessingException(PdfFailure.CannotBeOpened, "The PDF could not be opened again.", null, null);
        nint handle = document.Handle;
        lock (PdfiumDocument.Gate)
        {
            if (PdfiumNative.FPDF_GetSignatureCount(handle) > 0)
                throw new PdfProcessingException(PdfFailure.DigitalSignature, "The PDF is signed.", null, null);
            if ((PdfiumNative.FPDF_GetDocPermissions(handle).Value & PdfiumNative.PermissionModify) == 0)
                throw new PdfProcessingException(PdfFailure.RestrictedByOwner, "The PDF does not allow changes.", null, null);
            nint font = LoadFont(handle);
            try
            {
                foreach (var layer in layers)
                {
                    var info = layer.Info!;
                    document.WithPage(info.PageIndex, page =>
                    {
                        AddWords(handle, page, font, layer, info.Box, info.Rotation, info.DisplayWidthPoints, info.DisplayHeightPoints);
                        return Generate(page, info.PageIndex);
                    });
                }
                Save(handle, output);
            }
            finally { PdfiumNative.FPDFFont_Close(font); }
        }
    }

    /// <summary>Saves a one-page PDF holding the image with its text layer as <paramref name="output"/>.</summary>
    public static unsafe void WriteImage(PageBitmap image, TextLayer layer, string output)
    {
        double width = image.Width * 72 / ImageDpi, height = image.Height * 72 / ImageDpi;
        lock (PdfiumDocument.Gate)
        {
            // PDFium ignores the call once the library is initialised.
            PdfiumNative.FPDF_InitLibrary();
            nint document = PdfiumNative.FPDF_CreateNewDocument();
            if (document == 0)
                throw new PdfProcessingException(PdfFailure.CannotBeRewritten, "PDFium could not create a document.", null, null);
            nint font = 0, page = 0;
            try
            {
                page = PdfiumNative.FPDFPage_New(document, 0, width, height);
                if (page == 0)
                    throw new PdfProcessingException(PdfFailure.CannotBeRewritten, "PDFium could not add a page.", 0, null);
                nint picture = PdfiumNative.FPDFPageObj_NewImageObj(document);
                fixed (byte* pixels = image.Pixels)
                {
                    nint bitmap = PdfiumNative.FPDFBitmap_CreateEx(image.Width, image.Height, PdfiumNative.FPDFBitmap_BGRx, pixels, image.Stride);
                    try
                    {
                        if (picture == 0 || bitmap == 0 || !PdfiumNative.FPDFImageObj_SetBitmap(null, 0, picture, bitmap))
                        {
                            if (picture != 0)
                                PdfiumNative.FPDFPageObj_Destroy(picture);
                            throw new PdfProcessingException(PdfFailure.UnsupportedImage, "PDFium could not take the image.", 0, null);
                        }
                    }
                    finally
                    {
                        if (bitmap != 0)
                            PdfiumNative.FPDFBitmap_Destroy(bitmap);
                    }
                }
                // An image object fills the unit square; the matrix stretches it over the page.
                PdfiumNative.FPDFPageObj_Transform(picture, width, 0, 0, height, 0, 0);
                PdfiumNative.FPDFPage_InsertObject(page, picture);
                font = LoadFont(document);
                AddWords(document, page, font, layer, new PdfBox(0, 0, width, height), 0, width, height);
                Generate(page, 0);
                Save(document, output);
            }
            finally
            {
                if (font != 0)
                    PdfiumNative.FPDFFont_Close(font);
                if (page != 0)
                    PdfiumNative.FPDF_ClosePage(page);
                PdfiumNative.FPDF_CloseDocument(document);
            }
        }
    }

    private static unsafe nint LoadFont(nint document)
    {
        var data = Font.Value;
        nint font;
        fixed (byte* bytes = data)
            font = PdfiumNative.FPDFText_LoadFont(document, bytes, (uint)data.Length, PdfiumNative.FPDF_FONT_TRUETYPE, true);
        return font != 0 ? font
            : throw new PdfProcessingException(PdfFailure.CannotBeRewritten, "PDFium could not load the text-layer font.", null, null);
    }

    private static bool Generate(nint page, int pageIndex) => PdfiumNative.FPDFPage_GenerateContent(page)
        ? true
        : throw new PdfProcessingException(PdfFailure.CannotBeRewritten, "PDFium could not write the page.", pageIndex, null);

    /// <summary>
    /// Adds one invisible text object per word. Each object's own extent at font size 1 is
    /// stretched over the word's box, and the box is carried from the turned image back to the
    /// page image, from pixels to display points (y down) and into PDF space.
    /// </summary>
    private static unsafe void AddWords(nint document, nint page, nint font, TextLayer layer,
        PdfBox box, int pageRotation, double displayWidth, double displayHeight)
    {
        var toPdf = Untilt(layer.Rotation, layer.ImageWidth, layer.ImageHeight)
            .Then(new Affine(displayWidth / layer.ImageWidth, 0, 0, displayHeight / layer.ImageHeight, 0, 0))
            .Then(DisplayToPdf(box, pageRotation));
        foreach (var line in layer.Text.Lines)
        {
            foreach (var word in line.Words)
            {
                if (string.IsNullOrWhiteSpace(word.Text) || word.Box.Width <= 0 || word.Box.Height <= 0)
                    continue;
                nint text = PdfiumNative.FPDFPageObj_CreateTextObj(document, font, 1f);
                if (text == 0)
                    throw new PdfProcessingException(PdfFailure.CannotBeRewritten, "PDFium could not add a word.", null, null);
                float left, bottom, right, top;
                if (!PdfiumNative.FPDFText_SetText(text, word.Text)
                    || !PdfiumNative.FPDFPageObj_GetBounds(text, &left, &bottom, &right, &top))
                {
                    PdfiumNative.FPDFPageObj_Destroy(text);
                    continue;
                }
                // Glyphs with no extent (such as spaces) are given one unit, so the scale stays finite.
                double w = right > left ? right - left : 1, h = top > bottom ? top - bottom : 1;
                double sx = word.Box.Width / w, sy = word.Box.Height / h;
                var m = new Affine(sx, 0, 0, -sy, word.Box.X - left * sx, word.Box.Y + top * sy).Then(toPdf);
                PdfiumNative.FPDFTextObj_SetTextRenderMode(text, PdfiumNative.FPDF_TEXTRENDERMODE_INVISIBLE);
                PdfiumNative.FPDFPageObj_Transform(text, m.A, m.B, m.C, m.D, m.E, m.F);
                PdfiumNative.FPDFPage_InsertObject(page, text);
            }
        }
    }

    /// <summary>From the image turned clockwise by <paramref name="rotation"/> back to the page image (w × h).</summary>
    private static Affine Untilt(int rotation, int w, int h) => rotation switch
    {
        90 => new(0, -1, 1, 0, 0, h),
        180 => new(-1, 0, 0, -1, w, h),
        270 => new(0, 1, -1, 0, w, 0),
        _ => new(1, 0, 0, 1, 0, 0),
    };

    /// <summary>
    /// From display points (y down, the page as shown after its /Rotate) to PDF space: the
    /// inverse of the upright page frame (0: (x−L, T−y); 90: (y−B, x−L); 180: (R−x, y−B);
    /// 270: (T−y, R−x)).
    /// </summary>
    private static Affine DisplayToPdf(PdfBox box, int rotation) => rotation switch
    {
        90 => new(0, 1, 1, 0, box.Left, box.Bottom),
        180 => new(-1, 0, 0, 1, box.Right, box.Bottom),
        270 => new(0, -1, -1, 0, box.Right, box.Top),
        _ => new(1, 0, 0, -1, box.Left, box.Top),
    };

    private static unsafe void Save(nint document, string output)
    {
        using var stream = new FileStream(output, FileMode.Create, FileAccess.Write, FileShare.None);
        var target = GCHandle.Alloc(stream);
        try
        {
            var writer = new PdfiumNative.FileWrite { Version = 1, WriteBlock = &WriteBlock, Target = GCHandle.ToIntPtr(target) };
            const uint flags = PdfiumNative.FPDF_NO_INCREMENTAL | PdfiumNative.FPDF_REMOVE_SECURITY | PdfiumNative.FPDF_SUBSET_NEW_FONTS;
            if (!PdfiumNative.FPDF_SaveAsCopy(document, &writer, new CULong(flags)))
                throw new PdfProcessingException(PdfFailure.CannotBeRewritten, "PDFium could not save the PDF.", null, null);
        }
        finally { target.Free(); }
    }

    /// <summary>PDFium's write callback; an exception may not cross back into PDFium, so it reports failure.</summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe int WriteBlock(PdfiumNative.FileWrite* self, void* data, CULong size)
    {
        try
        {
            var stream = (Stream)GCHandle.FromIntPtr(self->Target).Target!;
            stream.Write(new ReadOnlySpan<byte>(data, checked((int)size.Value)));
            return 1;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>x' = A·x + C·y + E, y' = B·x + D·y + F, as PDF matrices are written.</summary>
    private readonly record struct Affine(double A, double B, double C, double D, double E, double F)
    {
        /// <summary>This transform followed by <paramref name="next"/>.</summary>
        public Affine Then(Affine next) => new(
            next.A * A + next.C * B, next.B * A + next.D * B,
            next.A * C + next.C * D, next.B * C + next.D * D,
            next.A * E + next.C * F + next.E, next.B * E + next.D * F + next.F);
    }
}
