namespace FastOCR.DocumentExport;

/// <summary>
/// One page of recognised text, as the exporter sees it: every word's box (in image pixels, top-left origin) and
/// text, in model reading order.
/// </summary>
sealed class LayoutPage(ExportLayout.Box[] boxes, string[] texts)
{
    public ExportLayout.Box[] Boxes { get; } = boxes;
    public string[] Texts { get; } = texts;
}

/// <summary>
/// A group of words on a page. The derived values below are fixed once the segment is built, so they are cached.
/// </summary>
sealed class Segment
{
    double? wordHeight, tallestWord;

    public Segment(int[] words, LayoutPage page)
    {
        Words = words;
        Page = page;
        // Words must hold at least one index, because the first box seeds the union.
        ExportLayout.Box rect = page.Boxes[words[0]];
        for (int i = 1; i < words.Length; i++)
        {
            rect = rect.Union(page.Boxes[words[i]]);
        }
        Rect = rect;
    }

    public int[] Words { get; }
    public LayoutPage Page { get; }
    public ExportLayout.Box Rect { get; }
    public int Key { get => Words[0]; }

    /// <summary>The typical text height: the median recognised word height.</summary>
    public double WordHeight =>
        wordHeight ??= ExportLayout.Median(Words.Select(w => Page.Boxes[w].Height).ToList());

    /// <summary>The tallest word in the group.</summary>
    public double TallestWord => tallestWord ??= Words.Max(w => Page.Boxes[w].Height);

    /// <summary>The group's words joined in reading order.</summary>
    public string Text => ExportText.JoinWords(Words.Select(w => Page.Texts[w]));

    /// <summary>
    /// Whether the next group continues this one's row: the two must overlap vertically by at least half the
    /// smaller one's height, and the horizontal gap between them (measured in the text's direction) must lie
    /// between -0.5 and 2.5 times the smaller word height.
    /// </summary>
    public bool ContinuesRow(Segment next)
    {
        double height = Math.Min(WordHeight, next.WordHeight);
        // Require a clear line overlap: a sliver of overlap would otherwise read as one continuing run.
        if (Math.Min(Rect.Y1, next.Rect.Y1) - Math.Max(Rect.Y0, next.Rect.Y0) <
            0.5 * Math.Min(Rect.Height, next.Rect.Height))
        {
            return false;
        }
        // Direction returning true is read as right-to-left text, so the gap runs from next's
        // right edge to this group's left edge; null or false both measure left to right.
        double gap = ExportText.Direction(Words.Select(w => Page.Texts[w])) == true
            ? Rect.X0 - next.Rect.X1
            : next.Rect.X0 - Rect.X1;
        // With a smaller word height of 20, gaps from -10 to 50 pixels continue the row, so slight
        // overlaps between boxes still count.
        return gap >= -0.5 * height && gap <= ExportLayout.RowGap * height;
    }

    /// <summary>
    /// The group's words sorted by their left edge, ties broken by word index.
    /// </summary>
    public int[] SortedByX()
    {
        ExportLayout.Box[] boxes = Page.Boxes;
        int[] sorted = Words.ToArray();
        // Breaking ties by index keeps the order deterministic for words sharing a left edge,
        // since Array.Sort is not stable.
        Array.Sort(sorted, (a, b) => boxes[a].X0 == boxes[b].X0 ? a.CompareTo(b) : boxes[a].X0.CompareTo(boxes[b].X0));
        return sorted;
    }

    /// <summary>
    /// Splits the group at the first gap between horizontally consecutive words that is at least
    /// <paramref name="minimumGap"/> wide and contains <paramref name="x"/>. Each word goes to the side its left
    /// edge lies on. Returns <c>null</c> when no such gap exists.
    /// </summary>
    public (Segment Left, Segment Right)? Split(double x, double minimumGap)
    {
        ExportLayout.Box[] boxes = Page.Boxes;
        int[] sorted = SortedByX();
        for (int i = 0; i + 1 < sorted.Length; i++)
        {
            // Only the first qualifying gap is used, so a split at x never cuts two different
            // gaps; words straddling x by their right edge still go by their left edge.
            int a = sorted[i], b = sorted[i + 1];
            if (boxes[b].X0 - boxes[a].X1 >= minimumGap && boxes[a].X1 <= x && x <= boxes[b].X0)
            {
                return (new(Words.Where(w => boxes[w].X0 < x).ToArray(), Page),
                    new(Words.Where(w => boxes[w].X0 >= x).ToArray(), Page));
            }
        }
        return null;
    }

    /// <summary>-1 when the other segments all start below this one's vertical middle, 1 when they all end above
    /// it, 0 otherwise.</summary>
    public int Edge(IReadOnlyList<Segment> others)
    {
        double half = Rect.Height / 2;
        // Others starting at or below this segment's middle give -1; an empty list also gives -1,
        // since All holds on no elements.
        if (others.All(o => o.Rect.Y0 >= Rect.Y1 - half))
        {
            return -1;
        }
        return others.All(o => o.Rect.Y1 <= Rect.Y0 + half) ? 1 : 0;
    }
}

/// <summary>
/// Which segments belong to one independent decision, keyed by each segment's first word.
/// </summary>
sealed class Contexts
{
    readonly Dictionary<int, int> map = [];
    int next = 1;

    public Contexts(IEnumerable<Segment> segments)
    {
        foreach (Segment segment in segments)
        {
            map[segment.Key] = 0;
        }
    }

    /// <summary>Puts the given groups into a new context of their own.</summary>
    public void Fresh(IEnumerable<Segment> group)
    {
        // Numbers start at 1, so 0 marks a segment in no fresh context, and Of also returns 0 for
        // keys never added.
        int number = next++;
        foreach (Segment segment in group)
        {
            // Later calls overwrite earlier ones, so a segment belongs only to its most recent
            // context.
            map[segment.Key] = number;
        }
    }

    public int Of(Segment segment) => map.GetValueOrDefault(segment.Key);
}
