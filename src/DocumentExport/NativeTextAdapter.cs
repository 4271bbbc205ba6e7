/*
 * Turns a PDF page's embedded text into a PageRecord of lines and words measured in page points
 * with a top-left origin. Record tries PdfPig's word segmentation first and falls back to PDFium's
 * character stream, which FromChars splits into words itself; PdfiumRecord goes straight to
 * PDFium. Both take the page size from PDFium through Frame, and the PdfPig path flips its
 * coordinates against that same height. Lines then groups the words into rows by baseline and
 * vertical overlap, orders rows top to bottom, orders words by x (reversed for right-to-left
 * rows), and numbers the words in output order.
 */
using FastOCR.Pdf;
using System.Text;
using UglyToad.PdfPig;

namespace FastOCR.DocumentExport;

public static class NativeTextAdapter
{
    /// <summary>
    /// Both are fractions of the smaller of the word's and the line's heights. With heights 10 and
    /// 12 the reference is 10, so the word joins only if the vertical overlap is at least 5 and the
    /// baselines differ by at most 3.
    /// </summary>
    private const double MinOverlapOfSmallerHeight = .5, MaxBaselineShiftOfHeight = .3;

    public static PageRecord Record(NativePdf pdf, int pageIndex)
    {
        // Frame throws before any extraction is tried when the size is unusable.
        var info = Frame(pdf, pageIndex, out var width, out var height);
        List<NativeWord>? words = null;
        // Any PdfPig failure except cancellation leaves words null and forces the PDFium path.
        // This includes the frame mismatch that FromPdfPig throws itself.
        try { words = FromPdfPig(pdf, pageIndex, width, height); }
        catch (Exception exception) when (exception is not OperationCanceledException) { }
        var engine = RecordEngine.PdfPig;
        // If PdfPig failed, PDFium's result is taken even when it is empty. If PdfPig succeeded
        // but found nothing, an empty PDFium result keeps the PdfPig words and the PdfPig engine
        // label.
        if (words is null || words.Count == 0)
        {
            var fallback = FromPdfium(pdf, pageIndex, info);
            if (words is null || fallback.Count > 0)
            {
                words = fallback;
                engine = RecordEngine.Pdfium;
            }
        }
        // words cannot be null here, because a null result always takes the fallback assignment.
        return new(pageIndex, PageRecord.Rounded(width), PageRecord.Rounded(height),
                   RecordSource.Native, engine, Lines(words!));
    }

    public static PageRecord PdfiumRecord(NativePdf pdf, int pageIndex)
    {
        var info = Frame(pdf, pageIndex, out var width, out var height);
        return new(pageIndex, PageRecord.Rounded(width), PageRecord.Rounded(height),
                   RecordSource.Native, RecordEngine.Pdfium, Lines(FromPdfium(pdf, pageIndex, info)));
    }

    /// <summary>
    /// PDFium's display size is the single frame that both extractors are measured against; NaN,
    /// infinite, zero or negative sizes throw.
    /// </summary>
    private static PdfPageInfo Frame(NativePdf pdf, int pageIndex, out double width, out double height)
    {
        var info = pdf.Pdfium.GetPageInfo(pageIndex);
        width = info.DisplayWidthPoints; height = info.DisplayHeightPoints;
        if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0)
            throw new InvalidOperationException($"Page {pageIndex} has an empty size.");
        return info;
    }

    private static List<NativeWord> FromPdfPig(NativePdf pdf, int pageIndex, double width, double height)
    {
        var document = pdf.Pig() ?? throw new InvalidOperationException("PdfPig could not open the PDF.");
        // PdfPig numbers pages from 1, while pageIndex counts from 0.
        var page = document.GetPage(pageIndex + 1);
        // PdfPig boxes are flipped using PDFium's height, so a disagreement of more than one point
        // on either axis is rejected and Record falls back to PDFium.
        if (Math.Abs(page.Width - width) > 1 || Math.Abs(page.Height - height) > 1)
            throw new InvalidOperationException("PdfPig and PDFium disagree on the page frame.");
        var words = new List<NativeWord>();
        foreach (var word in page.GetWords())
        {
            var text = word.Text.Trim();
            if (text.Length == 0) continue;
            var box = word.BoundingBox;
            // All four corners are collected so that the axis-aligned envelope still covers a
            // rotated or skewed box.
            double[] x = [box.BottomLeft.X, box.BottomRight.X, box.TopLeft.X, box.TopRight.X];
            double[] y = [box.BottomLeft.Y, box.BottomRight.Y, box.TopLeft.Y, box.TopRight.Y];
            if (!x.All(double.IsFinite) || !y.All(double.IsFinite)) continue;
            // In PdfPig's upward y, the smallest value is the lowest edge; it becomes Y1 once
            // flipped.
            var top = y.Min();
            // Uses the first letter's baseline, or the lowest edge when there are no letters or
            // that baseline is not finite.
            var firstBaseline = word.Letters.Count > 0 && double.IsFinite(word.Letters[0].StartBaseLine.Y)
                ? word.Letters[0].StartBaseLine.Y : top;
            // Each y becomes height minus y. On a 792-point page, a box spanning y 700 to 712
            // gives Y0 = 80 and Y1 = 92.
            var candidate = new NativeWord(ToLogical(text), x.Min(), height - y.Max(), x.Max(),
                                           height - top, height - firstBaseline);
            // Only words lying wholly outside the frame are dropped; words that cross an edge are
            // kept unclipped.
            if (!(candidate.X1 < 0 || candidate.X0 > width || candidate.Y1 < 0 || candidate.Y0 > height))
                words.Add(candidate);
        }
        return words;
    }

    private static List<NativeWord> FromPdfium(NativePdf pdf, int pageIndex, PdfPageInfo info)
        => FromChars(pdf.Pdfium.Native.ReadChars(pageIndex), info);

    internal static List<NativeWord> FromChars(IReadOnlyList<PdfiumChar> chars, PdfPageInfo info)
    {
        var result = new List<NativeWord>();
        var text = new StringBuilder();
        double left = 0, bottom = 0, right = 0, top = 0;
        bool measured = false, unmeasured = false;
        // When at least one character had a box, the union is converted by PageFrame.Upright and
        // the upright top doubles as the baseline. A word with no boxed character gets an all-zero
        // box. The last argument records whether any character lacked a box, and the state is
        // reset so the next word starts fresh.
        void Flush()
        {
            if (text.Length == 0) return;
            if (measured)
            {
                var upright = PageFrame.Upright(info, left, bottom, right, top);
                result.Add(new(text.ToString(), upright.Left, upright.Bottom,
                               upright.Right, upright.Top, upright.Top, unmeasured));
            }
            else result.Add(new(text.ToString(), 0, 0, 0, 0, 0, true));
            text.Clear();
            measured = false;
            unmeasured = false;
        }

        for (var i = 0; i < chars.Count; i++)
        {
            var code = chars[i].CodePoint;
            var box = chars[i].Box;
            // A high surrogate followed by a low one is combined, so 0xD83D then 0xDE00 becomes
            // 0x1F600. The pair's box is the union of both boxes, or null if either is missing,
            // and i++ skips the low half.
            if (code is >= 0xD800 and <= 0xDBFF && i + 1 < chars.Count
                && chars[i + 1].CodePoint is >= 0xDC00 and <= 0xDFFF)
            {
                code = (uint)char.ConvertToUtf32((char)code, (char)chars[i + 1].CodePoint);
                var tail = chars[i + 1].Box;
                box = box is { } head && tail is { } rest
                    ? new PdfBox(Math.Min(head.Left, rest.Left), Math.Min(head.Bottom, rest.Bottom),
                                 Math.Max(head.Right, rest.Right), Math.Max(head.Top, rest.Top))
                    : null;
                i++;
            }
            // Null, U+FFFE, U+FFFF and valid whitespace or control code points end the current
            // word. Invalid values such as unpaired surrogates are not separators and are appended
            // as U+FFFD.
            var valid = Rune.IsValid(code);
            if (code == 0 || code is 0xFFFE or 0xFFFF || valid && (Rune.IsWhiteSpace(new Rune(code)) || Rune.IsControl(new Rune(code))))
            {
                Flush();
                continue;
            }
            text.Append(valid ? new Rune(code).ToString() : "�");
            // A character without a box still adds its text, but it leaves the extents untouched.
            if (box is not { } b)
            {
                unmeasured = true;
                continue;
            }
            // The first boxed character sets the extents and later ones widen them, all in
            // PDFium's coordinates before Upright.
            left = measured ? Math.Min(left, b.Left) : b.Left;
            bottom = measured ? Math.Min(bottom, b.Bottom) : b.Bottom;
            right = measured ? Math.Max(right, b.Right) : b.Right;
            top = measured ? Math.Max(top, b.Top) : b.Top;
            measured = true;
        }
        // Emits the trailing word when the stream does not end with a separator.
        Flush();
        return result;
    }

    /// <summary>
    /// When Direction returns true, the runes are reversed to turn visual order into logical order,
    /// and each left-to-right run is reversed back. Such a run is digits and non-RTL letters, plus
    /// , - . / : when these sit before another such character. For example, visual "בא 3.14"
    /// reverses to "41.3 אב", and the run "41.3" flips back, giving "3.14 אב". A null or false
    /// direction returns the input unchanged.
    /// </summary>
    internal static string ToLogical(string visual)
    {
        if (ExportText.Direction(visual) != true) return visual;
        var units = new List<Rune>(); foreach (var rune in visual.EnumerateRunes()) units.Add(rune); units.Reverse();
        var output = new StringBuilder(visual.Length);
        for (var start = 0; start < units.Count; )
        {
            if (!IsLeftToRight(units[start])) { output.Append(units[start].ToString()); start++; continue; }
            var end = start + 1;
            while (end < units.Count && (IsLeftToRight(units[end]) || IsJoiner(units[end])
                && end + 1 < units.Count && IsLeftToRight(units[end + 1]))) end++;
            for (var index = end - 1; index >= start; index--) output.Append(units[index].ToString());
            start = end;
        }
        return output.ToString();
    }

    /// <summary>
    /// Digits always count as left to right; letters count only outside the Unicode blocks of
    /// Hebrew, Arabic and other right-to-left scripts and their presentation forms.
    /// </summary>
    private static bool IsLeftToRight(Rune rune) => Rune.IsDigit(rune) || Rune.IsLetter(rune) && !IsRightToLeft(rune);
    private static bool IsJoiner(Rune rune) => rune.Value is ',' or '-' or '.' or '/' or ':';
    private static bool IsRightToLeft(Rune rune) => rune.Value is >= 0x0590 and <= 0x08ff
        or >= 0xfb1d and <= 0xfdff or >= 0xfe70 and <= 0xfeff or >= 0x10800 and <= 0x10fff
        or >= 0x1e800 and <= 0x1efff;

    /// <summary>
    /// Words are visited by baseline, then by x, and each is tried against groups from newest to
    /// oldest. It joins the first group that passes both thresholds, otherwise it starts a new one.
    /// </summary>
    internal static List<RecordLine> Lines(List<NativeWord> words)
    {
        var groups = new List<LineGroup>();
        foreach (var word in words.OrderBy(w => w.Baseline).ThenBy(w => w.X0))
        {
            // The floor keeps the reference positive. Two zero-box words therefore have overlap 0,
            // which is below 0.5e-6, so they stay in separate lines.
            var height = Math.Max(word.Y1 - word.Y0, 1e-6);
            LineGroup? place = null;
            for (var i = groups.Count - 1; i >= 0; i--)
            {
                var group = groups[i];
                var other = Math.Max(group.Bottom - group.Top, 1e-6);
                // The backward scan stops once a group's mean baseline lies more than twice the
                // larger height above the word. With heights 10 and 12, that is more than 24.
                if (word.Baseline - group.Baseline > 2 * Math.Max(height, other)) break;
                var reference = Math.Min(height, other);
                var overlap = Math.Min(group.Bottom, word.Y1) - Math.Max(group.Top, word.Y0);
                if (overlap >= MinOverlapOfSmallerHeight * reference
                    && Math.Abs(group.Baseline - word.Baseline) <= MaxBaselineShiftOfHeight * reference)
                { place = group; break; }
            }
            if (place is null) groups.Add(new(word)); else place.Add(word);
        }

        var result = new List<RecordLine>(groups.Count);
        var id = 0;
        // Groups are re-sorted because their mean baselines shift as words join.
        foreach (var group in groups.OrderBy(g => g.Baseline).ThenBy(g => g.Words.Min(w => w.X0)))
        {
            var row = group.Words.OrderBy(w => w.X0).ThenBy(w => w.X1).ToList();
            // A null direction counts as left to right. A right-to-left row lists its rightmost
            // word first, and ids run on across lines in emitted order.
            var rightToLeft = ExportText.Direction(row.Select(w => w.Text).ToArray()) ?? false;
            if (rightToLeft) row.Reverse();
            var emitted = new List<RecordWord>(row.Count);
            foreach (var word in row)
                emitted.Add(new(id++, word.Text,
                    [PageRecord.Rounded(word.X0), PageRecord.Rounded(word.Y0), PageRecord.Rounded(word.X1), PageRecord.Rounded(word.Y1)], word.Whole));
            result.Add(new(result.Count, rightToLeft, emitted));
        }
        return result;
    }

    /// <summary>
    /// Keeps the running vertical envelope of its words (Top is the smallest Y0, Bottom the largest
    /// Y1) and their mean baseline.
    /// </summary>
    private sealed class LineGroup
    {
        private double baselineSum;
        public LineGroup(NativeWord first) { Words.Add(first); Top = first.Y0; Bottom = first.Y1; baselineSum = first.Baseline; }
        public List<NativeWord> Words { get; } = [];
        public double Top { get; private set; }
        public double Bottom { get; private set; }
        public double Baseline => baselineSum / Words.Count;
        public void Add(NativeWord word) { Words.Add(word); Top = Math.Min(Top, word.Y0); Bottom = Math.Max(Bottom, word.Y1); baselineSum += word.Baseline; }
    }
}
