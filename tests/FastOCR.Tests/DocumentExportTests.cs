/*
 * Checks that finished recognition jobs export to Word and Markdown. Each test makes its input by
 * hand: PdfBytes writes a small PDF from raw content streams, Text adds a Helvetica text line, and
 * Image renders such a PDF to PNG so it reads as a scan. Process runs the real DocumentProcessor
 * into a job under the test's temp directory. The builder then exports, and AssertReadsBack
 * compares the export against the job's own text output, with whitespace ignored. Other tests call
 * the table acceptance and the composed exporter directly.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using FastOCR.DocumentExport;
using FastOCR.DocumentExport.Tables;
using FastOCR.Pdf;
using FastOCR.Processing;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace FastOCR.Tests;

public sealed class DocumentExportTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own folder; Dispose deletes
    /// it along with all jobs.
    /// </summary>
    private readonly string directory = Directory.CreateTempSubdirectory("fastocr-export-").FullName;

    public void Dispose() => Directory.Delete(directory, recursive: true);

    /// <summary>The builder as BuilderDocumentExporter makes it when no layout model is installed.</summary>
    private static DocumentExportBuilder Builder(string? password = null) => new()
    {
        Language = "en-US", Password = password, LayoutManifestState = Layout.LayoutExportSupport.BundledManifestState(),
    };

    [Theory]
    [InlineData(ExportFormat.Word, "result.docx")]
    [InlineData(ExportFormat.Markdown, "result.md")]
    public async Task RecognisedImageExportsItsText(ExportFormat format, string file)
    {
        // Scans use 24-point text so that recognition reads it. The two lines sit 50 points apart.
        var result = await Process(Image(Text("Invoice 2041 for Smith & Sons", 72, 700, 24) + Text("Total: 12 items_left", 72, 650, 24)));

        var outcome = Builder().Build(format, result);

        Assert.Equal(Path.Combine(result.JobDirectory, file), outcome.Path);
        Assert.False(outcome.UsedFallback);
        // The export is compared with the job's own text file, not with the drawn strings, so
        // recognition errors on the image do not fail this check.
        AssertReadsBack(outcome.Path, File.ReadAllText(result.TextPath));
    }

    [Theory]
    [InlineData(ExportFormat.Word, "result.docx")]
    [InlineData(ExportFormat.Markdown, "result.md")]
    public async Task StoredTextPdfExportsItsPages(ExportFormat format, string file)
    {
        // Both pages carry real text, including characters that Markdown and XML treat specially,
        // so the export must keep them as plain text.
        var result = await Process(Pdf(
            Text("First page heading", 72, 720) + Text("1. a line that looks like a list", 72, 690),
            Text("Second page # with <markup> & more", 72, 720)));

        var outcome = Builder().Build(format, result);

        // Pages that hold their own text are listed zero-based, so both pages appear.
        Assert.Equal([0, 1], result.StoredTextPages);
        Assert.Equal(Path.Combine(result.JobDirectory, file), outcome.Path);
        AssertReadsBack(outcome.Path, File.ReadAllText(result.TextPath));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task RuledTableComesOutAsATable(bool scanned)
    {
        // A header row plus three data rows, each three columns wide.
        string[][] rows = [["Name", "Qty", "Price"], ["Apple", "3", "1.20"], ["Pear", "5", "0.80"], ["Plum", "7", "2.10"]];
        var content = new StringBuilder(Text("Fruit prices", 72, 740)).Append("0.5 w\n");
        // Five horizontal rules at y 700, 670, 640, 610 and 580 bound four rows 30 points tall,
        // each from x 72 to 522.
        for (var line = 0; line <= rows.Length; line++)
            content.Append(Invariant($"72 {700 - 30 * line} m 522 {700 - 30 * line} l S\n"));
        // Four vertical rules at x 72, 222, 372 and 522 split the rows into three columns, each
        // 150 points wide.
        for (var line = 0; line <= 3; line++)
            content.Append(Invariant($"{72 + 150 * line} 700 m {72 + 150 * line} 580 l S\n"));
        // Each word starts 10 points right of its cell's left rule, with its baseline 20 below the
        // top rule. For example, "Plum" (row 3) sits at x 82, y 590, inside the cell that runs
        // from 610 down to 580.
        for (var row = 0; row < rows.Length; row++)
            for (var column = 0; column < 3; column++)
                content.Append(Text(rows[row][column], 82 + 150 * column, 680 - 30 * row));
        var result = await Process(scanned ? Image(content.ToString()) : Pdf(content.ToString()));

        var word = Builder().Build(ExportFormat.Word, result);
        var markdown = Builder().Build(ExportFormat.Markdown, result);

        // Splitting on the cell tag yields one piece more than there are cells, so the count is 4
        // rows × 3 columns = 12.
        Assert.Equal(12, Encoding.UTF8.GetString(Entry(word.Path, "word/document.xml")).Split("<w:tc>").Length - 1);
        var table = File.ReadAllText(markdown.Path);
        // The Markdown export writes tables as HTML, one line per row.
        Assert.Contains("<table>\n<tr><td>Name</td><td>Qty</td><td>Price</td></tr>\n", table);
        Assert.Contains("<tr><td>Plum</td><td>7</td><td>2.10</td></tr>\n</table>", table);
    }

    [Fact]
    public void GridWhoseSpanRunsPastItsEdgesFailsTheSpanCheck()
    {
        // An all-blank 200 × 100 mask serves for all three masks of the evidence.
        var blank = new Mask(200, 100, new byte[200 * 100]);
        // The grid has three x lines, so it has two columns. The first cell starts at column 0
        // with colspan 3 and so reaches past column 1, the last one.
        var table = new GridTable
        {
            Bbox = [0, 0, 200, 100], Xs = [0, 100, 200], Ys = [0, 50, 100], RowCount = 2, ColCount = 2,
            Cells = [new() { Row = 0, Col = 0, Rowspan = 1, Colspan = 3 }, new() { Row = 1, Col = 0, Rowspan = 1, Colspan = 2 }],
        };

        // Only the span check is asserted; the single word unit just gives the scene some content.
        var verdict = TableAcceptance.Accept(table, new TableScene([new TableUnit(0, 0, "word", 10, 10, 40, 30)]),
            new Evidence(1, blank, blank, blank));

        Assert.False(verdict.Accepted);
        Assert.Contains("rectangular_spans", verdict.Failed);
    }

    [Theory]
    [InlineData(ExportFormat.Markdown, "result-markdown.zip", "assets/page-0001-figure-1.png")]
    [InlineData(ExportFormat.Word, "result.docx", "word/media/image1.png")]
    public async Task PdfPictureGoesIntoTheExport(ExportFormat format, string file, string picture)
    {
        // The matrix draws the 64 × 48 gradient stretched to 200 × 150 points, with its lower-left
        // corner at (100, 400). The caption's baseline sits 20 points below it.
        var result = await Process(Pdf(Text("A caption under the picture", 72, 380) + "q 200 0 0 150 100 400 cm /Im1 Do Q\n"));

        var outcome = Builder().Build(format, result);

        Assert.Equal(Path.Combine(result.JobDirectory, file), outcome.Path);
        Assert.True(outcome.HasPictures);
        // A non-null size from PngSize means the stored entry parses as a PNG.
        Assert.NotNull(ComposedAssets.PngSize(Entry(outcome.Path, picture)));
        AssertReadsBack(outcome.Path, File.ReadAllText(result.TextPath));
        // With a picture, Markdown goes into a zip that holds document.md and an assets folder.
        // The file opens with the page marker and then the image link, named by four-digit page
        // and figure numbers.
        if (format == ExportFormat.Markdown)
            Assert.StartsWith("<!-- page 1 -->\n\n![Picture on page 1](assets/page-0001-figure-1.png)\n",
                Encoding.UTF8.GetString(Entry(outcome.Path, "document.md")));
    }

    [Fact]
    public async Task LockedResultPdfNeedsThePassword()
    {
        var locked = Path.Combine(directory, "locked.pdf");
        // qpdf encrypts with user password "secret" and owner password "owner", using a 256-bit
        // key.
        using (var qpdf = System.Diagnostics.Process.Start("qpdf",
            ["--encrypt", "secret", "owner", "256", "--", Pdf(Text("Locked words", 72, 720)), locked]))
            await qpdf.WaitForExitAsync();
        var result = await Process(locked, "secret");

        // The job keeps the locked PDF as it is, so reading it back for export needs the same
        // password. Without one the build fails with PdfLocked.
        var error = Assert.Throws<DocumentExportException>(() => Builder().Build(ExportFormat.Markdown, result));
        var outcome = Builder("secret").Build(ExportFormat.Markdown, result);

        Assert.True(result.PdfIsUnchangedCopy);
        Assert.Equal(DocumentExportErrorKind.PdfLocked, error.Kind);
        AssertReadsBack(outcome.Path, "Locked words");
    }

    [Fact]
    public async Task SecondBuildReturnsTheCachedFile()
    {
        var result = await Process(Image(Text("Cached words", 72, 700, 24)));
        // The first build writes result.docx into the job directory.
        var first = Builder().Build(ExportFormat.Word, result);
        // Without its records the job could not be exported again.
        Directory.Delete(RecordStore.ExportDirectory(result.JobDirectory), recursive: true);

        // With the records gone, the second Word build can only succeed by returning the file
        // already there. Markdown was never built, so that build must fail.
        var second = Builder().Build(ExportFormat.Word, result);

        Assert.Equal(first.Path, second.Path);
        Assert.Throws<DocumentExportException>(() => Builder().Build(ExportFormat.Markdown, result));
    }

    [Fact]
    public async Task MissingPageRecordFailsTheExport()
    {
        var result = await Process(Image(Text("Only words", 72, 700, 24)));
        // Deleting the record of page 0 leaves nothing to lay that page out from.
        File.Delete(RecordStore.RecordPath(result.JobDirectory, 0));

        var error = Assert.Throws<DocumentExportException>(() => Builder().Build(ExportFormat.Markdown, result));

        Assert.Equal(DocumentExportErrorKind.RecordMissing, error.Kind);
        Assert.Equal(0, error.Page);
        // The message counts pages from 1, while error.Page stays zero-based.
        Assert.Equal("The layout of page 1 is unavailable, so it cannot be exported.", error.Message);
        // A failed build leaves no partial result file behind.
        Assert.False(File.Exists(Path.Combine(result.JobDirectory, "result.md")));
    }

    [Fact]
    public async Task CancellingStopsTheBuild()
    {
        var result = await Process(Pdf(Text("First page", 72, 720), Text("Second page", 72, 720)));
        using var cancellation = new CancellationTokenSource();

        // The token is cancelled from inside Report, at the first page, on the thread that is
        // building.
        Assert.ThrowsAny<OperationCanceledException>(() => Builder().Build(
            ExportFormat.Word, result, cancellation.Token, new CancelOnReport(cancellation)));

        // Cancelling after the first page means the record for the second page is never written,
        // and no finished or in-progress export file is left.
        Assert.False(File.Exists(RecordStore.RecordPath(result.JobDirectory, 1)));
        Assert.Empty(Directory.GetFiles(result.JobDirectory, "*.docx"));
        Assert.Empty(Directory.GetFiles(result.JobDirectory, ".export-*"));
    }

    /// <summary>Cancels as soon as the first page is reported, on the building thread.</summary>
    private sealed class CancelOnReport(CancellationTokenSource source) : IProgress<ExportProgress>
    {
        public void Report(ExportProgress value) => source.Cancel();
    }

    [Fact]
    public void ComposedPageWritesHeadingsCaptionsAndRunningHead()
    {
        // Each line becomes a one-word record line. Its box is 20 points tall and starts 30 points
        // below the previous line, so line i spans y 40 + 30i to 60 + 30i.
        string[] lines = ["Running head", "Chapter One", "Body text here", "continues below", "Figure 1: a caption"];
        var record = new PageRecord(0, 612, 792, RecordSource.Native, RecordEngine.PdfPig,
            lines.Select((text, i) => new RecordLine(i, false, [new RecordWord(i, text, [72, 40 + 30 * i, 400, 60 + 30 * i])])).ToList());
        // The plain layout has one paragraph per line, and the composed page below regroups them.
        var layout = new PageLayout(LayoutKind.Flow, "", lines.Select((_, i) =>
            (LayoutElement)new LayoutElement.Paragraph(new LayoutParagraph([[i]], "", false))).ToList());
        var page = new Layout.ComposedPage(0, null,
        [
            new Layout.ComposedElement.PageHeader([0], 1), new Layout.ComposedElement.Heading(1, [1]),
            new Layout.ComposedElement.Paragraph([2, 3]), new Layout.ComposedElement.Caption([4]),
        ], lines.Select((_, i) => new Layout.LayoutLineRef(i, 0)).ToList());
        var docx = Path.Combine(directory, "composed.docx");
        var markdown = Path.Combine(directory, "composed.md");

        var word = ComposedExport.Docx([record], [layout], [page], directory, "de-DE", docx);
        var text = ComposedExport.Markdown([record], [layout], [page], directory, markdown);

        Assert.Equal((ExportRung.Composed, 1), (word.Rung, word.ComposedPages));
        Assert.Equal((ExportRung.Composed, 1), (text.Rung, text.ComposedPages));
        // The running head goes into the Word header part and never into the body; Markdown leaves
        // it out, as the expected text shows.
        Assert.Contains("Running head", Encoding.UTF8.GetString(Entry(docx, "word/header1.xml")));
        var body = Encoding.UTF8.GetString(Entry(docx, "word/document.xml"));
        Assert.Contains("<w:pStyle w:val=\"Heading1\"/>", body);
        Assert.Contains("<w:pStyle w:val=\"Caption\"/>", body);
        Assert.DoesNotContain("Running head", body);
        // The paragraph's two lines are joined with a space, and the caption is set in italics.
        Assert.Equal("<!-- page 1 -->\n\n# Chapter One\n\nBody text here continues below\n\n*Figure 1: a caption*\n",
            File.ReadAllText(markdown));
    }

    [Fact]
    public void SpannedCellsKeepTheirSpans()
    {
        // The four words sit side by side on one line, 50 points apart. The table's cells point at
        // them by index.
        string[] texts = ["Tall", "B", "C", "Wide"];
        var record = new PageRecord(0, 612, 792, RecordSource.Native, RecordEngine.PdfPig,
            [new RecordLine(0, false, texts.Select((text, i) => new RecordWord(i, text, [72 + 50 * i, 40, 110 + 50 * i, 60])).ToList())])
        {
            // Three rows by two columns. "Tall" spans two rows in column 0, "B" and "C" fill
            // column 1 of rows 0 and 1, and "Wide" spans both columns of row 2.
            Tables = [new TableRecord([72, 30, 300, 120], 3, 2, [400, 600],
                [new(0, 0, 2, 1, [0]), new(0, 1, 1, 1, [1]), new(1, 1, 1, 1, [2]), new(2, 0, 1, 2, [3])])],
        };
        var layout = new PageLayout(LayoutKind.Lines, "", [new LayoutElement.Table(0)]);
        var docx = Path.Combine(directory, "spans.docx");
        var markdown = Path.Combine(directory, "spans.md");

        // No composed pages are given, so both exports stop at the Layout rung instead of
        // Composed.
        var word = ComposedExport.Docx([record], [layout], null, directory, "en-US", docx);
        var text = ComposedExport.Markdown([record], [layout], null, directory, markdown);

        Assert.Equal((ExportRung.Layout, ExportRung.Layout), (word.Rung, text.Rung));
        // Dropping the text before the first row tag leaves rows[i] holding row i.
        var rows = Encoding.UTF8.GetString(Entry(docx, "word/document.xml")).Split("<w:tr>")[1..];
        Assert.Contains("<w:vMerge w:val=\"restart\"/>", rows[0]);
        // Row 1's first cell continues the vertical merge and holds only an empty paragraph.
        Assert.Contains("<w:vMerge/></w:tcPr><w:p/>", rows[1]);
        // The spanning cell in row 2 carries a width and a grid span of two.
        Assert.Contains("<w:tcW w:w=\"9360\" w:type=\"dxa\"/><w:gridSpan w:val=\"2\"/>", rows[2]);
        Assert.Contains("<table>\n<tr><td rowspan=\"2\">Tall</td><td>B</td></tr>\n<tr><td>C</td></tr>\n" +
            "<tr><td colspan=\"2\">Wide</td></tr>\n</table>", File.ReadAllText(markdown));
    }

    /// <summary>Export text equals the expected text, whitespace aside, and the guard accepts the file.</summary>
    private static void AssertReadsBack(string path, string expected)
    {
        var reference = ExportText.WithoutWhitespace(expected);
        // The extension picks the checker, and anything that is not .docx or .md, such as the
        // Markdown zip, is checked as a zip.
        var verdict = Path.GetExtension(path) switch
        {
            ".docx" => ExportGuard.CheckDocx(path, reference),
            ".md" => ExportGuard.CheckMarkdownFile(path, reference),
            _ => ExportGuard.CheckMarkdownZip(path, reference),
        };
        Assert.True(verdict.Ok, verdict.Reason);
    }

    /// <summary>
    /// Reads one entry of a zip archive into memory; a missing entry throws and so fails the test.
    /// </summary>
    private static byte[] Entry(string zip, string name)
    {
        using var archive = ZipFile.OpenRead(zip);
        using var stream = archive.GetEntry(name)!.Open();
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    /// <summary>Runs recognition on the file into a job under the test directory.</summary>
    private Task<ProcessingResult> Process(string source, string? password = null) =>
        new DocumentProcessor(new JobArtifacts(Path.Combine(directory, "jobs")), null, null)
            .ProcessAsync(new ProcessingRequest(source, "en-US", password), new Progress<ProcessingProgress>(), CancellationToken.None);

    /// <summary>Writes a PDF of the given page contents and returns its path.</summary>
    private string Pdf(params string[] pages)
    {
        // A GUID in the name keeps repeated calls from overwriting each other's inputs.
        var path = Path.Combine(directory, $"input-{Guid.NewGuid():N}.pdf");
        File.WriteAllBytes(path, PdfBytes(pages));
        return path;
    }

    /// <summary>The first page of a PDF of the content, rendered to a 300 DPI PNG: a scan.</summary>
    private string Image(string content)
    {
        // Only page 0 is rendered, so any later pages in the content are ignored.
        using var pdf = PdfRasterizer.Open(Pdf(content)).Document!;
        var page = pdf.RenderPage(0);
        using var image = SixLabors.ImageSharp.Image.LoadPixelData<Bgra32>(page.Pixels, page.Width, page.Height);
        var path = Path.Combine(directory, $"scan-{Guid.NewGuid():N}.png");
        image.SaveAsPng(path);
        return path;
    }

    /// <summary>A line of PDF text in Helvetica.</summary>
    private static string Text(string text, double x, double y, double size = 12) =>
        Invariant($"BT /F1 {size} Tf {x} {y} Td ({text}) Tj ET\n");

    /// <summary>Letter pages with Helvetica as /F1 and a 64 by 48 gray gradient as /Im1.</summary>
    private static byte[] PdfBytes(string[] pages)
    {
        var gradient = new byte[64 * 48];
        // Each 64-byte row ramps from 0 to 252 across its columns; column 63 gets 63 × 4 = 252.
        for (var i = 0; i < gradient.Length; i++) gradient[i] = (byte)(i % 64 * 4);
        // Object numbers are list positions plus one: 1 catalog, 2 page tree, 3 font, 4 image. The
        // page tree is left empty until the page objects exist.
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            $"<< /Type /XObject /Subtype /Image /Width 64 /Height 48 /ColorSpace /DeviceGray /BitsPerComponent 8 /Length {gradient.Length} >>\nstream\n{Encoding.Latin1.GetString(gradient)}\nendstream",
        };
        var kids = new List<string>();
        foreach (var page in pages)
        {
            // The page content already ends in a newline, since Text adds one. Its length in
            // characters equals its length in Latin-1 bytes.
            objects.Add($"<< /Length {page.Length} >>\nstream\n{page}endstream");
            // After the content stream is added, objects.Count is that stream's object number.
            // Once the page itself is added, objects.Count is the page's number.
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> /XObject << /Im1 4 0 R >> >> /Contents {objects.Count} 0 R >>");
            kids.Add($"{objects.Count} 0 R");
        }
        // Filled in last, now that every page's object number is known.
        objects[1] = $"<< /Type /Pages /Kids [{string.Join(' ', kids)}] /Count {kids.Count} >>";
        var output = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        foreach (var item in objects)
        {
            // StringBuilder length equals the byte offset, because Latin-1 writes each character
            // as one byte.
            offsets.Add(output.Length);
            output.Append($"{offsets.Count} 0 obj\n{item}\nendobj\n");
        }
        var xref = output.Length;
        // Entry 0 is the free head of the list, followed by one 20-byte in-use line per object
        // giving its ten-digit offset.
        output.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) output.Append($"{offset:D10} 00000 n \n");
        output.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(output.ToString());
    }

    private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
}
