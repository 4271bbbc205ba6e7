/*
 * Exercises the PDF layer against small PDFs written into a per-test temporary folder: opening
 * with and without passwords, rendering rotated pages, sizing renders, and reading saved text.
 * Each test builds its own input through TextPdf, which gives two pages, or EncryptedPdf, which
 * locks that same file with the external qpdf tool, so qpdf must be on the path for the password
 * cases. xUnit creates a new instance for every test, so every test gets a fresh folder, which
 * Dispose deletes with everything in it.
 */
using System.Diagnostics;
using FastOCR.Pdf;

namespace FastOCR.Tests;

public sealed class PdfTests : IDisposable
{
    private readonly string directory = Directory.CreateTempSubdirectory("fastocr-pdf-").FullName;

    public void Dispose() => Directory.Delete(directory, recursive: true);

    /// <summary>
    /// Page one is 400 × 600 points with "Hello World" and the given rotation; page two uses the
    /// default page size. The y values are baselines measured up from the bottom of the page.
    /// </summary>
    private string TextPdf(string name = "text.pdf", int rotate = 0) =>
        TestPdf.Write(directory, name, new TestPdf.Page([new("Hello World", 50, 500, 40)], 400, 600, rotate),
            new TestPdf.Page([new("Second page", 72, 700)]));

    /// <summary>Encrypts a text PDF with qpdf (AES-256), user password "user".</summary>
    private string EncryptedPdf()
    {
        var output = Path.Combine(directory, "locked.pdf");
        // The arguments are the user password, the owner password and the key length, then the
        // input and output paths after "--".
        using var qpdf = Process.Start(new ProcessStartInfo("qpdf", ["--encrypt", "user", "owner", "256", "--", TextPdf(), output])
            { RedirectStandardError = true })!;
        qpdf.WaitForExit();
        // A nonzero exit fails the test here, before anything relies on the locked file.
        Assert.Equal(0, qpdf.ExitCode);
        return output;
    }

    [Theory]
    [InlineData("text", null, PdfOpenStatus.Opened)]
    [InlineData("empty", null, PdfOpenStatus.NoPages)]
    [InlineData("junk", null, PdfOpenStatus.CannotBeOpened)]
    [InlineData("locked", null, PdfOpenStatus.NeedsPassword)]
    [InlineData("locked", "", PdfOpenStatus.NeedsPassword)]
    [InlineData("locked", "wrong", PdfOpenStatus.WrongPassword)]
    [InlineData("locked", "user", PdfOpenStatus.Opened)]
    public void OpenGivesTheStatusOfTheFile(string kind, string? password, PdfOpenStatus expected)
    {
        // The junk case only needs a path; its contents are written just below.
        var path = kind switch
        {
            "text" => TextPdf(),
            "empty" => TestPdf.Write(directory, "empty.pdf"),
            "junk" => Path.Combine(directory, "junk.pdf"),
            _ => EncryptedPdf(),
        };
        // A valid header followed by garbage shows that the header alone does not make a file
        // openable.
        if (kind == "junk")
            File.WriteAllText(path, "%PDF-1.4\nthis is not a PDF at all");

        var result = PdfRasterizer.Open(path, password);
        // Document is null for every status except Opened, and a using declaration accepts null,
        // so disposal needs no check.
        using var document = result.Document;

        Assert.Equal(expected, result.Status);
        Assert.Equal(expected == PdfOpenStatus.Opened, document is not null);
        // Both opened cases, plain and decrypted, are TextPdf's two-page file.
        if (document is not null)
            Assert.Equal(2, document.PageCount);
    }

    /// <summary>
    /// A rotated page is shown turned: its display size swaps at 90 and 270, the render is drawn
    /// upright, and PDFium's character boxes mapped through PageFrame land on the rendered ink.
    /// </summary>
    [Theory]
    [InlineData(0)]
    [InlineData(90)]
    [InlineData(180)]
    [InlineData(270)]
    public void RotatedPagesRenderUprightAndTheirTextBoxesLandOnTheInk(int rotate)
    {
        using var document = PdfRasterizer.Open(TextPdf(rotate: rotate)).Document!;

        var info = document.GetPageInfo(0);
        var page = document.RenderPage(0, 600);

        Assert.Equal(rotate, info.Rotation);
        bool turned = rotate is 90 or 270;
        Assert.Equal((turned ? 600 : 400, turned ? 400 : 600), (info.DisplayWidthPoints, info.DisplayHeightPoints));
        Assert.Equal(600, Math.Max(page.Width, page.Height));
        Assert.Equal(turned, page.Width > page.Height);

        // Characters without a box are dropped, yet all eleven of "Hello World" must remain, the
        // space included. PageFrame.Upright maps the union of their boxes into the displayed,
        // turned frame of the render.
        var chars = document.Native.ReadChars(0).Where(c => c.Box is not null).Select(c => c.Box!).ToList();
        Assert.Equal("Hello World".Length, chars.Count);
        var box = PageFrame.Upright(info, chars.Min(b => b.Left), chars.Min(b => b.Bottom), chars.Max(b => b.Right), chars.Max(b => b.Top));
        // One scale serves both axes: upright, 400 pixels over 400 points is 1; turned, the
        // 600-pixel width over 600 display points is also 1.
        double scale = page.Width / info.DisplayWidthPoints;
        int inside = 0, outside = 0;
        for (int y = 0; y < page.Height; y++)
            for (int x = 0; x < page.Width; x++)
            {
                // Offset 1 in each 4-byte pixel is the green channel; a value of 128 or more
                // counts as background.
                if (page.Pixels[y * page.Stride + x * 4 + 1] >= 128)
                    continue;
                // Bottom and Top serve as the low and high row bounds, with 2 pixels of slack on
                // every side. Only page one is rendered, so every dark pixel must belong to "Hello
                // World".
                bool within = x >= box.Left * scale - 2 && x <= box.Right * scale + 2 && y >= box.Bottom * scale - 2 && y <= box.Top * scale + 2;
                if (within) inside++; else outside++;
            }
        Assert.True(inside > 200, $"only {inside} dark pixels inside the text box");
        Assert.Equal(0, outside);
    }

    [Theory]
    [InlineData(612, 792, 1000, 772, 1000)]
    [InlineData(612, 792, 10_000, 2550, 3300)]
    [InlineData(14_400, 14_400, 100_000, 5656, 5656)]
    [InlineData(0.01, 0.01, 10_000, 1, 1)]
    public void RenderSizeKeepsToTheLongestSideAndThePixelCap(double width, double height, int maxDimension, int expectedWidth, int expectedHeight)
    {
        // In the first case 792 points scale to 1000 and 612 to 772.7, and the expected 772 shows
        // the fraction is dropped. The two larger cases come out smaller than maxDimension alone
        // would give, and the tiny page still gets one pixel per side.
        var (w, h) = PdfRasterizer.RenderSize(width, height, maxDimension);

        Assert.Equal((expectedWidth, expectedHeight), (w, h));
        Assert.True((long)w * h <= PdfRasterizer.MaxPixels);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("user")]
    public void InspectorReadsThePageText(string? password)
    {
        var path = password is null ? TextPdf() : EncryptedPdf();
        using var inspector = PdfTextInspector.Open(path, password);

        var first = inspector.Inspect(0);
        var second = inspector.Inspect(1);

        Assert.True(first.IsUsable);
        Assert.Equal("Hello World", first.Text);
        Assert.Equal("Second page", second.Text);
    }

    [Fact]
    public void InspectorGivesAPageFailureWhenNeitherReaderOpensTheFile()
    {
        // Without the password PdfPig fails on the encrypted file and PDFium cannot open it either.
        using var inspector = PdfTextInspector.Open(EncryptedPdf());

        // The failure surfaces when a page is inspected, not when the inspector is opened, and it
        // carries the index of that page.
        var error = Assert.Throws<PdfProcessingException>(() => inspector.Inspect(0));

        Assert.Equal(PdfFailure.PageFailure, error.Failure);
        Assert.Equal(0, error.PageIndex);
    }

    [Theory]
    [InlineData("  Plain text\twith\r\nbreaks ", true, false)]
    [InlineData(" \n\t ", false, false)]
    [InlineData("Broken \uFFFD letter", true, true)]
    [InlineData("Bell \u0007 sign", true, true)]
    [InlineData("Private \uE012 glyph", true, true)]
    [InlineData("Plane 15 \U000F0001 glyph", true, true)]
    public void JudgeFindsSavedAndGarbageText(string text, bool saved, bool garbage)
    {
        // Surrounding whitespace and inner tabs or line breaks do not count against text, and
        // whitespace alone counts as nothing saved. A replacement character, a control character,
        // or a private-use character in the BMP or in plane 15 marks the text as garbage.
        var judged = PdfTextInspector.Judge(text);

        Assert.Equal((saved, garbage), (judged.HasSavedText, judged.HasGarbageText));
        Assert.Equal(saved && !garbage, judged.IsUsable);
    }
}
