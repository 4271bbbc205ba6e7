/*
 * Models a page's layout as a flow or line-based sequence of paragraphs, tables and figures, and
 * renders it as a JSON object tree that RecordJson serializes. RecordIndex maps each word of a
 * finished PageRecord by id to the word and its line, so layout paragraphs and table cells, which
 * hold only word ids, can be turned back into text. Chunks joins a paragraph's lines by their
 * break codes, and Runs splits a cell's words wherever the line changes.
 */
using System.Runtime.CompilerServices;

namespace FastOCR.DocumentExport;

public abstract record LayoutElement
{
    /// A recognized paragraph. Breaks[i] describes the boundary between lines i and i+1.
    public sealed record Paragraph(LayoutParagraph Value) : LayoutElement;
    public sealed record Table(int Index) : LayoutElement;
    public sealed record Figure(int Index) : LayoutElement;
}

public sealed record PageLayout(LayoutKind Kind, string Reason, List<LayoutElement> Elements)
{
    /// <summary>
    /// Keys use an ordinal sorted dictionary so output order does not depend on insertion order;
    /// any kind other than Flow is written as "lines", and an unrecognized element subtype throws.
    /// </summary>
    public object ToJson() => new SortedDictionary<string, object?>(StringComparer.Ordinal)
    {
        ["kind"] = Kind == LayoutKind.Flow ? "flow" : "lines",
        ["reason"] = Reason,
        ["elements"] = Elements.Select<LayoutElement, object>(element => element switch
        {
            LayoutElement.Paragraph p => PageRecord.Object(
                ("type", "paragraph"),
                ("rtl", p.Value.Rtl),
                ("breaks", p.Value.Breaks),
                ("lines", p.Value.Lines.Select(line => (object)line.Select(id => (object)id).ToList()).ToList())),
            LayoutElement.Table t => PageRecord.Object(("type", "table"), ("table", t.Index)),
            LayoutElement.Figure f => PageRecord.Object(("type", "figure"), ("figure", f.Index)),
            _ => throw new InvalidOperationException()
        }).ToList(),
    };
    public byte[] Serialized() => RecordJson.Serialize(ToJson());
}

/// Word text resolution over a finished record.
internal sealed class RecordIndex
{
    /// <summary>
    /// If a word id appears more than once in the record, the last occurrence wins here and in
    /// LineOfWord.
    /// </summary>
    public Dictionary<int, RecordWord> Words { get; } = [];
    public Dictionary<int, int> LineOfWord { get; } = [];
    public RecordIndex(PageRecord record)
    {
        Record = record;
        foreach (var line in record.Lines)
        {
            foreach (var w in line.Words)
            {
                Words[w.Id] = w;
                LineOfWord[w.Id] = line.Id;
            }
        }
    }
    public PageRecord Record { get; }
    /// <summary>
    /// Ids missing from the index are dropped silently, and each remaining word is sanitized before
    /// joining.
    /// </summary>
    public string Text(IEnumerable<int> ids) => ExportText.JoinWords(
        ids.Where(Words.ContainsKey).Select(id => ExportText.Sanitize(Words[id].Text)));

    /// Join per the line's recorded break: J continues, L starts a new chunk,
    /// anything else inserts a space unless whitespace already borders the join.
    public List<string> Chunks(LayoutParagraph paragraph)
    {
        List<string> chunks = [];
        string? open = null;
        for (int index = 0; index < paragraph.Lines.Count; index++)
        {
            string value = Text(paragraph.Lines[index]);
            if (value.Length == 0) continue;
            // The break before line index is Breaks[index - 1]. A missing entry defaults to 'S',
            // which takes the space branch. An empty line is skipped, but the next line still
            // reads its own preceding break.
            char join = index > 0 && index - 1 < paragraph.Breaks.Length ? paragraph.Breaks[index - 1] : 'S';
            if (open is not null)
            {
                if (join == 'J') open += value;
                else if (join == 'L') { chunks.Add(open); open = value; }
                else
                {
                    var tail = ExportText.Scalars(open);
                    var head = ExportText.Scalars(value);
                    // For example, open "foo " plus value "bar" gives "foo bar", and open "foo"
                    // plus "bar" also gives "foo bar".
                    bool sep = tail.Length != 0 && ExportText.IsWhitespace(tail[^1])
                        || head.Length != 0 && ExportText.IsWhitespace(head[0]);
                    open = open + (sep ? "" : " ") + value;
                }
            }
            else open = value;
        }
        if (open is not null) chunks.Add(open);
        return chunks;
    }

    /// A cell's words grouped into maximal same-line runs, joined inside each run.
    public List<string> Runs(TableCellRecord cell)
    {
        List<List<string>> runs = [];
        int? current = null;
        foreach (int id in cell.Words)
        {
            if (!Words.TryGetValue(id, out var word)) continue;
            int? line = LineOfWord.TryGetValue(id, out int value) ? value : null;
            if (current != line || runs.Count == 0) runs.Add([]);
            current = line;
            runs[^1].Add(ExportText.Sanitize(word.Text));
        }
        // Runs that join to an empty string are dropped.
        return runs.Select(ExportText.JoinWords).Where(run => run.Length > 0).ToList();
    }
}
