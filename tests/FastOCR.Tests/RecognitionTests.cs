using FastOCR.Processing;

namespace FastOCR.Tests;

public sealed class RecognitionTests
{
    private const string EnglishProse =
        "The committee met on Tuesday to discuss the budget for the coming year and agreed that the report should be published in the spring.";

    private static string Times(string text, int count) => string.Join(' ', Enumerable.Repeat(text, count));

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
        Assert.Equal(verdict, judged is PageVerdict.FlaggedVerdict flagged ? flagged.Kind.ToString() : judged.GetType().Name);
    }

    [Theory]
    [InlineData("the cat sat on the mat", 17)]
    [InlineData("Th1s rEsult hAs m4ny", 0)]
    [InlineData("日本の人鬱", 4)]
    public void PageScoreCommonRanksByScript(string text, double expected) =>
        Assert.Equal(expected, PageScore.Common(text));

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
        var error = await Assert.ThrowsAsync<ProcessingException>(() =>
            WindowsOcr.RecognizeAsync("ja", 1, 1, 4, new byte[4], CancellationToken.None));
        Assert.Equal(ProcessingErrorKind.LanguagePackMissing, error.Kind);
    }
}
