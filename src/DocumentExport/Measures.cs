/*
 * Derives page-wide statistics from one page's segments in the constructor and uses them to decide
 * how each segment joins the next. The statistics are median word heights, the median line pitch,
 * a per-context typical width (the measure), a per-segment running-header/footer flag and a
 * footnote band. Breaks then applies an ordered list of paragraph tests, while BesideShare and
 * IsVerse reuse the same data for whole-page and block-level judgements. The segments and contexts
 * lists are parallel, and every later call relies on the precomputed fields.
 */
using System.Text.RegularExpressions;

namespace FastOCR.DocumentExport;

/// <summary>
/// Page-level quantities used to decide the breaks between consecutive
/// segments of an analyzed layout.
/// </summary>
internal sealed class Measures
{
    /// <summary>
    /// Matches a leading run of note symbols or superscript digits, or a one- or two-digit number
    /// followed by whitespace.
    /// </summary>
    private static readonly Regex NoteMark = new(@"^(?:[*†‡§¹²³⁴⁵⁶⁷⁸⁹⁰]+|\d{1,2}\s)",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// A single bullet-like character (including asterisk, dash, period and hyphen) followed by
    /// whitespace.
    /// </summary>
    private static readonly Regex Bullet =
        new(@"^[•·▪◦●■□○➢►‣⁃∙*–.-]\s", RegexOptions.CultureInvariant);

    /// <summary>
    /// List enumerators such as "12.", "(3)", "a)", "(B)", "iv." or "XII.", each followed by
    /// whitespace; uppercase roman numerals need a period.
    /// </summary>
    private static readonly Regex Enumerator = new(
        @"^(?:\(?\d{1,3}[.)]|\(?[a-z][.)]|\([A-Z]\)|[A-Z]\)|\(?[ivxlc]{1,5}[.)]"
        + @"|[IVXLC]{1,5}\.)\s",
        RegexOptions.CultureInvariant);

    private readonly List<Segment> segments;
    private readonly List<int> contexts;
    private readonly LayoutPage page;
    private readonly List<string> texts;
    private readonly List<bool> rtl;
    private readonly double bodyHeight;
    private readonly double tallBody;
    private readonly double pitch;
    /// <summary>
    /// Typical line width per context, keyed by context id.
    /// </summary>
    private readonly Dictionary<int, double> measure = [];
    private readonly List<bool> running = [];
    private readonly double footBand;

    public Measures(List<Segment> segments, List<int> contexts, LayoutPage page,
        double pageHeight)
    {
        this.segments = segments;
        this.contexts = contexts;
        this.page = page;
        texts = [.. segments.Select(s => s.Text)];
        // Counts letters as in ExportText.Direction, but a tie, or no letters at all, counts as
        // left-to-right.
        rtl = [.. segments.Select(segment => {
            int right = 0, left = 0;
            foreach (int scalar in from w in segment.Words
                from s in ExportText.Scalars(page.Texts[w]) select s)
            {
                if (ExportText.IsLetter(scalar) || ExportText.IsRtl(scalar))
                {
                    if (ExportText.IsRtl(scalar)) right++; else left++;
                }
            }
            return right > left;
        })];
        bodyHeight = ExportLayout.Median(segments.Select(s => s.WordHeight).ToList());
        tallBody = ExportLayout.Median(segments.Select(s => s.TallestWord).ToList());

        var gaps = new List<double>();
        for (int index = 0; index + 1 < segments.Count; index++)
        {
            if (contexts[index] != contexts[index + 1]) continue;
            double gap = segments[index + 1].Rect.MidY - segments[index].Rect.MidY;
            if (gap > 0 && segments[index].Rect.OverlapsHorizontally(segments[index + 1].Rect))
                gaps.Add(gap);
        }
        // Pitch is the median mid-line step between consecutive same-context segments that move
        // down and overlap horizontally; gaps 14, 15 and 16 give 15. With fewer than two gaps it
        // falls back to 1.2 times the body word height.
        pitch = gaps.Count >= 2 ? ExportLayout.Median(gaps) : 1.2 * bodyHeight;

        var byContext = new Dictionary<int, List<int>>();
        for (int index = 0; index < contexts.Count; index++)
        {
            if (!byContext.TryGetValue(contexts[index], out var members))
                byContext[contexts[index]] = members = [];
            members.Add(index);
        }
        foreach (var (context, members) in byContext)
        {
            var widths = members.Select(i => segments[i].Rect.Width).Order().ToArray();
            // Index of the 75th-percentile width: five widths give 75*4/100 = 3, the fourth
            // smallest.
            int q = 75 * (widths.Length - 1) / 100;
            measure[context] = Math.Max(widths[q], 1e-6);
        }

        // Segments whose middle lies below this line, 7% of the page height above the lowest text,
        // are footnote candidates; Max needs at least one segment.
        footBand = segments.Max(s => s.Rect.Y1) - .07 * pageHeight;
        for (int index = 0; index < segments.Count; index++)
            running.Add(IsRunning(index, pageHeight));
    }

    /// <summary>
    /// Running header or footer: few words, centred within the edge band of the page's text, with
    /// nothing above (or below) it.
    /// </summary>
    private bool IsRunning(int index, double pageHeight)
    {
        var segment = segments[index];
        if (segment.Words.Length > ExportLayout.RunningMaxWords) return false;
        double top = segments.Min(s => s.Rect.Y0);
        double bottom = segments.Max(s => s.Rect.Y1);
        double band = ExportLayout.EdgeBand * pageHeight;
        double mid = segment.Rect.MidY;
        bool edge;
        if (mid <= top + band)
            edge = !segments.Any(s => s.Rect.Y1 < segment.Rect.Y0);
        else if (mid >= bottom - band)
            edge = !segments.Any(s => s.Rect.Y0 > segment.Rect.Y1);
        else
            edge = false;
        if (!edge) return false;
        int[] letters = [.. ExportText.Scalars(texts[index])
            .Where(s => !ExportText.IsWhitespace(s))];
        // A short letterless line such as a page number counts as running outright; otherwise the
        // line must have no horizontally overlapping neighbour within 1.5 pitches.
        if (letters.Length <= ExportLayout.FolioMaxChars && !letters.Any(ExportText.IsLetter)) return true;
        return !Enumerable.Range(0, segments.Count).Any(other =>
            other != index
            && segments[other].Rect.OverlapsHorizontally(segment.Rect)
            && Math.Abs(segments[other].Rect.MidY - mid) < 1.5 * pitch);
    }

    /// <summary>Share of segments set beside another segment across a wide gap,
    /// sharing at least half the smaller height, where one of the two is at least
    /// twice as wide as the other (a marginalium).</summary>
    public double BesideShare()
    {
        // Counts segments that have some partner beside them across a wide gap and at least twice
        // as wide or narrow as the partner; the loop stops at the first partner found.
        int susp = 0;
        for (int a = 0; a < segments.Count; a++)
        {
            var ra = segments[a].Rect;
            bool beside = false;
            for (int b = 0; b < segments.Count && !beside; b++)
            {
                if (b == a) continue;
                var rb = segments[b].Rect;
                if (ra.OverlapsHorizontally(rb)) continue;
                double shared = Math.Min(ra.Y1, rb.Y1) - Math.Max(ra.Y0, rb.Y0);
                if (shared < .5 * Math.Min(ra.Height, rb.Height)) continue;
                // Horizontal distance between the two disjoint boxes, whichever side the partner
                // lies on.
                double gap = Math.Max(rb.X0 - ra.X1, ra.X0 - rb.X1);
                if (gap <= ExportLayout.RowGap * Math.Min(segments[a].WordHeight, segments[b].WordHeight))
                    continue;
                beside = Math.Max(ra.Width, rb.Width) >= ExportLayout.BesideRatio * Math.Min(ra.Width, rb.Width);
            }
            if (beside) susp++;
        }
        return (double)susp / segments.Count;
    }

    // Width reaches less than 0.8 of the measure.
    private bool Short(int index) =>
        segments[index].Rect.Width < ExportLayout.ShortLine * measure[contexts[index]];

    // The neighbouring line that is most leftward (under RTL: most rightward)
    // in its column band, measured as the indentation of the segment's own
    // start relative to that band.
    private double Indent(int index)
    {
        // Needs index of at least 1; the previous segment is always a neighbour, and the next one
        // only when it directly follows within 1.5 pitches.
        var neighbours = new List<ExportLayout.Box> { segments[index - 1].Rect };
        if (index + 1 < segments.Count && contexts[index + 1] == contexts[index])
        {
            var after = segments[index + 1].Rect;
            double vertical = after.MidY - segments[index].Rect.MidY;
            if (vertical > 0 && vertical <= 1.5 * pitch
                && after.OverlapsHorizontally(segments[index].Rect))
                neighbours.Add(after);
        }
        var own = segments[index].Rect;
        return rtl[index]
            ? neighbours.Max(n => n.X1) - own.X1
            : own.X0 - neighbours.Min(n => n.X0);
    }

    /// <summary>Break between each segment and the next: 'P' starts a new
    /// paragraph, 'S' joins with a space, 'J' joins without one.</summary>
    public char[] Breaks()
    {
        // Empty or single-segment pages give no breaks.
        var breaks = new char[Math.Max(0, segments.Count - 1)];
        for (int index = 0; index < breaks.Length; index++)
            breaks[index] = BreakAt(index);
        return breaks;
    }

    private char BreakAt(int index)
    {
        int next = index + 1;
        var upper = segments[index].Rect;
        var lower = segments[next].Rect;
        double step = pitch;
        double drop = lower.MidY - upper.MidY;
        // Tests run in order and the first match decides. A context change, a running line or an
        // upper line narrower than two pitches always starts a paragraph.
        if (contexts[index] != contexts[next] || running[index] || running[next]
            || upper.Width < 2 * step)
            return 'P';
        // A narrow lower line starts a paragraph unless it begins lowercase or the upper line ends
        // with a hyphen.
        if (lower.Width < 2 * step && !ExportText.StartsLower(texts[next])
            && !(ExportText.LastNonWhitespace(texts[index]) is { } hyphen
                && ExportText.Hyphens.Contains(hyphen)))
            return 'P';
        // The lower line must sit below, within Gap pitches, and overlap the upper one to continue
        // the paragraph.
        if (drop <= 0 || drop > ExportLayout.Gap * step || !upper.OverlapsHorizontally(lower)) return 'P';
        if (Bullet.IsMatch(texts[next])) return 'P';
        int? last = ExportText.LastNonWhitespace(texts[index]);
        // A numbered item starts a paragraph after a short line, a sentence end, a colon or a
        // semicolon.
        if (Enumerator.IsMatch(texts[next])
            && (Short(index) || ExportText.EndsSentence(texts[index]) || last is 0x3A or 0x3B))
            return 'P';
        if (ExportText.EndsSentence(texts[index]) && (Indent(next) >= ExportLayout.SentenceIndent * step || Short(index)))
            return 'P';
        if (Indent(next) >= ExportLayout.Indent * step && (Short(index) || ExportText.StartsUpper(texts[next])))
            return 'P';
        double tallUpper = segments[index].TallestWord, tallLower = segments[next].TallestWord;
        // A heading-size jump must hold both between the two lines and against the page's typical
        // tallest word.
        if (Math.Max(tallUpper, tallLower) > ExportLayout.HeadingSize * Math.Min(tallUpper, tallLower)
            && Math.Max(tallUpper, tallLower) > ExportLayout.HeadingSize * tallBody)
            return 'P';
        double heightUpper = segments[index].WordHeight, heightLower = segments[next].WordHeight;
        // Footnote start: below the foot band, in smaller words, and opening with a note mark or
        // an indent.
        if (lower.MidY >= footBand && heightLower < ExportLayout.FootnoteSize * heightUpper
            && (NoteMark.IsMatch(texts[next]) || Indent(next) >= ExportLayout.Indent * step))
            return 'P';
        // A line under 0.6 of the measure ends the paragraph when the next line does not start
        // lowercase and the line does not end in a hyphen or comma; an all-whitespace line skips
        // this test.
        if (upper.Width < .6 * measure[contexts[index]] && !ExportText.StartsLower(texts[next])
            && last is { } mark && !ExportText.Hyphens.Contains(mark) && mark != 0x2C)
            return 'P';
        // Otherwise the lines continue one paragraph, joined tightly for a mid-word hyphen or
        // scripts without spaces.
        return ExportText.TightJoin(texts[index], texts[next]) ? 'J' : 'S';
    }

    /// <summary>Whether the segments from <paramref name="from"/> up to
    /// <paramref name="to"/> read as verse: mostly short lines, mostly lines
    /// ending a clause before a capitalized line, or mostly lines split into
    /// two halves by a central gap.</summary>
    public bool IsVerse(int from, int to)
    {
        // The range is from inclusive to exclusive, so from=3, to=7 covers four segments and three
        // pairs (3–4, 4–5, 5–6). The width and clause tests use the first segment of each pair,
        // and the halves test counts all four.
        int pairs = to - from - 1;
        double needed = ExportLayout.VerseShare * pairs;
        if (Enumerable.Range(from, pairs)
            .Count(i => segments[i].Rect.Width < ExportLayout.VerseLine * measure[contexts[i]]) >= needed)
            return true;
        if (Enumerable.Range(from, pairs).Count(i =>
            ExportText.EndsSentence(texts[i], ExportText.ClauseMarks)
            && !ExportText.StartsLower(texts[i + 1])) >= needed)
            return true;
        return Enumerable.Range(from, to - from).Count(Halves) >= ExportLayout.VerseShare * (to - from);
    }

    // A gap between neighbouring words, wide as the line is high, near the
    // middle of the segment.
    private bool Halves(int index)
    {
        // Walks words left to right; a gap at least HalfGap times the line height whose midpoint
        // lies within HalfMiddle of the width from the centre marks a split line.
        var rect = segments[index].Rect;
        int[] order = segments[index].SortedByX();
        for (int position = 0; position + 1 < order.Length; position++)
        {
            var left = page.Boxes[order[position]];
            var right = page.Boxes[order[position + 1]];
            if (right.X0 - left.X1 >= ExportLayout.HalfGap * rect.Height
                && Math.Abs((left.X1 + right.X0) / 2 - rect.MidX) <= ExportLayout.HalfMiddle * rect.Width)
                return true;
        }
        return false;
    }
}
