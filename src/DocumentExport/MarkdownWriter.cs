using System.Globalization;
using System.IO.Compression;
using System.Text;
using FastOCR.Layout;

namespace FastOCR.DocumentExport;

/// <summary>
/// Writes pages as Markdown in exactly the grammar <see cref="ExportGuard"/> reads back: a page
/// marker per page, escaped prose, tables as plain HTML rows, and picture lines pointing into
/// <c>assets/</c>.
/// </summary>
internal sealed class MarkdownWriter
{
    private readonly List<string> blocks = [];
    private readonly List<string> pictures = [];
    private readonly List<ComposedImage> regionAssets = [];

    /// <summary>The text the document must read back as.</summary>
    public ExportReference Reference { get; } = new();

    /// <summary>Pages written from their composed reading order.</summary>
    public int ComposedPages { get; private set; }

    /// <summary>The document, UTF-8 text ending in one line break.</summary>
    public string Markdown => blocks.Count == 0 ? "" : string.Join("\n\n", blocks) + "\n";

    /// <summary>Figure assets the document links, relative to the export directory, each once.</summary>
    public IReadOnlyCollection<string> Pictures => pictures;

    /// <summary>Composed region images the document links, each once.</summary>
    public IReadOnlyCollection<ComposedImage> RegionAssets => regionAssets;

    /// <summary>
    /// Adds one page: its composed items when the page composes (page furniture is left out),
    /// else the layout's paragraphs, tables and figures.
    /// </summary>
    public void Append(PageRecord record, PageLayout layout, ComposedPage? composed = null,
        ComposedAssets? assets = null)
    {
        Reference.Add(record, layout, composed, assets);
        blocks.Add(string.Create(CultureInfo.InvariantCulture, $"<!-- page {record.Page + 1} -->"));

        var index = new RecordIndex(record);
        if (composed is not null
            && ComposedRender.Items(record, layout, composed, assets ?? ComposedAssets.None) is { } items)
        {
            ComposedPages++;
            foreach (var item in items)
            {
                switch (item)
                {
                    case ComposedItem.Heading heading:
                        var title = Escape(string.Join(' ', heading.Text.Split('\n').Select(line => line.Trim())));
                        if (title.Length > 0) blocks.Add((heading.Level == 1 ? "# " : "## ") + title);
                        break;
                    case ComposedItem.Paragraph paragraph:
                        Prose(paragraph.Text.Split('\n'), "");
                        break;
                    case ComposedItem.Caption caption:
                        Prose(caption.Text.Split('\n'), "*");
                        break;
                    case ComposedItem.Footnote footnote:
                        Prose(footnote.Text.Split('\n'), "*");
                        break;
                    case ComposedItem.Image image:
                        if (regionAssets.All(asset => asset.Name != image.Value.Name)) regionAssets.Add(image.Value);
                        blocks.Add(string.Create(CultureInfo.InvariantCulture,
                            $"![{image.Kind} on page {image.Page}](assets/{image.Value.Name})"));
                        break;
                    case ComposedItem.Table table:
                        Table(record.Tables[table.Index], index);
                        break;
                    case ComposedItem.Figure figure:
                        Figure(record.Figures[figure.Index], record.Page);
                        break;
                }
            }
            return;
        }

        foreach (var element in layout.Elements)
        {
            switch (element)
            {
                case LayoutElement.Paragraph paragraph:
                    Prose(index.Chunks(paragraph.Value), "");
                    break;
                case LayoutElement.Table table:
                    Table(record.Tables[table.Index], index);
                    break;
                case LayoutElement.Figure figure:
                    Figure(record.Figures[figure.Index], record.Page);
                    break;
            }
        }
    }

    /// <summary>
    /// Writes <c>document.md</c> with the linked figures, read from the export directory, and the
    /// region images under <c>assets/</c>.
    /// </summary>
    public void WriteZip(string path, string exportDirectory)
    {
        using var stream = File.Create(path);
        using var zip = new ZipArchive(stream, ZipArchiveMode.Create);
        Entry(zip, "document.md", new UTF8Encoding(false).GetBytes(Markdown));
        foreach (var picture in pictures)
            Entry(zip, picture, File.ReadAllBytes(Path.Combine(exportDirectory, picture)));
        foreach (var image in regionAssets)
            Entry(zip, "assets/" + image.Name, image.Data);
    }

    private static void Entry(ZipArchive zip, string name, byte[] data)
    {
        using var output = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        output.Write(data);
    }

    /// <summary>
    /// One paragraph whose lines end in a backslash line break; with a marker (emphasis) each
    /// line is wrapped in it. Blank lines are left out.
    /// </summary>
    private void Prose(IEnumerable<string> lines, string marker)
    {
        var kept = lines.Select(line => Escape(line.Trim())).Where(line => line.Length > 0)
            .Select(line => marker + line + marker).ToList();
        if (kept.Count > 0) blocks.Add(string.Join("\\\n", kept));
    }

    /// <summary>
    /// An HTML table, one row per line, cells in row then column order with their spans; a
    /// cell's same-line runs are joined by <c>&lt;br&gt;</c>.
    /// </summary>
    private void Table(TableRecord table, RecordIndex index)
    {
        var html = new StringBuilder("<table>\n");
        for (var row = 0; row < table.Rows; row++)
        {
            html.Append("<tr>");
            foreach (var cell in table.Cells.Where(c => c.R == row).OrderBy(c => c.C))
            {
                html.Append("<td");
                if (cell.Rs > 1) html.Append(CultureInfo.InvariantCulture, $" rowspan=\"{cell.Rs}\"");
                if (cell.Cs > 1) html.Append(CultureInfo.InvariantCulture, $" colspan=\"{cell.Cs}\"");
                html.Append('>').AppendJoin("<br>", index.Runs(cell).Select(run => run
                    .Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;"))).Append("</td>");
            }
            html.Append("</tr>\n");
        }
        blocks.Add(html.Append("</table>").ToString());
    }

    private void Figure(FigureRecord figure, int page)
    {
        if (!pictures.Contains(figure.Asset)) pictures.Add(figure.Asset);
        blocks.Add(string.Create(CultureInfo.InvariantCulture, $"![Picture on page {page + 1}]({figure.Asset})"));
    }

    /// <summary>
    /// Backslash-escapes what Markdown would read as markup: inline marks everywhere, and block
    /// marks (lists, rules, setext underlines) at the start of the line.
    /// </summary>
    private static string Escape(string line)
    {
        var output = new StringBuilder(line.Length);
        var digits = 0;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            var leading = i == 0 || (i == digits && c is '.' or ')');
            if (c is '\\' or '`' or '*' or '_' or '[' or '<' or '>' or '~' or '|' or '#' or '&'
                || leading && c is '-' or '+' or '=' or '.' or ')')
            {
                output.Append('\\');
            }
            if (i == digits && char.IsAsciiDigit(c)) digits++;
            output.Append(c);
        }
        return output.ToString();
    }
}
