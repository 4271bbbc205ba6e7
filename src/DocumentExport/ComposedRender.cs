using System.Globalization;
using System.Text;
using FastOCR.Layout;

namespace FastOCR.DocumentExport;

/// <summary>
/// Adapts a freshly recognized page to the reading reconstructor so the exports that honor the
/// reading order can be produced while recognition is still running. Whatever cannot be adapted
/// cleanly yields <c>null</c>, and the caller falls back to the geometric arrangement.
/// </summary>
internal static class ComposedRender
{
    /// <summary>True when the reconstructed page accounts for every mapped line and every kept block exactly once.</summary>
    public static bool Usable(PageRecord record, PageLayout layout, ComposedPage page)
    {
        // A fallback page or a line reference that does not land on a layout paragraph line
        // disqualifies the page before any counting, so the checks below can index the map safely.
        if (page.Fallback != null || Paragraphs(layout, page) == null)
        {
            return false;
        }

        // One counter per mapped line; an element naming a line twice, or two elements sharing
        // one, pushes a counter to 2 and fails the check further down.
        var counts = new int[page.LineMap.Count];
        // Layout indices of the table and figure blocks already claimed, so a block referenced by
        // two elements is refused.
        var consumed = new HashSet<int>();
        foreach (var element in page.Elements)
        {
            // Reading text claims its lines.
            IReadOnlyList<int>? lines = element switch
            {
                ComposedElement.Heading h => h.Lines,
                ComposedElement.Paragraph p => p.Lines,
                ComposedElement.Caption c => c.Lines,
                ComposedElement.Footnote f => f.Lines,
                ComposedElement.Picture p => p.Lines,
                ComposedElement.PageHeader h => h.Lines,
                ComposedElement.PageFooter f => f.Lines,
                ComposedElement.Formula f => f.ReplacesLines,
                _ => null,
            };
            if (lines != null)
            {
                foreach (var line in lines)
                {
                    // An out-of-range line id would otherwise throw on the counter array; it is
                    // treated as an unusable page instead.
                    if (line < 0 || line >= counts.Length)
                    {
                        return false;
                    }
                    counts[line]++;
                }
                continue;
            }

            // Blocks go through the exports' own table and picture paths. The record must hold a
            // recognition for the block itself, and each block belongs to exactly one element.
            switch (element)
            {
                case ComposedElement.Table t:
                    // The block must be a table in the layout and its index must fall inside the
                    // record's tables, or the export could not find the grid to draw.
                    if (BlockOf(layout, t.Block) is not LayoutElement.Table table
                        || table.Index >= record.Tables.Count
                        || !consumed.Add(t.Block))
                    {
                        return false;
                    }
                    continue;
                case ComposedElement.Figure f:
                    if (BlockOf(layout, f.Block) is not LayoutElement.Figure figure
                        || figure.Index >= record.Figures.Count
                        || !consumed.Add(f.Block))
                    {
                        return false;
                    }
                    continue;
            }
        }

        // Text lines appear once each.
        if (counts.Any(count => count != 1))
        {
            return false;
        }

        // Every block the record holds a recognition for must be reconstructed somewhere;
        // otherwise it would silently vanish from the export.
        for (int i = 0; i < layout.Elements.Count; i++)
        {
            // Only blocks the record actually recognized count as kept; a table or figure whose
            // index lies past the record's lists is allowed to go unreconstructed.
            bool kept = layout.Elements[i] is LayoutElement.Table t && t.Index < record.Tables.Count
                || layout.Elements[i] is LayoutElement.Figure f && f.Index < record.Figures.Count;
            if (kept && !consumed.Contains(i))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Export items in reading order. <c>null</c> when the page is not usable; the caller then
    /// takes the geometric path, which keeps every visible piece of content.
    /// </summary>
    public static List<ComposedItem>? Items(
        PageRecord record, PageLayout layout, ComposedPage page, ComposedAssets assets)
    {
        if (!Usable(record, layout, page))
        {
            return null;
        }
        // Usable has already proved this resolves, but the list itself is needed here to look up
        // line words.
        var paragraphs = Paragraphs(layout, page);
        if (paragraphs == null)
        {
            return null;
        }
        var index = new RecordIndex(record);

        // Every mapped line resolves once, whatever mix of reading text and cell lines uses it.
        var texts = page.LineMap
            .Select((reference, position) => index.Text(paragraphs[position].Lines[reference.Line]))
            .ToList();

        // Paragraphs of a flowing page are marked as such.
        bool flowing = layout.Kind == LayoutKind.Flow;
        // An element with no lines yields an empty string rather than reaching the static Join,
        // which reads the first id unconditionally.
        string Join(IReadOnlyList<int> ids) => ids.Count == 0 ? "" : ComposedRender.Join(ids, texts, page.LineMap, paragraphs);
        var items = new List<ComposedItem>();
        foreach (var element in page.Elements)
        {
            switch (element)
            {
                case ComposedElement.Heading h:
                    // Only level 1 stays 1; every other level, including 0 or 3, becomes a level 2
                    // heading.
                    items.Add(new ComposedItem.Heading(h.Level == 1 ? 1 : 2, Join(h.Lines)));
                    break;
                case ComposedElement.Paragraph p:
                    items.Add(new ComposedItem.Paragraph(Join(p.Lines), flowing));
                    break;
                case ComposedElement.Caption c:
                    items.Add(new ComposedItem.Caption(Join(c.Lines)));
                    break;
                case ComposedElement.Footnote f:
                    items.Add(new ComposedItem.Footnote(Join(f.Lines)));
                    break;
                case ComposedElement.PageHeader h:
                    items.Add(new ComposedItem.Furniture(true, h.RepeatGroup, Join(h.Lines)));
                    break;
                case ComposedElement.PageFooter f:
                    items.Add(new ComposedItem.Furniture(false, f.RepeatGroup, Join(f.Lines)));
                    break;
                case ComposedElement.Picture p:
                {
                    // The picture first, only when the picture actually exists; its captured
                    // lines follow as plain paragraphs either way, so no content is lost.
                    var pictured = assets.Image(p.Asset);
                    if (pictured != null)
                    {
                        // The page number is one-based here, while page.Page counts from zero.
                        items.Add(new ComposedItem.Image(pictured, page.Page + 1, "Picture"));
                    }
                    // Picture lines are emitted one paragraph per line, not joined, whether or not
                    // the image was found.
                    items.AddRange(p.Lines.Select(id => (ComposedItem)new ComposedItem.Paragraph(texts[id], flowing)));
                    break;
                }
                case ComposedElement.Formula f:
                {
                    // The image reproduces what its own lines carried, so when it is present the
                    // lines are not also emitted. A formula without its picture keeps those lines
                    // as text.
                    var pictured = assets.Image(f.Asset);
                    if (pictured != null)
                    {
                        items.Add(new ComposedItem.Image(pictured, page.Page + 1, "Formula"));
                    }
                    else
                    {
                        items.AddRange(f.ReplacesLines.Select(
                            id => (ComposedItem)new ComposedItem.Paragraph(texts[id], flowing)));
                    }
                    break;
                }
                // The block was validated by Usable, so the guard always matches; without it the
                // pattern could not bind the layout table.
                case ComposedElement.Table t when BlockOf(layout, t.Block) is LayoutElement.Table cellGrid:
                    items.Add(new ComposedItem.Table(cellGrid.Index));
                    break;
                case ComposedElement.Figure f when BlockOf(layout, f.Block) is LayoutElement.Figure pictures:
                    items.Add(new ComposedItem.Figure(pictures.Index));
                    break;
            }
        }
        return items;
    }

    /// <summary>
    /// The page's layout element for a reference, or null when the reference does not name one.
    /// </summary>
    private static LayoutElement? BlockOf(PageLayout layout, int block)
        => block < 0 || block >= layout.Elements.Count ? null : layout.Elements[block];

    /// <summary>
    /// One layout paragraph per mapped line, or null when any reference does not resolve.
    /// </summary>
    private static List<LayoutParagraph>? Paragraphs(PageLayout layout, ComposedPage page)
    {
        var paragraphs = new List<LayoutParagraph>();
        foreach (var reference in page.LineMap)
        {
            if (BlockOf(layout, reference.Element) is not LayoutElement.Paragraph paragraph
                || reference.Line < 0 || reference.Line >= paragraph.Value.Lines.Count)
            {
                return null;
            }
            paragraphs.Add(paragraph.Value);
        }
        return paragraphs;
    }

    /// <summary>
    /// Joins the lines of one element. Neighbouring lines of the same paragraph use the break the
    /// paragraph recorded after the first of them; other lines join tightly or with a space.
    /// </summary>
    private static string Join(
        IReadOnlyList<int> ids, List<string> texts, IReadOnlyList<LayoutLineRef> lineMap, List<LayoutParagraph> paragraphs)
    {
        // Callers pass at least one id; an empty list would fail on this index.
        var result = new StringBuilder(texts[ids[0]]);
        for (int i = 1; i < ids.Count; i++)
        {
            int previous = ids[i - 1];
            int current = ids[i];
            char join;
            // Only consecutive ids from the same layout element use the paragraph's recorded
            // break; a gap or element change falls back to the tight-or-space rule.
            if (current == previous + 1
                && lineMap[previous].Element == lineMap[current].Element)
            {
                var breaks = paragraphs[previous].Breaks;
                int line = lineMap[previous].Line;
                // A missing break entry counts as a space; a paragraph break 'P' inside one
                // element is softened to a line break 'L', since the element stays one item.
                join = line < breaks.Length ? breaks[line] : 'S';
                if (join == 'P')
                {
                    join = 'L';
                }
            }
            else
            {
                join = ExportText.TightJoin(texts[previous], texts[current]) ? 'J' : 'S';
            }
            switch (join)
            {
                case 'J':
                    result.Append(texts[current]);
                    break;
                case 'L':
                    result.Append('\n').Append(texts[current]);
                    break;
                default:
                    // No space is added when either side already meets whitespace, so "a " + "b"
                    // stays "a b" rather than "a  b".
                    var existing = ExportText.Scalars(result.ToString());
                    var next = ExportText.Scalars(texts[current]);
                    var left = existing.Length > 0 && ExportText.IsWhitespace(existing[^1]);
                    var right = next.Length > 0 && ExportText.IsWhitespace(next[0]);
                    result.Append(left || right ? "" : " ").Append(texts[current]);
                    break;
            }
        }
        return result.ToString();
    }

    /// <summary>The text parts for the PDF writer's reading-order placement.</summary>
    /// <param name="writtenGroups">
    /// Repeat groups already written into a page's running header or footer. Only a (side, group)
    /// pair already written once is dropped.
    /// </param>
    public static (string Body, string? Header, string? Footer)? Reference(
        PageRecord record, PageLayout layout, ComposedPage page, ComposedAssets assets,
        HashSet<string> writtenGroups)
    {
        if (!Usable(record, layout, page))
        {
            return null;
        }
        var paragraphs = Paragraphs(layout, page);
        if (paragraphs == null)
        {
            return null;
        }
        var index = new RecordIndex(record);

        // Words keep reading order; each is sanitized and stripped of whitespace.
        string Line(int id)
        {
            var reference = page.LineMap[id];
            // Words absent from the record index are skipped instead of failing, and whitespace is
            // removed, so the PDF text layer holds words run together.
            return string.Concat(paragraphs[id].Lines[reference.Line]
                .Where(index.Words.ContainsKey)
                .Select(wordId => ExportText.WithoutWhitespace(ExportText.Sanitize(index.Words[wordId].Text))));
        }
        string Text(IEnumerable<int> ids) => string.Concat(ids.Select(Line));

        var body = new StringBuilder();
        var header = new StringBuilder();
        var footer = new StringBuilder();

        // Writes one repeated band at most once per (side, group) across the whole batch. A band
        // whose text is empty writes nothing and leaves its group free.
        void Furniture(bool isHeader, IReadOnlyList<int> lines, int group)
        {
            var text = Text(lines);
            if (text.Length == 0)
            {
                return;
            }
            // The key joins side and group, so "h3" and "f3" are tracked separately; only the
            // first band of a pair across the batch is written, later repeats are dropped.
            if (writtenGroups.Add((isHeader ? "h" : "f") + group.ToString(CultureInfo.InvariantCulture)))
            {
                (isHeader ? header : footer).Append(text);
            }
        }

        foreach (var element in page.Elements)
        {
            switch (element)
            {
                case ComposedElement.Heading h:
                    body.Append(Text(h.Lines));
                    break;
                case ComposedElement.Paragraph p:
                    body.Append(Text(p.Lines));
                    break;
                case ComposedElement.Caption c:
                    body.Append(Text(c.Lines));
                    break;
                case ComposedElement.Footnote f:
                    body.Append(Text(f.Lines));
                    break;
                case ComposedElement.Picture p:
                    body.Append(Text(p.Lines));
                    break;
                // A formula whose image exists contributes no body text, matching Items, where the
                // image replaces the lines.
                case ComposedElement.Formula f when assets.Image(f.Asset) == null:
                    body.Append(Text(f.ReplacesLines));
                    break;
                case ComposedElement.PageHeader h:
                    Furniture(true, h.Lines, h.RepeatGroup);
                    break;
                case ComposedElement.PageFooter f:
                    Furniture(false, f.Lines, f.RepeatGroup);
                    break;
                case ComposedElement.Table t when BlockOf(layout, t.Block) is LayoutElement.Table cellGrid:
                    // Cells are written row by row, then column by column, regardless of the order
                    // the record stores them in.
                    foreach (var cell in record.Tables[cellGrid.Index].Cells.OrderBy(c => c.R).ThenBy(c => c.C))
                    {
                        foreach (var wordId in cell.Words.Where(index.Words.ContainsKey))
                        {
                            body.Append(ExportText.WithoutWhitespace(ExportText.Sanitize(index.Words[wordId].Text)));
                        }
                    }
                    break;
            }
        }

        // Header and footer are always non-null strings here, empty when no band was written.
        return (body.ToString(), header.ToString(), footer.ToString());
    }
}
