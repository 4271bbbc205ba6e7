using System.Text.RegularExpressions;

namespace FastOCR.DocumentExport;

/// Turns a page's recognised words, tables and figures into the elements the writers emit,
/// in reading order.
public static class ExportLayout
{
    /// Share of lines set beside others from which a page is written line by line as a form.
    internal const double BesideShare = 0.4;
    /// Columns needed before a table leaves its flow.
    internal const double BesideRatio = 2.0;
    /// Share of the words that blocks of three lines or more must hold, else the page is written as fragments.
    internal const double LittleBodyShare = 0.35;
    /// Longest line that can head a section, in words.
    internal const int RunningMaxWords = 8;
    /// Band from a page edge in which a paragraph is a running head or foliation.
    internal const double EdgeBand = 0.07;
    /// Longest folio, in characters.
    internal const int FolioMaxChars = 8;
    /// Largest gap between rows of one paragraph, in body heights.
    internal const double Gap = 1.5;
    /// Largest column overlap still counted as two columns, in body heights.
    internal const double Sliver = 2.0;
    /// Largest indent before the first line, in body heights.
    internal const double Indent = 0.8;
    /// Largest indent counted as a turned sentence, in body heights.
    internal const double SentenceIndent = 0.5;
    /// Rows the asides must run over to become a figure.
    internal const double RowGap = 2.5;
    /// Shortest full line, in body heights.
    internal const double ShortLine = 0.8;
    /// Smallest heading, in body heights.
    internal const double HeadingSize = 1.25;
    /// Largest footnote or caption, in body heights.
    internal const double FootnoteSize = 0.92;
    /// Largest gap between title lines, in body heights.
    internal const double TitleLine = 0.6;
    /// Share of centred ends shorter than full width that mark verse.
    internal const double VerseShare = 0.6;
    /// Ends whose leftmost points may differ while still reading as verse, in body heights.
    internal const double VerseLine = 0.7;
    internal const double HalfGap = 0.9;
    /// Width of the middle a split must miss, as a share of the column.
    internal const double HalfMiddle = 0.15;

    private static readonly Regex AssetPath = new(
        @"^assets/page-[0-9]{4,}-figure-[0-9]+\.png" + RegexText.EndOfLine,
        RegexOptions.CultureInvariant);

    public static PageLayout Layout(PageRecord record)
    {
        // Cancellation passes through; any other failure in structuring drops to the line-by-line
        // fallback.
        try
        {
            var layout = Compute(record);
            // The layout is kept only if every word is owned exactly once; anything else is
            // written line by line instead.
            if (layout is not null && OwnershipHolds(record, layout))
                return layout;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A page that cannot be structured still has to come out as its text.
        }
        return Fallback(record);
    }

    /// The page as a column of lines: no structure to find, so none is.
    public static PageLayout Fallback(PageRecord record)
    {
        var rtl = false;
        var elements = new List<LayoutElement>();
        foreach (var line in record.Lines)
        {
            if (line.Words.Count == 0)
                continue;
            // A line with no readable letters keeps the direction of the line before it, starting
            // left to right.
            rtl = ExportText.Direction(line.Words.Select(w => w.Text)) ?? rtl;
            elements.Add(new LayoutElement.Paragraph(new LayoutParagraph(
                [line.Words.Select(w => w.Id).ToList()], "", rtl)));
        }
        return new PageLayout(LayoutKind.Lines, "fallback", elements);
    }

    /// Paragraphs and tables carry every word exactly once, every table index places
    /// exactly once, every figure index is in range.
    public static bool OwnershipHolds(PageRecord record, PageLayout layout)
    {
        var counts = new Dictionary<int, int>();
        var placed = new HashSet<int>();
        foreach (var element in layout.Elements)
        {
            switch (element)
            {
                case LayoutElement.Paragraph paragraph:
                    foreach (var id in paragraph.Value.Lines.SelectMany(line => line))
                        Count(id);
                    break;
                case LayoutElement.Table tableRef:
                    // A failed Add means the same table is placed twice.
                    if (tableRef.Index < 0 || tableRef.Index >= record.Tables.Count || !placed.Add(tableRef.Index))
                        return false;
                    foreach (var id in record.Tables[tableRef.Index].Cells.SelectMany(cell => cell.Words))
                        Count(id);
                    break;
                case LayoutElement.Figure fig:
                    // Figures are only range-checked; one may be placed more than once.
                    if (fig.Index < 0 || fig.Index >= record.Figures.Count)
                        return false;
                    break;
            }
        }
        var expected = record.AllWords.Select(w => w.Id).ToHashSet();
        // Equal counts with every key expected means no word is missing or foreign, and a value of
        // 1 rules out duplicates.
        return counts.Count == expected.Count && counts.All(pair => expected.Contains(pair.Key) && pair.Value == 1);

        void Count(int id) => counts[id] = counts.GetValueOrDefault(id) + 1;
    }

    /// Whether a figure is something a document can draw.
    public static bool IsUsable(FigureRecord figure) =>
        PageRecord.IsValid(figure.Box)
        && figure.PixelWidth > 0 && figure.PixelHeight > 0
        && figure.PixelWidth <= 100000 && figure.PixelHeight <= 100000
        && IsAssetPath(figure.Asset);

    public static bool IsAssetPath(string path) => AssetPath.IsMatch(path);

    // ----- the structure that is found -----

    /// A table or figure with the box it occupies and its place among the page's tables and figures.
    private sealed record Region(Box Box, LayoutElement Element, int Order);

    /// One element in the page's vertical order, with the boxes that decide where it falls:
    /// whether the text overlaps it, and whether it reaches down past it.
    private sealed record Item(LayoutElement Element, Box? First, Box? Union);

    /// Coordinates taken apart into what they mean.
    internal readonly record struct Box(double X0, double Y0, double X1, double Y1)
    {
        /// <summary>
        /// The array must hold at least four values, in the order X0, Y0, X1, Y1.
        /// </summary>
        public Box(double[] values) : this(values[0], values[1], values[2], values[3]) { }
        public double Width => X1 - X0;
        public double Height => Y1 - Y0;
        public double MidX => (X0 + X1) / 2;
        public double MidY => (Y0 + Y1) / 2;

        public Box Union(Box other) => new(
            Math.Min(X0, other.X0), Math.Min(Y0, other.Y0),
            Math.Max(X1, other.X1), Math.Max(Y1, other.Y1));

        /// <summary>
        /// Boxes that only touch at an edge do not overlap.
        /// </summary>
        public bool OverlapsHorizontally(Box other) => Math.Min(X1, other.X1) > Math.Max(X0, other.X0);
    }

    // ----- found structure -----

    private static PageLayout? Compute(PageRecord record)
    {
        var words = record.AllWords.ToList();
        var index = new Dictionary<int, int>();
        for (var k = 0; k < words.Count; k++)
        {
            // A word with an unusable box or a repeated id leaves no safe structure, so null sends
            // the page to the fallback.
            if (!PageRecord.IsValid(words[k].Box) || !index.TryAdd(words[k].Id, k))
                return null;
        }
        var owned = new HashSet<int>();
        foreach (var table in record.Tables)
        {
            if (!IsValid(table, index))
                return null;
            foreach (var id in table.Cells.SelectMany(cell => cell.Words))
                owned.Add(index[id]);
        }
        var regions = Regions(record);
        var page = new LayoutPage(words.Select(w => new Box(w.Box)).ToArray(), words.Select(w => w.Text).ToArray());

        // One segment per document line for what the tables do not own.
        var segments = new List<Segment>();
        var at = 0;
        foreach (var line in record.Lines)
        {
            // Word positions advance by each line's word count, so they match the positions in
            // index only while AllWords runs line by line in the same order as Lines.
            var ws = Enumerable.Range(at, line.Words.Count).Where(i => !owned.Contains(i)).ToList();
            at += line.Words.Count;
            if (ws.Count > 0) segments.Add(new Segment(ws.ToArray(), page));
        }
        if (segments.Count == 0)
            return new PageLayout(regions.Count == 0 ? LayoutKind.Empty : LayoutKind.Lines, "empty", Place(regions, []));
        // Segments under three characters say little about orientation and are left out of the
        // vote.
        var readable = segments.Where(s => s.Words.Sum(w => ExportText.Scalars(page.Texts[w]).Length) >= 3).ToList();
        // The page is vertical when at least half the readable segments are more than 1.5 times as
        // tall as wide, e.g. 2 of 4.
        if (readable.Count > 0 && 2 * readable.Count(s => s.Rect.Height > Gap * s.Rect.Width) >= readable.Count)
            return Final(LayoutKind.Lines, "vertical", segments);
        if (UpsideDown(segments))
            return Final(LayoutKind.Lines, "upside_down", segments);

        var contexts = new Contexts(segments);
        // Segments are nonempty here, so the median never sees an empty list.
        var lines = RowsJoined(new ReadingOrder(Median(segments.Select(s => s.Rect.Height).ToList()), contexts).Order(segments).Ordered, contexts);
        var measures = new Measures(lines, lines.Select(contexts.Of).ToList(), page, record.Height);
        if (measures.BesideShare() >= BesideShare)
            return Final(LayoutKind.Lines, "form", lines);
        var breaks = measures.Breaks();
        var blocks = new List<(int Start, int End)>();
        var s0 = 0;
        for (var j = 0; j < lines.Count; j++)
        {
            // A 'P' break closes the block after line j, and the last line always closes the final
            // block.
            if (j == lines.Count - 1 || breaks[j] == 'P')
            {
                blocks.Add((s0, j + 1));
                s0 = j + 1;
            }
        }
        // The cloned array leaves breaks unchanged for other blocks, while verse blocks turn every
        // break inside them into a line break.
        var joined = (char[])breaks.Clone();
        foreach (var (start, end) in blocks)
        {
            if (end - start <= 1 || !measures.IsVerse(start, end)) continue;
            for (var j = start; j < end - 1; j++)
                joined[j] = 'L';
        }
        // With 100 words of which 30 sit in blocks of three lines or more, 30 < 0.35 × 100 and the
        // page is written as fragments.
        var big = blocks.Where(s => s.End - s.Start >= 3).Sum(s => Enumerable.Range(s.Start, s.End - s.Start).Sum(i => lines[i].Words.Length));
        var allWords = lines.Sum(s => s.Words.Length);
        if (big < LittleBodyShare * allWords)
            return Final(LayoutKind.Lines, "fragments", lines);

        // Direction threads from block to block the way the reading goes, so an item that
        // holds no readable letters keeps the direction it continues in.
        var rtl = false;
        var items = new List<Item>();
        foreach (var (start, end) in blocks)
        {
            // A block with no readable letters takes the direction of the block before it.
            var direction = ExportText.Direction(Enumerable.Range(start, end - start).SelectMany(i => lines[i].Words.Select(w => page.Texts[w]))) ?? rtl;
            rtl = direction;
            items.Add(new Item(new LayoutElement.Paragraph(new LayoutParagraph(
                Enumerable.Range(start, end - start).Select(i => lines[i].Words.Select(w => words[w].Id).ToList()).ToList(),
                new string(joined, start, end - start - 1),
                direction)),
                lines[start].Rect,
                Enumerable.Range(start, end - start).Select(i => lines[i].Rect).Aggregate((first, union) => first.Union(union))));
        }
        return new PageLayout(LayoutKind.Flow, "", Place(regions, items));

        // One reading order runs across, from the top: every segment is one plain paragraph.
        PageLayout Final(LayoutKind kind, string reason, List<Segment> ordered) =>
            new(kind, reason, Place(regions, Paragraphs(ordered, page, words)));
    }

    /// Joins each segment to the one before it when both share a context and it continues
    /// that row; the reading order is kept.
    private static List<Segment> RowsJoined(List<Segment> ordered, Contexts contexts)
    {
        var joined = new List<Segment>();
        foreach (var segment in ordered)
        {
            // Only neighbours in reading order that share a context are joined, so the reading
            // order never changes.
            if (joined.Count > 0 && contexts.Of(joined[^1]) == contexts.Of(segment) && joined[^1].ContinuesRow(segment))
                joined[^1] = new Segment([.. joined[^1].Words, .. segment.Words], segment.Page);
            else
                joined.Add(segment);
        }
        return joined;
    }

    private static List<Item> Paragraphs(List<Segment> ordered, LayoutPage page, List<RecordWord> words)
    {
        var rtl = false;
        var items = new List<Item>();
        foreach (var segment in ordered)
        {
            // A segment with no readable letters keeps the previous segment's direction.
            var direction = ExportText.Direction(segment.Words.Select(w => page.Texts[w])) ?? rtl;
            rtl = direction;
            items.Add(new Item(new LayoutElement.Paragraph(new LayoutParagraph(
                [[.. segment.Words.Select(w => words[w].Id)]], "", direction)), segment.Rect, segment.Rect));
        }
        return items;
    }

    private static List<Region> Regions(PageRecord record)
    {
        var regions = new List<Region>();
        for (var k = 0; k < record.Tables.Count; k++)
            regions.Add(new Region(new Box(record.Tables[k].Box), new LayoutElement.Table(k), k));
        for (var k = 0; k < record.Figures.Count; k++)
        {
            if (!IsUsable(record.Figures[k])) continue;
            // Figure orders start after the tables, so the two never share an Order.
            regions.Add(new Region(new Box(record.Figures[k].Box), new LayoutElement.Figure(k), record.Tables.Count + k));
        }
        // Ties in position fall back to Order, which puts tables before figures and keeps their
        // own order.
        return regions.OrderBy(r => r.Box.Y0).ThenBy(r => r.Box.X0).ThenBy(r => r.Order).ToList();
    }

    /// Each region goes before the first paragraph whose first line starts at or below its
    /// middle and overlaps it horizontally; failing that, after the last paragraph that
    /// overlaps it horizontally and ends no lower than it, past any regions already placed
    /// there; failing that, at the end.
    private static List<LayoutElement> Place(List<Region> regions, List<Item> text)
    {
        var items = new List<Item>(text);
        foreach (var (box, element, _) in regions)
        {
            var item = new Item(element, null, null);
            // A region whose middle is at y 300 goes before the first paragraph whose first line
            // starts at 300 or lower and shares some width with it.
            var above = items.FindIndex(item => item.First is { } first && first.Y0 >= box.MidY && first.OverlapsHorizontally(box));
            if (above >= 0)
            {
                items.Insert(above, item);
                continue;
            }
            var last = items.FindLastIndex(item => item.Union is { } union && union.OverlapsHorizontally(box) && union.Y1 <= box.Y1);
            if (last < 0)
            {
                items.Add(item);
                continue;
            }
            var at = last + 1;
            // Entries without a Union are regions placed earlier, so a new region goes after them
            // and keeps page order.
            while (at < items.Count && items[at].Union is null)
                at++;
            items.Insert(at, item);
        }
        return [.. items.Select(item => item.Element)];
    }

    /// No structure is written from geometry that points outside the page or is not a grid.
    private static bool IsValid(TableRecord table, Dictionary<int, int> wordIds)
    {
        long rows = table.Rows, cols = table.Cols;
        // Rows and columns are held as long so that rows × cols and the later index arithmetic
        // cannot overflow int before the limits are checked.
        if (!PageRecord.IsValid(table.Box) || rows < 1 || cols < 1 || rows > 10_000 || cols > 1_000 || rows * cols > 250_000
            || table.Widths.Count != cols || table.Widths.Any(w => w < 0))
            return false;
        var occupied = new bool[rows * cols];
        foreach (var cell in table.Cells)
        {
            // Spans are summed as long so that a huge Rs or Cs cannot wrap past the bounds check.
            if (cell.R < 0 || cell.C < 0 || cell.Rs < 1 || cell.Cs < 1 || cell.R + (long)cell.Rs > rows || cell.C + (long)cell.Cs > cols
                || !cell.Words.All(wordIds.ContainsKey))
                return false;
            for (var r = cell.R; r < cell.R + cell.Rs; r++)
            {
                for (var c = cell.C; c < cell.C + cell.Cs; c++)
                {
                    // A slot already taken means two cells overlap, so the table is not a grid.
                    if (occupied[(long)r * cols + c])
                        return false;
                    occupied[(long)r * cols + c] = true;
                }
            }
        }
        // Every slot must be covered, so a table with a hole is rejected.
        return !occupied.Contains(false);
    }

    internal static double Median(List<double> values)
    {
        var sorted = values.ToArray();
        Array.Sort(sorted);
        var mid = sorted.Length / 2;
        // An even count averages the middle pair, e.g. [1, 2, 3, 4] gives 2.5; an empty list
        // throws.
        return sorted.Length % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2;
    }

    private static bool UpsideDown(List<Segment> segments)
    {
        int up = 0, down = 0;
        for (var k = 0; k + 1 < segments.Count; k++)
        {
            var here = segments[k].Rect;
            var below = segments[k + 1].Rect;
            if (!here.OverlapsHorizontally(below)) continue;
            // The next overlapping segment counts as down when it starts below the middle of this
            // one, and as up when it ends above that middle.
            if (below.Y0 >= here.Y1 - here.Height / 2) down++;
            else if (below.Y1 <= here.Y0 + here.Height / 2) up++;
        }
        // Ties read as upright.
        return up > down;
    }
}
