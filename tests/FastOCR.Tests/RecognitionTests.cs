/*
 * Checks the recognition layer: the rules that judge OCR output, page scoring, word order in
 * mixed-direction lines, and the Windows OCR wrapper run on real rendered pages. Images for the
 * live OCR tests come from TestPdf pages rendered through PdfRasterizer, so those tests run the
 * PDF code as well. Their outcome depends on which recognizer languages the machine has: they
 * expect en-US and de-DE to be present and ja to be absent.
 */
using FastOCR.Pdf;
using FastOCR.Processing;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace FastOCR.Tests;

public sealed class RecognitionTests
{
    private const string EnglishProse =
        "The committee met on Tuesday to discuss the budget for the coming year and agreed that the report should be published in the spring.";

    /// <summary>
    /// Times("ab", 3) gives "ab ab ab"; the Arabic cases use it to repeat each sentence five times.
    /// </summary>
    private static string Times(string text, int count) => string.Join(' ', Enumerable.Repeat(text, count));

    /// <summary>
    /// Reason codes are compared as one comma-joined string in the order Analyse returns them.
    /// inkTiles is given only for the SPARSE and SHORT_JUNK cases, where very little text against a
    /// count of ink tiles is what is being judged.
    /// </summary>
    [Theory]
    [InlineData(EnglishProse, "en-US", null, "", "OkVerdict")]
    [InlineData("", "en-US", null, "", "NoTextVerdict")]
    [InlineData("Th1s rEsult hAs m4ny wOrds tHat l0ok bRoken", "en-US", null, "MIXED", "NoArabicText")]
    [InlineData("kpome mopo ecmb mpu gpyrux cnocoo bcex hago bpema zhumb", "en-US", null, "NO_COMMON", "NoArabicText")]
    [InlineData("ok", "en-US", 600, "SPARSE", "Sparse")]
    [InlineData("ii ll ij il li", "en-US", 200, "SHORT_JUNK", "NoArabicText")]
    public void BadResultRulesJudgeLatinText(string text, string pack, int? inkTiles, string reasons, string verdict) =>
        AssertJudged(text, pack, inkTiles, reasons, verdict);

    [Theory]
    [InlineData("ذهب الطالب إلى المدرسة في الصباح وقرأ الكتاب مع المعلم", "", "OkVerdict")]
    [InlineData("این کتاب برای دانشجویان است و آنها را می خوانند", "PERSIAN,NOT_ARABIC", "PersianScript")]
    [InlineData("یہ کتاب بہت اچھی ہے اور میں اسے پڑھتا ہوں", "URDU,NOT_ARABIC", "UrduScript")]
    public void BadResultRulesJudgeArabicPackText(string sentence, string reasons, string verdict) =>
        AssertJudged(Times(sentence, 5), BadResultRules.ArabicPack, null, reasons, verdict);

    private static void AssertJudged(string text, string pack, int? inkTiles, string reasons, string verdict)
    {
        var analysis = BadResultRules.Analyse(text, pack, inkTiles);
        Assert.Equal(reasons, string.Join(',', analysis.Reasons.Select(reason => reason.Code())));
        var judged = PageVerdict.From(analysis);
        // A flagged verdict is named by its Kind and any other verdict by its type name, which is
        // why the expected strings mix OkVerdict with kinds such as Sparse.
        Assert.Equal(verdict, judged is PageVerdict.FlaggedVerdict flagged ? flagged.Kind.ToString() : judged.GetType().Name);
    }

    /// <summary>
    /// The expected scores are exact, so any change in how Common scores text shows up here.
    /// </summary>
    [Theory]
    [InlineData("the cat sat on the mat", 17)]
    [InlineData("Th1s rEsult hAs m4ny", 0)]
    [InlineData("日本の人鬱", 4)]
    public void PageScoreCommonRanksByScript(string text, double expected) =>
        Assert.Equal(expected, PageScore.Common(text));

    /// <summary>
    /// First case: the line reads right to left, but the English pair keeps its own order, 3 then
    /// 4, inside the reversed sequence. Second: the Arabic pair is swapped inside a left-to-right
    /// line. Third: a right-to-left pack alone does not make an all-Latin line right to left.
    /// </summary>
    [Theory]
    [InlineData(new[] { "مرحبا", "بكم", "في", "hello", "world", "اليوم" }, true, new[] { 5, 3, 4, 2, 1, 0 }, true)]
    [InlineData(new[] { "read", "كتاب", "جديد", "today" }, false, new[] { 0, 2, 1, 3 }, false)]
    [InlineData(new[] { "plain", "English", "line" }, true, new[] { 0, 1, 2 }, false)]
    public void BidiWordOrderOrdersMixedLines(string[] words, bool packIsRightToLeft, int[] order, bool rightToLeft)
    {
        var (actualOrder, actualRightToLeft) = BidiWordOrder.Reorder(words, packIsRightToLeft);
        Assert.Equal(order, actualOrder);
        Assert.Equal(rightToLeft, actualRightToLeft);
    }

    [Fact]
    public async Task RecognizerRefusesALanguageWithNoEngine()
    {
        // The image is a minimal 1 × 1 pixel with a 4-byte stride; the expected error concerns the
        // language, not the image.
        var error = await Assert.ThrowsAsync<ProcessingException>(() =>
            WindowsOcr.RecognizeAsync("ja", 1, 1, 4, new byte[4], CancellationToken.None));
        Assert.Equal(ProcessingErrorKind.LanguagePackMissing, error.Kind);
    }

    [Fact]
    public async Task RecognizerReadsTwoLinesOfEnglishWithTheirBoxes()
    {
        var directory = Directory.CreateTempSubdirectory("fastocr-ocr-").FullName;
        try
        {
            // 300 DPI: a PDF point is 300 / 72 pixels; the lines' baselines sit 40 and 100 points from the top.
            var path = Path.Combine(directory, "letter.png");
            WritePng(path, new TestPdf.Line("Quick brown foxes", 20, 110), new TestPdf.Line("jump over lazy dogs", 20, 50));
            // Reading the PNG back runs the image through DocumentInput, as a user's image file
            // would be.
            var image = await DocumentInput.LoadImageAsync(path, CancellationToken.None);

            var page = await WindowsOcr.RecognizeAsync("en-US", image.Width, image.Height, image.Stride, image.Pixels, CancellationToken.None);

            Assert.Equal("Quick brown foxes\njump over lazy dogs", OcrResultText.Of(page));
            Assert.Equal((image.Width, image.Height), (page.PixelWidth, page.PixelHeight));
            var quick = page.Lines[0].Words[0].Box;
            var dogs = page.Lines[1].Words[3].Box;
            const double Scale = 300 / 72d;
            // At 300 / 72 ≈ 4.17 pixels per point, the 20-point margin is about 83 pixels and the
            // first baseline about 167. Each is allowed 10 pixels either way.
            Assert.InRange(quick.X, 20 * Scale - 10, 20 * Scale + 10);
            Assert.InRange(quick.Y + quick.Height, 40 * Scale - 10, 40 * Scale + 10);
            // The second baseline is about 417 pixels down, and the box bottom is expected 10 to
            // 40 pixels below it.
            Assert.InRange(dogs.Y + dogs.Height, 100 * Scale + 10, 100 * Scale + 40); // the descender of g
            // "dogs" must start right of where "lazy" ends, so words on a line come back in
            // reading order.
            Assert.True(dogs.X > page.Lines[1].Words[2].Box.X + page.Lines[1].Words[2].Box.Width);
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }

    [Fact]
    public async Task LanguageSuggestionPicksGermanForGermanText()
    {
        var page = Render(
            new TestPdf.Line("Die Kinder sind mit dem Hund nach Hause gegangen,", 20, 110, 14),
            new TestPdf.Line("weil es auf der Wiese zu kalt war und der Regen kam.", 20, 50, 14));

        // Passing WindowsOcr.RecognizeAsync as the recognizer makes this a live test, which passes
        // only where a German recognizer is installed.
        var suggestion = await LanguageSuggestion.SuggestAsync(
            WindowsOcr.InstalledLanguageTags(), page.Pixels, page.Width, page.Height, page.Stride, null, WindowsOcr.RecognizeAsync);

        Assert.NotNull(suggestion);
        Assert.Equal((ProbeFamily.Latin, "de-DE"), (suggestion.Family, suggestion.RecognizerTag));
    }

    /// <summary>A 460 × 150 point page with the given lines, rendered at 300 DPI.</summary>
    private static RenderedPage Render(params TestPdf.Line[] lines)
    {
        // The rendered pixels are held in memory, so the PDF and its folder can go once RenderPage
        // returns. The using declaration closes the document before finally deletes the folder.
        var directory = Directory.CreateTempSubdirectory("fastocr-page-").FullName;
        try
        {
            var pdf = TestPdf.Write(directory, "page.pdf", new TestPdf.Page(lines, 460, 150));
            using var rasterizer = PdfRasterizer.Open(pdf).Document!;
            return rasterizer.RenderPage(0);
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }

    private static void WritePng(string path, params TestPdf.Line[] lines)
    {
        var page = Render(lines);
        // The buffer is read as Bgra32, four bytes per pixel, the same layout whose green byte
        // PdfTests inspects.
        using var image = Image.LoadPixelData<Bgra32>(page.Pixels, page.Width, page.Height);
        image.SaveAsPng(path);
    }
}
