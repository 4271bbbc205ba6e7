/*
 * Turns a page's ruling segments and OCR word units into table grids and judges each grid.
 * RegionRulings clusters segments into column and row lines per grid region; the result is cached
 * on Evidence.Rulings. RuledGrids then merges cuts that are too close (SingleRules), extends them
 * to words near the region edges (OuterBounds), drops caption bands, and adds row cuts inferred
 * from text (TextRows through HeaderBands and OneLineLattice). Assemble turns the cuts into
 * spanning cells and places the words. Finish passes each grid to TableAcceptance, and Rescue
 * reruns the pipeline on paper-level evidence to replace candidates rejected for the reasons
 * listed in RescueReasons.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace FastOCR.DocumentExport.Tables;

/// <summary>
/// Builds table grids from ruling segments and the OCR engine's word units.
/// </summary>
internal static class TableGrid
{
    /// <summary>
    /// Marked compares an ink pixel count against this times scale squared, so at scale 2 a region
    /// needs at least 8 ink pixels to count as marked.
    /// </summary>
    public const double MarkArea = 2;
    /// <summary>
    /// Width of the inter-word space as a fraction of the line height, used by HasUnforcedBreak.
    /// </summary>
    public const double SpaceLines = 0.3;
    /// <summary>
    /// Subtracted from a cell's width in HasUnforcedBreak before testing whether the next word
    /// would have fitted.
    /// </summary>
    public const double CellMargin = 2;
    /// <summary>
    /// Assemble returns null when rows times columns exceeds this.
    /// </summary>
    public const int MaxCells = 5000;
    /// <summary>
    /// Assemble returns null when fewer words than this fall inside the grid, counting words with
    /// empty text.
    /// </summary>
    public const int MinWords = 8;
    /// <summary>
    /// A ruling counts as present only where its coverage reaches this fraction. RegionRulings also
    /// uses it as the share of a region a segment must overlap.
    /// </summary>
    public const double SpanCoverage = 0.45;

    /// <summary>
    /// These patterns match text after CompleteValue has turned every decimal digit into '0'. A
    /// number is a digit run, then optional two-digit groups followed by three-digit groups (so
    /// both 0,000,000 and 00,00,000 match), an optional decimal part, and an optional exponent
    /// signed with '-' or '~'.
    /// </summary>
    const string Grouping = @"[,.'’ ٬\u00A0\u2009\u202F]", Number = @"0+(?:" + Grouping + @"00)*(?:" + Grouping + @"000)*(?:[.,٫]0+)?(?:[eE][-~]?0+)?";
    /// <summary>
    /// Value allows leading signs, currency or spaces and trailing currency, percent or spaces.
    /// Pair optionally adds a second Value after a range separator. For example, "$5-10%"
    /// normalizes to "$0-00%", which Pair matches.
    /// </summary>
    const string Value = @"[-~$ ]*" + Number + @"[$% ]*", Pair = @"[-~$ ]*" + Number + @"[$% ]*(?:(?:~/[-~]|[-~/])[-~$ ]*" + Number + @"[$% ]*)?";
    /// <summary>
    /// Shared by two rules: LineFinder pads each line's end by this many units, and Overlaps
    /// requires the intersection to reach this fraction of the smaller box.
    /// </summary>
    const double RescueOverlap = 0.5;

    /// <summary>Words whose centre lies inside a region; open intervals are unbounded.</summary>
    public static List<TableUnit> CentredIn(IEnumerable<TableUnit> ws,
        double left = double.NegativeInfinity, double right = double.PositiveInfinity,
        double top = double.NegativeInfinity, double bottom = double.PositiveInfinity)
    {
        var result = new List<TableUnit>();
        foreach (var w in ws)
        {
            double cx = (w.X0 + w.X1) / 2, cy = (w.Y0 + w.Y1) / 2;
            // Left and top are inclusive while right and bottom are exclusive, so a centre lying
            // exactly on a shared cut belongs to only one region: the one after the cut.
            if (left <= cx && cx < right && top <= cy && cy < bottom) result.Add(w);
        }
        return result;
    }

    /// <summary>
    /// Merge near-equal values into representatives: sorted values closer than the tolerance
    /// to their predecessor join its cluster, and each cluster is replaced by its mean.
    /// </summary>
    public static List<double> Cluster(IEnumerable<double> values, double tolerance = 2) =>
        Enumerable.Aggregate(values.OrderBy(v => v), new List<List<double>>(), (clusters, v) =>
        {
            // Each value is compared with the last member of the current cluster, not its first,
            // so clusters can chain. With tolerance 2, the values 0, 2 and 4 form one cluster
            // whose mean is 2. Empty input gives an empty list.
            if (clusters.Count > 0 && v - clusters[^1][^1] <= tolerance) clusters[^1].Add(v);
            else clusters.Add([v]);
            return clusters;
        }).Select(g => Py.Sum(g) / g.Count).ToList();

    /// <summary>Whether [start,end] reaches from one boundary of the bounds to the next.</summary>
    public static bool SpansBand(double start, double end, IReadOnlyList<double> bounds, double tolerance = 2)
    {
        // With bounds [10, 50, 90] and tolerance 2, a segment from 11 to 49 spans the first band.
        // Fewer than two bounds give false.
        for (int i = 0; i + 1 < bounds.Count; i++)
            if (start <= bounds[i] + tolerance && end >= bounds[i + 1] - tolerance) return true;
        return false;
    }

    /// <summary>
    /// Extend the cuts to the region's outer edges where words lie between the outermost cut
    /// and the edge.
    /// </summary>
    public static List<double> OuterBounds(IReadOnlyList<double> bounds, double low, double high,
        IReadOnlyList<TableUnit> ws, int axis, (double, double) across, double margin = 4)
    {
        // Axis 0 measures along x and checks the y centre against the across range; axis 1 does
        // the reverse.
        bool HasWordAt(double a, double b) => ws.Any(w =>
            a <= w.Centre(axis) && w.Centre(axis) < b && across.Item1 <= w.Centre(1 - axis) && w.Centre(1 - axis) < across.Item2);
        // Bounds must hold at least one value. A cut is added only when the gap to the edge
        // exceeds the margin and a word is centred in that gap. For example, bounds [100, 200]
        // with low 80 and a word centred at 90 become [80, 100, 200].
        var result = bounds.ToList();
        if (result[0] - low > margin && HasWordAt(low, result[0])) result.Insert(0, low);
        if (high - result[^1] > margin && HasWordAt(result[^1], high)) result.Add(high);
        return result;
    }

    /// <summary>StableSortBy: document order is the tie-break.</summary>
    public static List<T> SortedByKey<T>(IEnumerable<T> items, Func<T, double> key) =>
        items.OrderBy(key).ToList();

    /// <summary>
    /// Build visual lines from word extents: 15% of each word's height is taken off both ends,
    /// and words whose trimmed extent starts within the current line extend it.
    /// </summary>
    public static List<double[]> TextLines(IEnumerable<TableUnit> words)
    {
        var lines = new List<double[]>();
        // Sorting by top edge lets each word be tested against only the last line. Trimming 15%
        // keeps slightly overlapping neighbours apart: a word from 100 to 120 trims to 103–117,
        // and a word from 115 to 135 trims to 118–132, which starts a new line. Each line is a
        // mutable [top, bottom] pair.
        foreach (var w in SortedByKey(words, u => u.Y0))
        {
            double skip = (w.Y1 - w.Y0) * 0.15;
            double y0 = w.Y0 + skip, y1 = w.Y1 - skip;
            if (lines.Count > 0 && y0 <= lines[^1][1]) lines[^1][1] = Math.Max(lines[^1][1], y1);
            else lines.Add([y0, y1]);
        }
        return lines;
    }

    /// <summary>TextLines(extents)'s grouping: the words in each visual line.</summary>
    public static List<List<TableUnit>> LinesOfUnits(IEnumerable<TableUnit> words)
    {
        var lines = new List<List<TableUnit>>();
        // Uses the same order and trimming as TextLines, so for the same words the groups
        // correspond one to one with TextLines' extents. The initial value of end is never read,
        // because the first word always starts a line.
        double end = 0;
        foreach (var w in SortedByKey(words, u => u.Y0))
        {
            double skip = (w.Y1 - w.Y0) * 0.15;
            double y0 = w.Y0 + skip, y1 = w.Y1 - skip;
            if (lines.Count > 0 && y0 <= end) { lines[^1].Add(w); end = Math.Max(end, y1); }
            else { lines.Add([w]); end = y1; }
        }
        return lines;
    }

    /// <summary>
    /// The visual-line index each word's vertical centre falls into; a word below every line
    /// gets the last line.
    /// </summary>
    public static Func<TableUnit, int> LineFinder(IReadOnlyList<double[]> lines)
    {
        // Each line end is padded by RescueOverlap before the lookup. Math.Min clamps a word
        // centred below every line to the last line.
        var ends = lines.Select(l => l[1] + RescueOverlap).ToArray();
        return w => Math.Min(Py.BisectLeft(ends, w.Centre(1)), lines.Count - 1);
    }

    /// <summary>Width of all its words on one visual line.</summary>
    public static double SpanWidth(IReadOnlyList<TableUnit> words) =>
        words.Max(w => w.X1) - words.Min(w => w.X0);

    /// <summary>Whether some line leaves room for the first word of the next line, so its break was not forced by the width.</summary>
    public static bool HasUnforcedBreak(IReadOnlyList<List<TableUnit>> lines, double width, double height)
    {
        for (int i = 0; i < lines.Count - 1; i++)
        {
            // Takes the leftmost unit of the next line. Tail gathers every unit of that unit's
            // source word across all lines, because a source word can be split into several units.
            // For example, with cell width 100 and height 10, a line span of 60 plus a space of 3
            // plus a word of 30 gives 93, which is at most 98, so that break was unforced.
            var first = lines[i + 1][0];
            foreach (var u in lines[i + 1])
                if (u.X0 < first.X0) first = u;
            var tail = lines.SelectMany(l => l).Where(u => u.SourceWord == first.SourceWord).ToList();
            if (SpanWidth(lines[i]) + SpaceLines * height + SpanWidth(tail) <= width - CellMargin) return true;
        }
        return false;
    }

    /// <summary>A visual line's words in left-to-right order, units of different source words separated by a space.</summary>
    public static string LineText(IEnumerable<TableUnit> line)
    {
        var buf = new StringBuilder();
        int? prevSource = null;
        foreach (var u in SortedByKey(line, x => x.X0))
        {
            // A space goes only between units of different source words, so pieces of one word are
            // joined without a gap.
            buf.Append(prevSource is not null && prevSource != u.SourceWord ? " " : "");
            buf.Append(u.Text);
            prevSource = u.SourceWord;
        }
        return Py.Strip(buf.ToString());
    }

    /// <summary>
    /// Whether the text reads as one value, a range of two, or a value with a bracketed second
    /// one. Trailing footnote markers are dropped; digits, currency, math, dash and space
    /// characters are normalized before matching.
    /// </summary>
    public static bool CompleteValue(string text)
    {
        var runes = text.EnumerateRunes().ToList();
        // Beyond the fixed marks, any OtherNumber rune in the text, such as a superscript digit,
        // becomes a placeholder. Only the trailing run of placeholders is removed, so "12³" is
        // read as "12".
        var placeholders = new HashSet<int> { '*', '†', '‡', '§' };
        foreach (var rune in runes)
            if (Rune.GetUnicodeCategory(rune) == UnicodeCategory.OtherNumber) placeholders.Add(rune.Value);
        int end = runes.Count;
        while (end > 0 && placeholders.Contains(runes[end - 1].Value)) end--;
        var normalized = new StringBuilder();
        for (int i = 0; i < end; i++)
        {
            var rune = runes[i];
            var category = Rune.GetUnicodeCategory(rune);
            // Every decimal digit, in any script, becomes '0'. The per-mille and per-ten-thousand
            // signs become '%'. Math symbols, including the minus sign and '~' itself, become '~'.
            // Other characters such as '.', ',' and '(' are kept as they are.
            if (category == UnicodeCategory.DecimalDigitNumber) normalized.Append('0');
            else if (rune.Value is '%' or (>= 0x2030 and <= 0x2031)) normalized.Append('%');
            else switch (category)
                {
                    case UnicodeCategory.CurrencySymbol: normalized.Append('$'); break;
                    case UnicodeCategory.MathSymbol: normalized.Append('~'); break;
                    case UnicodeCategory.DashPunctuation: normalized.Append('-'); break;
                    case UnicodeCategory.SpaceSeparator: normalized.Append(' '); break;
                    default: normalized.Append(rune.ToString()); break;
                }
        }
        // For example, "(12.5%)" becomes "(00.0%)" and matches the bracketed alternative of
        // Compound, and "−3.2¹" becomes "~0.0".
        return Compound.IsMatch(normalized.ToString());
    }

    /// <summary>
    /// Anchored to the whole string. The first alternative is a Pair, optionally followed by a
    /// bracketed value or range, as in "00 (0.0%)". The second is a Pair wrapped entirely in
    /// parentheses, as in "(0,000)".
    /// </summary>
    static readonly Regex Compound = new(@"\A(?:" + Pair + @"(?:[(\[] *" + Value + @"(?:(?:~/[-~]|[-~/,;])" + Value + @")?[)\]][$% ]*)?|\( *" + Pair + @"\)[$% ]*)\z", RegexOptions.CultureInvariant);

    /// <summary>Whether a cell's lines are two or more stacked values (or marks), at least one a value.</summary>
    public static bool StackedValues(IReadOnlyList<List<TableUnit>> lines)
    {
        var texts = lines.Select(LineText).ToList();
        // Lines "12" and "—" give true, while "—" and "—" give false because neither line is a
        // value.
        return texts.Count > 1 && texts.All(t => CompleteValue(t) || IsMarker(t)) && texts.Any(CompleteValue);
    }

    /// <summary>Vertical gaps crossed by at most a tenth of the lines, and the median word height.</summary>
    public static (List<double>, double) Gutters(IReadOnlyList<TableUnit> words, double left, double right, IReadOnlyList<double[]> lines)
    {
        double height = Py.Median(words.Select(w => w.Y1 - w.Y0).ToList());
        // The step is at least 0.25, so a median height of 16 gives bins 2 units wide. Each bin
        // records the set of line indices with a word over it, so several words on one line count
        // once.
        double step = Math.Max(0.25, height / 8);
        int bins = (int)((right - left) / step) + 1;
        var lineOf = LineFinder(lines);
        var linesAt = new Dictionary<int, HashSet<int>>();
        foreach (var w in words)
        {
            int first = Math.Max(0, (int)((w.X0 - left) / step));
            int last = Math.Min(bins, (int)((w.X1 - left) / step) + 1);
            for (int i = first; i < last; i++) AddTo(linesAt, i, lineOf(w));
        }
        var counts = new int[bins];
        foreach (var (bin, set) in linesAt) counts[bin] = set.Count;
        var gutters = new List<double>();
        int? start = null;
        for (int i = 0; i < counts.Length; i++)
        {
            // A bin is empty when at most 10% of the lines touch it. A run of empty bins becomes a
            // gutter at its midpoint only if it does not start at bin 0 and is at least 0.7 of the
            // height wide. A run still open at the last bin is never closed, so it is not
            // reported. With height 10 the step is 1.25, and a run over bins 20 to 27 is 10 wide,
            // giving a gutter at left + 30.
            bool empty = counts[i] <= 0.1 * lines.Count;
            if (empty && start is null) start = i;
            else if (!empty && start is int s)
            {
                if (s > 0 && (i - s) * step >= 0.7 * height) gutters.Add(left + (s + i) / 2.0 * step);
                start = null;
            }
        }
        return (gutters, height);
    }

    /// <summary>
    /// Row cuts inside a band whose columns hold one line per row: a cut goes between two lines
    /// when no paragraph continues across them.
    /// </summary>
    public static List<double> OneLineLattice(IReadOnlyList<TableUnit> band, IReadOnlyList<double[]> lines, IReadOnlyList<double> xs, int minLines)
    {
        // Paragraph ids and column slots are each mapped to the set of line indices they occupy.
        // Column slots are taken from each word's centre against xs, so a slot can lie outside the
        // outer cuts.
        if (lines.Count < minLines) return [];
        var lineOf = LineFinder(lines);
        var paragraphLines = new Dictionary<int, HashSet<int>>();
        var columnLines = new Dictionary<int, HashSet<int>>();
        foreach (var w in band)
        {
            AddTo(paragraphLines, w.Paragraph, lineOf(w));
            AddTo(columnLines, Py.BisectRight(xs, w.Centre(0)), lineOf(w));
        }
        int full = columnLines.Values.Count(s => s.Count >= 0.75 * lines.Count);
        int wrapped = paragraphLines.Values.Count(s => s.Count > 1);
        // A lattice is accepted only when at least two column slots hold words, at least half of
        // them fill 75% or more of the lines, and at most a tenth of the paragraphs run over more
        // than one line.
        if (columnLines.Count < 2 || full < 0.5 * columnLines.Count || wrapped > 0.1 * paragraphLines.Count) return [];
        var cuts = new List<double>();
        for (int k = 0; k < lines.Count - 1; k++)
        {
            // A cut goes below line k only when no paragraph has lines both at or above k and
            // below k. It is placed midway between the end of line k and the start of line k+1.
            // For example, four lines of single-line paragraphs give three cuts.
            var above = paragraphLines.Where(p => p.Value.Min() <= k).Select(p => p.Key).ToHashSet();
            var below = paragraphLines.Where(p => p.Value.Max() > k).Select(p => p.Key).ToHashSet();
            if (!above.Overlaps(below)) cuts.Add((lines[k][1] + lines[k + 1][0]) / 2);
        }
        return cuts;
    }

    /// <summary>Each source word's extent (top, bottom, left, right), in first-seen order.</summary>
    public static List<(double, double, double, double)> WordExtents(IEnumerable<TableUnit> units)
    {
        var order = new List<int>();
        var boxes = new Dictionary<int, List<TableUnit>>();
        foreach (var u in units)
        {
            if (!boxes.TryGetValue(u.SourceWord, out var pieces))
            {
                order.Add(u.SourceWord);
                boxes[u.SourceWord] = pieces = [];
            }
            pieces.Add(u);
        }
        // The tuples are ordered (top, bottom, left, right), so callers test Item3 and Item4
        // against inner dividers to find words that straddle a column cut.
        return order.Select(key =>
        {
            var parts = boxes[key];
            return (parts.Min(u => u.Y0), parts.Max(u => u.Y1), parts.Min(u => u.X0), parts.Max(u => u.X1));
        }).ToList();
    }

    /// <summary>The number of leading bands that read as header rows.</summary>
    public static int HeaderBands(IReadOnlyList<double> ys, IReadOnlyList<double> xs, IReadOnlyList<TableUnit> ws, Evidence evidence, IReadOnlyList<double> virtualYs = null)
    {
        List<TableUnit> StubOf(double top, double bottom) => CentredIn(ws, xs[0], xs[1], top, bottom);
        double scale = evidence.Scale;
        Mask horizontal = evidence.Horizontal;
        virtualYs ??= [];
        var open = new bool[ys.Count];
        for (int i = 0; i < ys.Count; i++)
            open[i] = 0 < i && i < ys.Count - 1 && !virtualYs.Contains(ys[i]) && horizontal.Coverage(scale, xs[0], xs[1], ys[i], true) < SpanCoverage;
        int count = 0;
        bool spanned = false;
        // The last band is never tested, so at least one body band remains.
        for (int j = 0; j < Math.Max(0, ys.Count - 2); j++)
        {
            double top = ys[j], bottom = ys[j + 1];
            var band = CentredIn(ws, xs[0], xs[xs.Count - 1], top, bottom);
            int stubLines = TextLines(StubOf(top, bottom)).Count;
            int above = j, below = j + 1;
            while (open[above]) above--;
            while (open[below]) below++;
            // An empty stub cell is widened to the nearest closed boundaries, but only when the
            // widened cell does not begin at the top boundary.
            if (stubLines == 0 && above > 0) stubLines = TextLines(StubOf(ys[above], ys[below])).Count;
            double height = band.Count == 0 ? 0 : Py.Median(band.Select(w => w.Y1 - w.Y0).ToList());
            var cells = new List<(List<List<TableUnit>>, double)>();
            for (int col = 0; col + 2 < xs.Count; col++)
                cells.Add((LinesOfUnits(CentredIn(band, xs[col + 1], xs[col + 2])), xs[col + 2] - xs[col + 1]));
            var multi = cells.Where(c => c.Item1.Count > 1).ToList();
            // This is true only when at least one non-stub cell holds several lines, all such
            // cells hold the same number of lines, and no break in them was forced by width.
            // Distinct over an empty set counts 0, which makes it false.
            bool wrapped = multi.Select(c => c.Item1.Count).Distinct().Count() == 1 && multi.All(c =>
            {
                for (int by = 0; by + 1 < c.Item1.Count; by++)
                    if (!HasUnforcedBreak([c.Item1[by], c.Item1[by + 1]], c.Item2, height)) return false;
                return true;
            });
            // Counting stops at any cell of stacked values, or at a band of unforced breaks that
            // follows a counted header with no spanning word. It also stops at stub text, unless
            // it is the first band, the stub has one line, and some multi-line cell has forced
            // breaks.
            if (cells.Any(c => StackedValues(c.Item1)) || wrapped && count > 0 && !spanned
                || stubLines > 0 && (count != 0 || stubLines != 1 || multi.Count <= 0 || wrapped))
                break;
            count++;
            var inner = xs.Skip(1).Take(xs.Count - 2).ToList();
            // Records whether this header band has a word straddling an inner column divider; the
            // next band's test reads it.
            spanned = WordExtents(band).Any(e => inner.Any(x => e.Item3 < x && x < e.Item4));
        }
        return count;
    }

    /// <summary>Row cuts found from the text inside each ruled band.</summary>
    public static List<double> TextRows(IReadOnlyList<double> ys, IReadOnlyList<double> xs, IReadOnlyList<TableUnit> ws, Evidence evidence, int minLines = 3)
    {
        var rows = new List<double>();
        int headers = HeaderBands(ys, xs, ws, evidence);
        var inner = xs.Skip(1).Take(xs.Count - 2).ToList();
        for (int d = 0; d < ys.Count - 1; d++)
        {
            var band = CentredIn(ws, xs[0], xs[xs.Count - 1], ys[d], ys[d + 1]);
            var lines = TextLines(band);
            var columns = new List<List<List<TableUnit>>>();
            for (int col = 0; col + 1 < xs.Count; col++)
                columns.Add(LinesOfUnits(CentredIn(band, xs[col], xs[col + 1])));
            // The lattice threshold drops to two lines when the first column does not hold exactly
            // one line and some column holds stacked values.
            bool stacked = columns[0].Count != 1 && columns.Any(StackedValues);
            var cuts = OneLineLattice(band, lines, xs, stacked ? 2 : minLines);
            if (d < headers)
            {
                // Inside header bands, a text cut is kept only when the nearest line ending above
                // it contains a word straddling an inner divider. This keeps a cut under a heading
                // spanning several columns, above their sub-headings.
                var spanningWords = WordExtents(band).Where(e => inner.Any(x => e.Item3 < x && x < e.Item4)).ToList();
                var spanning = new List<double>();
                foreach (var line in lines)
                    if (spanningWords.Any(e => line[0] <= (e.Item1 + e.Item2) / 2 && (e.Item1 + e.Item2) / 2 <= line[1]))
                        spanning.Add(line[1]);
                cuts = cuts.Where(c =>
                {
                    double? previous = null;
                    foreach (var line in lines)
                        if (line[1] < c && (previous is null || line[1] > previous)) previous = line[1];
                    return previous is double lineEnd && spanning.Contains(lineEnd);
                }).ToList();
            }
            rows.AddRange(cuts);
        }
        return rows;
    }

    /// <summary>Whether ink other than the crossing rulings lies between two cuts.</summary>
    public static bool Marked(Evidence evidence, int axis, double a, double b, (double, double) across, IReadOnlyList<double> crossing)
    {
        double scale = evidence.Scale;
        // The padding is at least 2 pixels. Start and end are moved inward from both cuts, so the
        // bounding rulings are not counted as ink. At scale 2, a=10 and b=20 give pixels 23 to 38.
        int pad = Math.Max(2, Py.Round(scale));
        int start = Py.Round(a * scale) + pad + 1;
        int end = Py.Round(b * scale) - pad;
        int acrossStart = Py.Round(across.Item1 * scale);
        if (end <= start) return false;
        var skip = new HashSet<int>();
        foreach (double c in crossing)
        {
            int centre = Py.Round(c * scale);
            // Pixels within the padding of each crossing ruling are excluded, so rulings that
            // cross the interval do not count as marks.
            for (int k = centre - pad; k <= centre + pad; k++) skip.Add(k);
        }
        return evidence.Ink.InkCount(axis == 0, acrossStart, Py.Round(across.Item2 * scale), start, end, skip) >= MarkArea * scale * scale;
    }

    /// <summary>
    /// Merge cuts closer than a text line with nothing between them, keeping the stronger ruling.
    /// </summary>
    public static List<double> SingleRules(IReadOnlyList<double> bounds, IReadOnlyList<TableUnit> ws, int axis, double height, Evidence evidence, (double, double) across, IReadOnlyList<double> crossing)
    {
        double scale = evidence.Scale;
        Mask mask = axis == 0 ? evidence.Vertical : evidence.Horizontal;
        // The first bound is always kept. Each later bound is compared with the last kept one, so
        // merges can chain.
        var result = new List<double> { bounds[0] };
        foreach (double b in bounds.Skip(1))
        {
            double a = result[^1];
            bool crossed = ws.Any(w => w.Low(axis) < b && w.High(axis) > a && across.Item1 <= w.Centre(1 - axis) && w.Centre(1 - axis) < across.Item2);
            // A bound stays when the gap is at least one text height, a word overlaps the gap
            // within the across range, or ink lies between.
            if (b - a >= height || crossed || Marked(evidence, axis, a, b, across, crossing)) result.Add(b);
            else if (result.Count != 1)
            {
                // When the first kept bound is the only one, the close bound is dropped. The final
                // bound replaces its neighbour, so the outer edge survives. Otherwise the position
                // with more ruling coverage wins, and ties keep the earlier one. For example,
                // bounds 100, 103, 200 with height 12 and nothing between become 100, 200.
                if (b == bounds[bounds.Count - 1]) result[^1] = b;
                else
                {
                    double before = mask.Coverage(scale, across.Item1, across.Item2, a, axis == 1);
                    double after = mask.Coverage(scale, across.Item1, across.Item2, b, axis == 1);
                    result[^1] = after > before ? b : a;
                }
            }
        }
        return result;
    }

    /// <summary>Whether a line breaks at every divider it spans, with a wide gap at each.</summary>
    public static bool SplitsAtDividers(IReadOnlyList<TableUnit> line, IReadOnlyList<double> dividers, double height)
    {
        double left = line.Min(w => w.X0), right = line.Max(w => w.X1);
        var inner = dividers.Where(d => left < d && d < right).ToList();
        // The gap is the nearest left edge at or after the divider minus the nearest right edge at
        // or before it. A side with no word falls back to the divider itself.
        double Gap(double x) =>
            line.Where(w => w.X0 >= x).Select(w => w.X0).DefaultIfEmpty(x).Min()
            - line.Where(w => w.X1 <= x).Select(w => w.X1).DefaultIfEmpty(x).Max();
        // Lines without an inner divider give false.
        return inner.Count > 0 && !line.Any(w => inner.Any(d => w.X0 < d && d < w.X1)) && inner.All(d => Gap(d) >= 0.7 * height);
    }

    /// <summary>Drop a first or last band that holds a caption running across the columns.</summary>
    public static List<double> CaptionBands(IReadOnlyList<double> xs, IReadOnlyList<double> ys, IReadOnlyList<TableUnit> ws, Evidence evidence)
    {
        double scale = evidence.Scale;
        Mask vertical = evidence.Vertical;
        var bands = ys.ToList();
        var inner = xs.Skip(1).Take(xs.Count - 2).ToList();
        // The first band is checked, then the last. Each check needs at least three bands, counted
        // after any earlier drop.
        foreach (int end in new[] { 0, -1 })
        {
            if (bands.Count < 4) break;
            double top, bottom;
            if (end != 0) { top = bands[^2]; bottom = bands[^1]; }
            else { top = bands[0]; bottom = bands[1]; }
            var words = CentredIn(ws, xs[0], xs[xs.Count - 1], top, bottom);
            var lines = TextLines(words);
            // Bands with no text are skipped, as are bands where any inner divider is ruled across
            // at least SpanCoverage of the band.
            if (lines.Count == 0 || inner.Any(d => vertical.Coverage(scale, top, bottom, d, false) >= SpanCoverage)) continue;
            bool crossesDivider = words.Any(w => inner.Any(d => w.X0 < d && d < w.X1));
            double height = Py.Median(words.Select(w => w.Y1 - w.Y0).ToList());
            // A band is dropped when a word crosses an inner divider, the words show no gutter,
            // and no line splits cleanly at the dividers. For example, ys [50, 70, 100, 130] with
            // a sentence across the top band become [70, 100, 130].
            if (crossesDivider && Gutters(words, words.Min(w => w.X0), words.Max(w => w.X1), lines).Item1.Count == 0
                && !LinesOfUnits(words).Any(l => SplitsAtDividers(l, inner, height)))
                bands = end == 0 ? bands.Skip(1).ToList() : bands.Take(bands.Count - 1).ToList();
        }
        return bands;
    }

    /// <summary>
    /// Merge grid cells not separated by a ruling into spanning cells and place the words;
    /// null when a merged cell is not rectangular or the grid holds too few words.
    /// </summary>
    public static GridTable Assemble(IReadOnlyList<double> xs, IReadOnlyList<double> ys, IReadOnlyList<TableUnit> ws, Evidence evidence, IReadOnlyList<double> virtualBoundaries = null, int minRows = 2)
    {
        virtualBoundaries ??= [];
        double scale = evidence.Scale;
        Mask horizontal = evidence.Horizontal, vertical = evidence.Vertical;
        int rows = ys.Count - 1, cols = xs.Count - 1;
        if (rows < minRows || cols < 2 || rows * cols > MaxCells) return null;
        // Union-find over cells in row-major order. Find halves paths as it climbs, and Union puts
        // b's root under a's.
        var parent = Enumerable.Range(0, rows * cols).ToArray();
        int Find(int start)
        {
            int a = start;
            for (; parent[a] != a; a = parent[a]) parent[a] = parent[parent[a]];
            return a;
        }
        void Union(int a, int b) => parent[Find(b)] = Find(a);
        // Virtual boundaries are text-derived row cuts, matched within 0.1. They never merge the
        // rows they separate, even with no ruling.
        bool IsVirtual(double y) => virtualBoundaries.Any(v => Math.Abs(y - v) < 0.1);

        // Side-by-side cells merge where the vertical ruling between them covers less than
        // SpanCoverage of the row height. Stacked cells merge where the ruling below the upper
        // cell covers less than SpanCoverage of the column width.
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols - 1; c++)
                if (vertical.Coverage(scale, ys[r], ys[r + 1], xs[c + 1], false) < SpanCoverage) Union(r * cols + c, r * cols + c + 1);
        for (int r = 0; r < Math.Max(0, rows - 1); r++)
        {
            if (IsVirtual(ys[r + 1])) continue;
            for (int c = 0; c < cols; c++)
                if (horizontal.Coverage(scale, xs[c], xs[c + 1], ys[r + 1], true) < SpanCoverage) Union(r * cols + c, (r + 1) * cols + c);
        }

        var members = new Dictionary<int, List<(int, int)>>();
        var roots = new List<int>();
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
            {
                // Roots are listed in row-major order of their first cell, so each merged cell is
                // recorded at its top-left position.
                int root = Find(r * cols + c);
                if (!members.TryGetValue(root, out var list))
                {
                    members[root] = list = [];
                    roots.Add(root);
                }
                list.Add((r, c));
            }

        var cells = new List<GridCell>();
        var cellOf = new Dictionary<int, int>();
        foreach (int root in roots)
        {
            var block = members[root];
            int top = block.Min(m => m.Item1), left = block.Min(m => m.Item2);
            int bottom = block.Max(m => m.Item1) + 1, right = block.Max(m => m.Item2) + 1;
            // A merged block must fill its bounding rectangle. For example, an L of three cells
            // inside a 2×2 box fails, and the whole grid is rejected.
            if (block.Count != (bottom - top) * (right - left)) return null;
            cellOf[root] = cells.Count;
            cells.Add(new GridCell { Row = top, Col = left, Rowspan = bottom - top, Colspan = right - left });
        }

        int placed = 0;
        var filled = new bool[cells.Count];
        foreach (var w in ws)
        {
            double cx = w.Centre(0), cy = w.Centre(1);
            // Only words centred inside the grid are placed. The row and column from the centre
            // map through the union-find root to the merged cell.
            if (xs[0] <= cx && cx < xs[xs.Count - 1] && ys[0] <= cy && cy < ys[ys.Count - 1])
            {
                int index = cellOf[Find((Py.BisectRight(ys, cy) - 1) * cols + Py.BisectRight(xs, cx) - 1)];
                cells[index].WordIds.Add(w.Id);
                // A cell counts as filled once any of its words has text left after Py.Strip.
                // Words with empty text still count toward placed.
                filled[index] = filled[index] || Py.Strip(w.Text).Length > 0;
                placed++;
            }
        }
        if (placed < MinWords) return null;
        // A single-row grid is kept only when every cell is filled.
        if (rows == 1 && !filled.All(f => f)) return null;

        cells = cells.OrderBy(cell => cell.Row).ThenBy(cell => cell.Col).ToList();
        return new GridTable
        {
            Bbox = [xs[0], ys[0], xs[xs.Count - 1], ys[ys.Count - 1]],
            Xs = xs.ToList(),
            Ys = ys.ToList(),
            VirtualYs = ys.Where(IsVirtual).ToList(),
            RowCount = rows,
            ColCount = cols,
            Cells = cells,
        };
    }

    /// <summary>Horizontal segments joined where they lie on one line and touch or nearly touch.</summary>
    public static List<(double, double, double, double)> HorizontalRules(Evidence evidence)
    {
        var rules = new List<(double, double, double, double)>();
        // Segment tuples carry x start, y, x end and a fourth value. Sorting by rounded y, then x
        // start, then input order makes the joins below deterministic.
        var ordered = TableRaster.Segments(evidence, true)
            .Select((s, i) => (s, i))
            .OrderBy(e => Py.Round(e.s.Item2)).ThenBy(e => e.s.Item1).ThenBy(e => e.i)
            .Select(e => e.s);
        foreach (var segment in ordered)
        {
            // A segment joins a rule whose y is within 1 and whose x range touches or falls within
            // 3 of its own. The merged rule keeps the earlier rule's y and fourth value. For
            // example, (10, 50, 40) and (42, 50.4, 90) join into (10, 50, 90).
            int index = rules.FindIndex(r => Math.Abs(r.Item2 - segment.Item2) < 1 && segment.Item1 <= r.Item3 + 3 && segment.Item3 >= r.Item1 - 3);
            if (index >= 0)
            {
                var rule = rules[index];
                rules[index] = (Math.Min(rule.Item1, segment.Item1), rule.Item2, Math.Max(rule.Item3, segment.Item3), rule.Item4);
            }
            else rules.Add(segment);
        }
        return rules;
    }

    /// <summary>The rulings of each grid region: column and row lines clustered from its segments.</summary>
    public static List<Ruling> RegionRulings(Evidence evidence)
    {
        var horizontals = HorizontalRules(evidence);
        var verticals = TableRaster.Segments(evidence, false);
        var rulings = new List<Ruling>();
        foreach (var (x, y, w, h) in TableRaster.GridRegions(evidence))
        {
            // Vertical segment tuples carry x, top, a third value and bottom. A segment belongs to
            // the region when it lies within 2 of the region horizontally and overlaps more than
            // SpanCoverage of its height; horizontals are treated likewise.
            var vh = verticals.Where(s => x - 2 <= s.Item1 && s.Item1 <= x + w + 2 && Math.Min(s.Item4, y + h) - Math.Max(s.Item2, y) > h * SpanCoverage).ToList();
            var hh = horizontals.Where(s => y - 2 <= s.Item2 && s.Item2 <= y + h + 2 && Math.Min(s.Item3, x + w) - Math.Max(s.Item1, x) > w * SpanCoverage).ToList();
            var xs = Cluster(vh.Select(s => s.Item1), 2);
            var ys = Cluster(hh.Select(s => s.Item2), 2);
            // Regions with fewer than two column lines or two row lines are skipped.
            if (xs.Count < 2 || ys.Count < 2) continue;
            // Shorter segments are added when they reach across at least one band of the first
            // clustering. For example, a vertical running only between the second and third row
            // lines is included, and the positions are clustered again.
            var extraVertical = verticals.Where(s => x - 2 <= s.Item1 && s.Item1 <= x + w + 2 && !vh.Contains(s) && SpansBand(s.Item2, s.Item4, ys, 2)).ToList();
            var extraHorizontal = horizontals.Where(s => y - 2 <= s.Item2 && s.Item2 <= y + h + 2 && !hh.Contains(s) && SpansBand(s.Item1, s.Item3, xs, 2)).ToList();
            vh.AddRange(extraVertical);
            hh.AddRange(extraHorizontal);
            rulings.Add(new Ruling(x, y, w, h, Cluster(vh.Select(s => s.Item1), 2).ToArray(), Cluster(hh.Select(s => s.Item2), 2).ToArray()));
        }
        return rulings;
    }

    /// <summary>The grids of all ruled regions, in reading order.</summary>
    public static List<GridTable> RuledGrids(Evidence evidence, IReadOnlyList<TableUnit> ws)
    {
        var tables = new List<GridTable>();
        // Rulings are computed once and stored on the evidence, so later calls reuse them.
        foreach (var ruling in evidence.Rulings ??= RegionRulings(evidence))
        {
            double x = ruling.X, y = ruling.Y, w = ruling.W, h = ruling.H;
            var xs = ruling.Xs.ToList();
            var ys = ruling.Ys.ToList();
            var inside = CentredIn(ws, x, x + w, y, y + h);
            if (inside.Count > 0)
            {
                double height = Py.Median(inside.Select(m => m.Y1 - m.Y0).ToList());
                // Columns are merged first. Rows are then merged against the updated column range.
                xs = SingleRules(xs, inside, 0, height, evidence, (ys[0], ys[^1]), ys);
                ys = SingleRules(ys, inside, 1, height, evidence, (xs[0], xs[^1]), xs);
            }
            // A region is framed when it has at least three column lines and two row lines, and
            // its outermost lines lie within 4 of the region's edges.
            bool framed = xs.Count >= 3 && ys.Count >= 2 && Math.Abs(xs[0] - x) <= 4 && Math.Abs(xs[^1] - x - w) <= 4
                && Math.Abs(ys[0] - y) <= 4 && Math.Abs(ys[^1] - y - h) <= 4;
            if (xs.Count >= 2 && ys.Count >= 2)
            {
                xs = OuterBounds(xs, x, x + w, ws, 0, (ys[0], ys[^1]));
                ys = OuterBounds(ys, y, y + h, ws, 1, (xs[0], xs[^1]));
            }
            // Regions with fewer than three column lines are skipped. Unframed regions also need
            // at least four row lines.
            if (xs.Count < 3 || !(ys.Count >= 4 || framed && ys.Count >= 2)) continue;
            ys = CaptionBands(xs, ys, ws, evidence);
            var rows = TextRows(ys, xs, ws, evidence);
            // Text-derived rows are passed as virtual boundaries, so Assemble never merges across
            // them. Framed grids may have a single row.
            var table = Assemble(xs, ys.Concat(rows).OrderBy(v => v).ToList(), ws, evidence, rows, framed ? 1 : 2);
            if (table is not null) tables.Add(table);
        }
        // Sorting by top, then left, then detection order gives reading order.
        return tables.Select((t, i) => (t, i))
            .OrderBy(e => e.t.Bbox[1]).ThenBy(e => e.t.Bbox[0]).ThenBy(e => e.i)
            .Select(e => e.t).ToList();
    }

    /// <summary>Detect the ruled grids and judge each one.</summary>
    public static List<Candidate> Finish(Evidence evidence, IReadOnlyList<TableUnit> units)
    {
        var tables = RuledGrids(evidence, units);
        // The scene is built only when there is at least one table to judge.
        TableScene scene = tables.Count == 0 ? null : new TableScene(units);
        return tables.Select(t => new Candidate(t, TableAcceptance.Accept(t, scene, evidence))).ToList();
    }

    /// <summary>
    /// Only the first failed reason is checked against RescueReasons.
    /// </summary>
    static bool IsRescuable(Candidate candidate) =>
        candidate.Verdict.Failed.Count > 0 && RescueReasons.Contains(candidate.Verdict.Failed[0]);

    /// <summary>
    /// Boxes are [x0, y0, x1, y1]. Two 10×10 squares offset by 5 on both axes intersect over 25,
    /// which is below half of 100, so they do not overlap.
    /// </summary>
    static bool Overlaps(double[] a, double[] b)
    {
        double width = Math.Min(a[2], b[2]) - Math.Max(a[0], b[0]);
        double height = Math.Min(a[3], b[3]) - Math.Max(a[1], b[1]);
        double smaller = Math.Min((a[2] - a[0]) * (a[3] - a[1]), (b[2] - b[0]) * (b[3] - b[1]));
        return width > 0 && height > 0 && width * height >= RescueOverlap * smaller;
    }

    /// <summary>
    /// Replace candidates rejected for a rescuable reason by accepted tables found on the
    /// paper-level evidence, where those overlap them and no accepted table.
    /// </summary>
    public static List<Candidate> Rescue(GrayImage gray, double scale, IReadOnlyList<TableUnit> units, List<Candidate> detected)
    {
        var rescuable = Enumerable.Range(0, detected.Count).Where(i => IsRescuable(detected[i])).ToList();
        // With nothing rescuable, the input list is returned without building paper evidence.
        if (rescuable.Count == 0) return detected;
        var found = Finish(TableRaster.PaperEvidence(gray, scale, units), units);
        var result = detected.ToList();
        // Starts with the boxes of already accepted candidates. Each accepted replacement is
        // added, so later found tables overlapping it are skipped. Each found table replaces the
        // first rescuable candidate it overlaps, and only in the copied list.
        var taken = detected.Where(c => c.Verdict.Accepted).Select(c => c.Table.Bbox).ToList();
        foreach (var candidate in found)
        {
            if (!candidate.Verdict.Accepted || taken.Any(k => Overlaps(candidate.Table.Bbox, k))) continue;
            int index = rescuable.FirstOrDefault(i => IsRescuable(result[i]) && Overlaps(candidate.Table.Bbox, result[i].Table.Bbox), -1);
            if (index >= 0)
            {
                result[index] = candidate;
                taken.Add(candidate.Table.Bbox);
            }
        }
        return result;
    }

    /// <summary>A unit that carries no information: only dashes and placeholder marks.</summary>
    internal static bool IsMarker(string t) =>
        t.Length > 0 && t.EnumerateRunes().All(r =>
            Rune.GetUnicodeCategory(r) == UnicodeCategory.DashPunctuation || Placeholder.Contains(r.Value));

    /// <summary>Characters besides dashes that stand in for an empty cell.</summary>
    static readonly HashSet<int> Placeholder = [':', '.', '…', '·'];

    /// <summary>
    /// Verdict failure reasons that let Rescue replace a candidate.
    /// </summary>
    static readonly HashSet<string> RescueReasons = ["outer_frame_ruled", "closed_lattice"];

    /// <summary>
    /// Creates the set on first use of a key; a repeated value is stored once.
    /// </summary>
    internal static void AddTo(Dictionary<int, HashSet<int>> map, int key, int value)
    {
        if (!map.TryGetValue(key, out var set)) map[key] = set = [];
        set.Add(value);
    }
}
