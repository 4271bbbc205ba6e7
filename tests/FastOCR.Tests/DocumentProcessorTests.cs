/*
 * Runs DocumentProcessor on generated PDFs and PNGs and checks the results. These include the
 * searchable PDF with its text layer placed on the page, the text file, the page records, progress
 * order, rotation handling, and password and permission errors. Every failure must leave no job
 * folder behind. Test pages are written with TestPdf and rendered through PDFium. ScannedPdf wraps
 * those renders as gray image-only pages, and RenderPng saves them as scans. The last tests
 * exercise RotationRetry.Rotate and InkTiles.Count directly.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using FastOCR.DocumentExport;
using FastOCR.Pdf;
using FastOCR.Processing;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace FastOCR.Tests;

/// <summary>
/// The recognition pipeline end to end, as the program runs it: the Linux stand-ins hand
/// recognition to tesseract (English and German installed).
/// </summary>
public sealed class DocumentProcessorTests : IDisposable
{
    private readonly string directory = Directory.CreateTempSubdirectory("fastocr-processing-").FullName;
    /// <summary>
    /// The jobs root is not created until a job is, which the uninstalled-language test relies on.
    /// </summary>
    private string Root => Path.Combine(directory, "jobs");

    public void Dispose() => Directory.Delete(directory, recursive: true);

    /// <summary>
    /// The nulls leave the recognizer and the installed-language list at the processor's own
    /// choice. The rotation test supplies both instead.
    /// </summary>
    private DocumentProcessor Processor() => new(new JobArtifacts(Root), null, null);

    /// <summary>
    /// A 612 × 260 page with two lines starting at x 72, on baselines at y 200 and 140.
    /// </summary>
    private static readonly TestPdf.Page TwoLines = new(
        [new("The cat sat on the mat", 72, 200), new("and the dog was in the house", 72, 140)], 612, 260);

    [Fact]
    public async Task AnImageBecomesASearchablePdfWithTextFileAndPageRecord()
    {
        var png = RenderPng(TwoLines, "lines.png");

        var result = await Processor().ProcessAsync(new(png, "en-US"), new Reports(), default);

        Assert.False(result.SourceIsPdf);
        Assert.Equal(1, result.PageCount);
        Assert.True(result.HasText);
        Assert.Null(result.Notice);
        var text = File.ReadAllText(result.TextPath, Encoding.UTF8);
        Assert.Contains("The cat sat on the mat", text);
        Assert.Contains("and the dog was in the house", text);
        // The page record is named by its one-based page number, padded to five digits.
        Assert.True(File.Exists(Path.Combine(result.JobDirectory, "export", "page-00001.json")));

        // Rendered and laid out at the same resolution, the words come back where they were drawn.
        using var pdf = UglyToad.PdfPig.PdfDocument.Open(result.PdfPath);
        Assert.Equal(1, pdf.NumberOfPages);
        var words = pdf.GetPage(1).GetWords().ToList();
        var cat = Assert.Single(words, word => word.Text == "cat");
        var house = Assert.Single(words, word => word.Text == "house");
        // The words are expected within a few points of where they were drawn; "cat" starts after
        // "The " at about x 120.
        Assert.InRange(cat.BoundingBox.Left, 110, 125);
        Assert.InRange(cat.BoundingBox.Bottom, 196, 204);
        Assert.InRange(house.BoundingBox.Bottom, 136, 144);
        Assert.True(house.BoundingBox.Left > cat.BoundingBox.Right);
    }

    [Fact]
    public async Task AScannedPdfIsReadPageByPageWithProgress()
    {
        var source = ScannedPdf("scan.pdf", TwoLines, new([new("Second page text", 72, 160)], 612, 260));
        var reports = new Reports();

        var result = await Processor().ProcessAsync(new(source, "en-US"), reports, default);

        // Opening reports no page. Pages are counted from 1 while reading, then come writing and
        // checking.
        Assert.Equal(
            [(ProcessingStep.Opening, 0), (ProcessingStep.ReadingPage, 1), (ProcessingStep.ReadingPage, 2),
             (ProcessingStep.WritingPdf, 0), (ProcessingStep.Checking, 0)],
            reports.Select(report => (report.Step, report.CurrentPage)));
        // The total is known once the file is open, so every report after the first carries 2.
        Assert.All(reports.Skip(1), report => Assert.Equal(2, report.TotalPages));
        Assert.Empty(result.StoredTextPages);
        Assert.False(result.PdfIsUnchangedCopy);
        using var pdf = UglyToad.PdfPig.PdfDocument.Open(result.PdfPath);
        Assert.Contains(pdf.GetPage(1).GetWords(), word => word.Text == "house");
        Assert.Contains(pdf.GetPage(2).GetWords(), word => word.Text == "page");
    }

    [Fact]
    public async Task TheTextLayerFollowsThePageRotation()
    {
        // The same page is stored with /Rotate 90, its scan turned back so that it shows upright.
        var source = ScannedPdf("turned.pdf", TwoLines with { Rotate = 90 });

        var result = await Processor().ProcessAsync(new(source, "en-US"), new Reports(), default);

        // "cat" is drawn from x 120 on the baseline y 200 of the upright 612 × 260 page; /Rotate 90
        // shows the PDF's x as the distance from the top (260 − 200 = 60) and its y as the left.
        AssertCatLiesAt60By120(result);
    }

    [Fact]
    public async Task ASidewaysPageIsReadTurnedAndItsLayerLiesOnTheImage()
    {
        // The render is turned 270 degrees clockwise, which is a quarter turn to the left, so
        // recognition must find the upright turn.
        var png = RenderPng(TwoLines, "sideways.png", 270);

        var result = await Processor().ProcessAsync(new(png, "en-US"), new Reports(), default);

        // Turned a quarter to the left, "cat" (x 120, baseline 60 below the top) starts 120 up from
        // the bottom with its baseline 60 from the left.
        Assert.Contains("The cat sat on the mat", result.TextPreview);
        AssertCatLiesAt60By120(result);
    }

    [Fact]
    public async Task APageThatReadsBadlyAtEveryTurnIsKeptUpright()
    {
        // The upright reading is mixed junk; every turned one is other junk that scores higher but
        // still reads badly (ten words, none of them common).
        var png = RenderPng(TwoLines, "other-script.png");
        int calls = 0;
        // The first call reads the upright page and every later call reads a turned one. Each of
        // the words gets a 150 × 50 box, 200 pixels to the right of the one before.
        OcrRecognizer recognize = (tag, width, height, stride, pixels, ct) =>
        {
            var text = calls++ == 0 ? "Xq7Bz kR4pW mZ9tQ vL2xN Gh5Jk" : "brom kelt vasp drune holk trisp wendo gralt fune pesk";
            var words = text.Split(' ').Select((word, i) => new OcrWord(word, new PixelRect(100 + i * 200, 100, 150, 50))).ToList();
            return Task.FromResult(new OcrPageResult(tag, width, height, null, [new OcrLine(words)]));
        };

        // Supplying en-US as installed lets the language check pass with this recognizer.
        var result = await new DocumentProcessor(new JobArtifacts(Root), recognize, () => ["en-US"])
            .ProcessAsync(new(png, "en-US"), new Reports(), default);

        // Rotation 0 in the page record, and the upright reading's word in the PDF, show that the
        // higher-scoring turned readings were rejected.
        Assert.Equal(0, RecordStore.Read(result.JobDirectory, 0).Rotation);
        using var pdf = UglyToad.PdfPig.PdfDocument.Open(result.PdfPath);
        Assert.Contains(pdf.GetPage(1).GetWords(), word => word.Text == "Xq7Bz");
    }

    /// <summary>The text layer's "cat" on the result's first page lies 60 from the left and 120 up.</summary>
    private static void AssertCatLiesAt60By120(ProcessingResult result)
    {
        // The characters' code points are joined into one string to find "cat". The box of its "c"
        // is then checked.
        using var pdf = PdfiumDocument.TryOpen(result.PdfPath, null, out _)!;
        var chars = pdf.ReadChars(0);
        var box = chars[string.Concat(chars.Select(c => (char)c.CodePoint)).IndexOf("cat", StringComparison.Ordinal)].Box!;
        Assert.InRange(box.Right, 56, 64);
        Assert.InRange(box.Bottom, 116, 126);
    }

    [Fact]
    public async Task PagesWithTheirOwnTextAreKeptAndNotRecognised()
    {
        var source = TestPdf.Write(directory, "text.pdf", TwoLines, new([new("Second page text", 72, 160)], 612, 260));

        var result = await Processor().ProcessAsync(new(source, "en-US"), new Reports(), default);

        Assert.Equal([0, 1], result.StoredTextPages);
        Assert.True(result.PdfIsUnchangedCopy);
        // When every page has its own text, the result PDF is a byte-for-byte copy of the source,
        // and no export records are written.
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(result.PdfPath));
        Assert.False(Directory.Exists(Path.Combine(result.JobDirectory, "export")));
        Assert.Contains("Second page text", File.ReadAllText(result.TextPath));
    }

    [Fact]
    public async Task APasswordPdfNeedsTheRightPassword()
    {
        var plain = TestPdf.Write(directory, "plain.pdf", TwoLines);
        var locked = Path.Combine(directory, "locked.pdf");
        // The user password is "secret".
        Run("qpdf", $"--encrypt secret owner 256 -- \"{plain}\" \"{locked}\"");

        var missing = await Assert.ThrowsAsync<ProcessingException>(() => Processor().ProcessAsync(new(locked, "en-US"), new Reports(), default));
        var wrong = await Assert.ThrowsAsync<ProcessingException>(() => Processor().ProcessAsync(new(locked, "en-US", "guess"), new Reports(), default));
        var result = await Processor().ProcessAsync(new(locked, "en-US", "secret"), new Reports(), default);

        Assert.Equal(ProcessingErrorKind.PasswordRequired, missing.Kind);
        Assert.Equal(ProcessingErrorKind.InvalidPassword, wrong.Kind);
        Assert.Contains("cat sat on the mat", result.TextPreview);
        // The two failed attempts leave no job, so only the successful one remains.
        Assert.Single(Directory.GetDirectories(Root));
    }

    [Fact]
    public async Task APageThatReadsAsJunkBringsANotice()
    {
        var junk = RenderPng(new([new("Xq7Bz kR4pW mZ9tQ vL2xN", 40, 200), new("Gh5Jk tY8uI wE3rT zQ6xC", 40, 140)], 612, 260), "junk.png");

        var result = await Processor().ProcessAsync(new(junk, "en-US"), new Reports(), default);

        var notice = Assert.IsType<ResultNotice>(result.Notice);
        Assert.Equal(NoticeKind.EveryPageBadAndNoNativeText, notice.Kind);
        // Notice pages are counted from 1.
        Assert.Equal([1], notice.Pages);
    }

    [Fact]
    public async Task CancellingLeavesNoJobDirectory()
    {
        var source = ScannedPdf("scan.pdf", TwoLines, TwoLines);
        using var cancel = new CancellationTokenSource();
        // Cancels at the first page read, after the job has been created.
        var reports = new Reports(report =>
        {
            if (report.Step == ProcessingStep.ReadingPage)
                cancel.Cancel();
        });

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Processor().ProcessAsync(new(source, "en-US"), reports, cancel.Token));

        Assert.Empty(Directory.GetDirectories(Root));
    }

    [Fact]
    public async Task APdfThatForbidsChangesIsRefusedAndLeavesNoJob()
    {
        var scan = ScannedPdf("scan.pdf", TwoLines);
        var locked = Path.Combine(directory, "restricted.pdf");
        // An empty user password lets the file open, while --modify=none forbids every change.
        Run("qpdf", $"--encrypt \"\" owner 256 --modify=none -- \"{scan}\" \"{locked}\"");

        var error = await Assert.ThrowsAsync<ProcessingException>(() => Processor().ProcessAsync(new(locked, "en-US"), new Reports(), default));

        Assert.Equal(ProcessingErrorKind.RestrictedPdf, error.Kind);
        Assert.Empty(Directory.GetDirectories(Root));
    }

    [Fact]
    public async Task ALanguageThatIsNotInstalledIsRefusedBeforeAnyJob()
    {
        var error = await Assert.ThrowsAsync<ProcessingException>(() =>
            Processor().ProcessAsync(new(TestPdf.Write(directory, "text.pdf", TwoLines), "fr-FR"), new Reports(), default));

        Assert.Equal(ProcessingErrorKind.LanguagePackMissing, error.Kind);
        // The language is refused before the jobs root is created at all.
        Assert.False(Directory.Exists(Root));
    }

    [Fact]
    public void CleanStaleRemovesLeftoverJobs()
    {
        var artifacts = new JobArtifacts(Root);
        var job = artifacts.Create();
        // A job with files in it is still removed.
        File.WriteAllText(Path.Combine(job, "result.txt"), "left over");

        artifacts.CleanStale();

        Assert.Empty(Directory.GetDirectories(Root));
    }

    [Theory]
    [InlineData(90, new[] { 4, 1, 5, 2, 6, 3 })]
    [InlineData(180, new[] { 6, 5, 4, 3, 2, 1 })]
    [InlineData(270, new[] { 3, 6, 2, 5, 1, 4 })]
    public void RotateTurnsClockwise(int degrees, int[] expected)
    {
        // A 3 × 2 image whose pixels are numbered 1 to 6 row by row, with a padded stride.
        var pixels = new byte[2 * 16];
        // Pixel i goes to row i / 3 and column i % 3, at byte row × 16 + column × 4. For example,
        // pixel 5 (i = 4) lands at byte 20.
        for (int i = 0; i < 6; i++)
            pixels[i / 3 * 16 + i % 3 * 4] = (byte)(i + 1);

        var (turned, width, height) = RotationRetry.Rotate(pixels, 3, 2, 16, degrees);

        // Quarter turns swap the 3 × 2 size to 2 × 3.
        Assert.Equal(degrees == 180 ? (3, 2) : (2, 3), (width, height));
        // The first byte of each 4-byte pixel is read in turn, so the result is packed with no
        // padding. At 90 degrees clockwise the new top row is the old first column read bottom to
        // top: 4, 1.
        Assert.Equal(expected, Enumerable.Range(0, 6).Select(i => (int)turned[i * 4]));
    }

    [Theory]
    [InlineData(2, 2, 0)]
    [InlineData(100, 100, 4)]
    public void InkTilesCountTheTilesADarkBlockTouches(int blockWidth, int blockHeight, int expected)
    {
        // A white 200 × 200 image with a black block at (70, 70); tiles are 64 pixels square.
        var pixels = Enumerable.Repeat((byte)255, 200 * 200 * 4).ToArray();
        for (int y = 70; y < 70 + blockHeight; y++)
            for (int x = 70; x < 70 + blockWidth; x++)
                pixels.AsSpan((y * 200 + x) * 4, 3).Clear();

        // The 2 × 2 block lies inside one tile yet counts none. The 100 × 100 block covers x and y
        // 70 to 169 and so touches tiles 1 and 2 on each axis: 2 × 2 = 4 tiles.
        Assert.Equal(expected, InkTiles.Count(pixels, 200, 200, 800));
    }

    /// <summary>Progress taken as it is reported, in order.</summary>
    private sealed class Reports(Action<ProcessingProgress>? onReport = null) : List<ProcessingProgress>, IProgress<ProcessingProgress>
    {
        public void Report(ProcessingProgress value)
        {
            // Reports can arrive from other threads, so adding is locked; the callback runs after
            // the lock is released.
            lock (this)
                Add(value);
            onReport?.Invoke(value);
        }
    }

    /// <summary>A test page rendered by PDFium at 300 dpi, turned clockwise, and saved as a PNG.</summary>
    private string RenderPng(TestPdf.Page page, string name, int turn = 0)
    {
        var (pixels, width, height) = Render(page);
        (pixels, width, height) = RotationRetry.Rotate(pixels, width, height, width * 4, turn);
        var path = Path.Combine(directory, name);
        using var image = Image.LoadPixelData<Bgra32>(pixels, width, height);
        image.SaveAsPng(path);
        return path;
    }

    private (byte[] Pixels, int Width, int Height) Render(TestPdf.Page page)
    {
        using var pdf = PdfRasterizer.Open(TestPdf.Write(directory, $"{Guid.NewGuid():N}.pdf", page)).Document!;
        var rendered = pdf.RenderPage(0);
        return (rendered.Pixels, rendered.Width, rendered.Height);
    }

    /// <summary>A PDF whose pages are only gray images of the given test pages, as a scanner makes.</summary>
    private string ScannedPdf(string name, params TestPdf.Page[] pages)
    {
        var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "" };
        var kids = new List<string>();
        foreach (var page in pages)
        {
            // A page with /Rotate holds its scan turned back, so that it shows upright.
            var (pixels, width, height) = Render(page with { Rotate = 0 });
            if (page.Rotate != 0)
                (pixels, width, height) = RotationRetry.Rotate(pixels, width, height, width * 4, 360 - page.Rotate);
            // For quarter turns the media box takes the turned image's sides, so the image fills
            // the page.
            var (pageWidth, pageHeight) = page.Rotate is 90 or 270 ? (page.Height, page.Width) : (page.Width, page.Height);
            var gray = new char[width * height];
            for (int i = 0; i < gray.Length; i++)
                gray[i] = (char)pixels[i * 4 + 1];
            objects.Add($"<< /Type /XObject /Subtype /Image /Width {width} /Height {height} /ColorSpace /DeviceGray " +
                $"/BitsPerComponent 8 /Length {gray.Length} >>\nstream\n{new string(gray)}\nendstream");
            // The matrix stretches the image over the whole media box.
            var draw = string.Create(CultureInfo.InvariantCulture, $"q {pageWidth} 0 0 {pageHeight} 0 0 cm /Im0 Do Q\n");
            objects.Add($"<< /Length {draw.Length} >>\nstream\n{draw}endstream");
            // The image was added two objects ago, so its number is objects.Count − 1. Once this
            // page object is added, objects.Count is the page's own number.
            objects.Add(string.Create(CultureInfo.InvariantCulture, $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {pageWidth} {pageHeight}] /Rotate {page.Rotate} ") +
                $"/Resources << /XObject << /Im0 {objects.Count - 1} 0 R >> >> /Contents {objects.Count} 0 R >>");
            kids.Add($"{objects.Count} 0 R");
        }
        objects[1] = $"<< /Type /Pages /Kids [{string.Join(' ', kids)}] /Count {kids.Count} >>";

        var output = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Count; i++)
        {
            // Offsets equal byte positions because Latin-1 writes each character as one byte.
            offsets.Add(output.Length);
            output.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = output.Length;
        output.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets)
            output.Append($"{offset:D10} 00000 n \n");
        output.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        var path = Path.Combine(directory, name);
        File.WriteAllBytes(path, Encoding.Latin1.GetBytes(output.ToString()));
        return path;
    }

    private static void Run(string program, string arguments)
    {
        // Standard error is captured only so that a failing exit can show it in the assertion
        // message.
        using var process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardError = true })!;
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, process.StandardError.ReadToEnd());
    }
}
