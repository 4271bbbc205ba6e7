/*
 * Turns one page's record and its layout into the Json the layout step reads, and joins many pages
 * into one document Json. Build walks the layout's elements in order. It gives each paragraph line
 * a running id and records, at the same position in a reference list, which element and line it
 * came from; tables and figures become box-only blocks. Document calls Build for each page and
 * skips the pages it rejects. It splices each accepted page's bytes and that page's regions into a
 * hand-written wrapper, and keeps the indices of the pages it accepted alongside their inputs.
 */
using FastOCR.DocumentExport;

namespace FastOCR.Layout;

/// <summary>What one layout Json contains: a line's Json index is its position here, so the
/// worker that returns this mapping never has to look a number up by scanning.</summary>
public static class LayoutPageInput
{
    public static PageInput? Build(PageRecord record, PageLayout layout)
    {
        // A missing, infinite or non-positive page size rejects the whole page, and Document then
        // leaves that page out.
        if (!double.IsFinite(record.Width) || !double.IsFinite(record.Height) || record.Width <= 0 || record.Height <= 0)
        {
            return null;
        }
        // Index over the record's words, built once and shared by every line built below.
        var index = new RecordIndex(record);
        var lines = new List<object>();
        var blocks = new List<object>();
        var refs = new List<LayoutLineRef>();
        // measured counts paragraphs that have at least one line, and rtl counts those among them
        // marked right to left; together they decide the page direction at the end.
        int measured = 0, rtl = 0;
        for (var i = 0; i < layout.Elements.Count; i++)
        {
            switch (layout.Elements[i])
            {
                case LayoutElement.Paragraph paragraph:
                    var block = new List<object>();
                    for (var line = 0; line < paragraph.Value.Lines.Count; line++)
                    {
                        // A line's id is its position in lines, and refs gets its entry at the
                        // same index: the third line overall has id 2, and refs[2] names its
                        // element and line.
                        block.Add(lines.Count);
                        lines.Add(Line(lines.Count, paragraph.Value.Lines[line], index));
                        refs.Add(new LayoutLineRef(i, line));
                    }

                    if (block.Count == 0)
                    {
                        // A paragraph with no lines adds no block and does not count toward the
                        // direction vote; continue moves on to the next element.
                        continue;
                    }

                    measured++;
                    if (paragraph.Value.Rtl)
                    {
                        rtl++;
                    }

                    // Paragraph blocks carry their element index as id and list the ids of the
                    // lines they own instead of a box.
                    blocks.Add(PageRecord.Object(("id", i), ("kind", "paragraph"), ("lines", block)));
                    break;
                case LayoutElement.Table table:
                    // A table or figure that points outside the record's lists, or at an invalid
                    // box, rejects the whole page rather than dropping only that block.
                    if (table.Index < 0 || table.Index >= record.Tables.Count || !PageRecord.IsValid(record.Tables[table.Index].Box))
                    {
                        return null;
                    }

                    blocks.Add(Block(i, "table", record.Tables[table.Index].Box));
                    break;
                case LayoutElement.Figure figure:
                    if (figure.Index < 0 || figure.Index >= record.Figures.Count || !PageRecord.IsValid(record.Figures[figure.Index].Box))
                    {
                        return null;
                    }

                    blocks.Add(Block(i, "figure", record.Figures[figure.Index].Box));
                    break;
            }
        }

        // The page is right to left only on a strict majority: 3 of 5 measured paragraphs gives 6
        // > 5, true, while 2 of 4 gives 4 > 4, false, and a page with no measured paragraphs is
        // left to right.
        return new PageInput(RecordJson.Serialize(PageRecord.Object(
            ("schema", "page/1"),
            ("page", record.Page),
            ("frame", PageRecord.Object(("width", record.Width), ("height", record.Height))),
            ("rtl", 2 * rtl > measured),
            ("lines", lines),
            ("blocks", blocks))), refs);
    }

    /// Joins every page into one document Json, in page order.
    /// A page is included exactly when Build accepts it, so these stay aligned with LayoutDocument.Pages.
    public static LayoutDocument Document(
        IReadOnlyList<PageRecord> records,
        IReadOnlyList<PageLayout> layouts,
        IReadOnlyList<byte[]?> regions)
    {
        // Every list is read by the same page index, so unequal lengths are refused before any
        // output is written.
        if (records.Count != layouts.Count || records.Count != regions.Count)
        {
            throw new ArgumentException("one layout and one regions entry per record");
        }

        // The wrapper is written by hand so each page's already serialized bytes can be copied in
        // without parsing them again.
        var joined = new MemoryStream();
        Write(joined, "{\"schema\":\"document/1\",\"pages\":[");
        var included = new List<int>();
        var pagesInput = new List<PageInput>();
        for (var page = 0; page < records.Count; page++)
        {
            var input = Build(records[page], layouts[page]);
            if (input is null)
            {
                continue;
            }

            // The comma check counts accepted pages rather than loop positions, so skipped pages
            // leave no stray commas.
            if (included.Count > 0)
            {
                Write(joined, ",");
            }

            Write(joined, $"{{\"page\":");
            // Drops the newline that ends Build's output, so the regions follow the page inside
            // the same wrapper object.
            joined.Write(input.Json, 0, input.Json.Length - 1);
            Write(joined, ",\"regions\":");
            // Regions the page cannot use are written as a Json null, so every page object has
            // both keys.
            joined.Write(UsableRegions(regions[page], layouts[page]) ?? "null"u8);
            Write(joined, "}");
            // included keeps the original page index of each accepted page, in step with
            // pagesInput.
            included.Add(page);
            pagesInput.Add(input);
        }

        // Closes the pages array, adds an empty options object and closes the root object.
        Write(joined, $"],\"options\":{{}}}}");
        return new LayoutDocument(joined.ToArray(), included, pagesInput);
    }

    private static void Write(Stream stream, string text) => stream.Write(System.Text.Encoding.UTF8.GetBytes(text));

    /// Returns the regions only when they are a regions/1 object and the page is neither
    /// vertical, upside down nor a lines fallback.
    private static byte[]? UsableRegions(byte[]? regions, PageLayout layout)
    {
        if (regions is null || layout.Reason is "vertical" or "upside_down" ||
            (layout.Kind == LayoutKind.Lines && layout.Reason == "fallback"))
        {
            return null;
        }

        try
        {
            // Bytes that are not valid Json end in the catch below; accepted bytes are returned as
            // they came, not re-serialized.
            using var document = System.Text.Json.JsonDocument.Parse(regions);
            return document.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                       && document.RootElement.TryGetProperty("schema", out var schema)
                       && schema.ValueKind == System.Text.Json.JsonValueKind.String
                   && schema.GetString() == "regions/1"
                ? regions
                : null;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Table and figure blocks carry a box and an always-empty lines list, so every block has the
    /// same keys as a paragraph block.
    /// </summary>
    private static object Block(int id, string kind, double[] box) => PageRecord.Object(
        ("id", id), ("kind", kind), ("box", Numbers(box)), ("lines", new List<object>()));

    private static List<object> Numbers(IEnumerable<double> values) => values.Select(v => (object)v).ToList();

    private static object Line(int id, IReadOnlyList<int> wordIds, RecordIndex index)
    {
        // Word ids missing from the index, or whose box is invalid, are left out of words and out
        // of the line box, but the text is still built from the full id list.
        var words = wordIds.Where(index.Words.ContainsKey).Select(wordId => index.Words[wordId])
            .Where(w => PageRecord.IsValid(w.Box)).ToList();
        var text = index.Text(wordIds);
        if (words.Count == 0)
        {
            // A line with no usable word keeps its text and gets a null box.
            return PageRecord.Object(("id", id), ("text", text), ("box", null), ("words", new List<object>()));
        }

        // The line box takes the smallest first two and the largest last two coordinates of its
        // words: [10,20,50,30] and [40,15,90,35] give [10,15,90,35].
        var box = words.Skip(1).Aggregate(words[0].Box, (union, word) => new[]
        {
            Math.Min(union[0], word.Box[0]), Math.Min(union[1], word.Box[1]),
            Math.Max(union[2], word.Box[2]), Math.Max(union[3], word.Box[3]),
        });
        return PageRecord.Object(
            ("id", id), ("text", text), ("box", Numbers(box)),
            ("words", words.Select(w => (object)PageRecord.Object(
                ("text", ExportText.Sanitize(w.Text)), ("box", Numbers(w.Box)))).ToList()));
    }
}
