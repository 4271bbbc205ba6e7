/*
 * Builds a Word document package by hand. Append is called once per page and adds XML for
 * paragraphs, tables and pictures to in-memory body, header and footer buffers, and it gives the
 * same page to Reference. Write is called after the last Append and emits the ZIP: content types,
 * relationships, one section, the media parts and the styles. Pictures are registered in a media
 * list keyed by asset, so a repeated asset shares one part, and figure bytes are fetched only at
 * write time through the supplied callback. Header and footer parts, with their references, exist
 * only when some furniture text reached them.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using FastOCR.Layout;

namespace FastOCR.DocumentExport;

/// <summary>
/// Writes pages as a Word document by hand: the parts are plain XML in a ZIP, pictures are
/// relative media parts, and every text the reference holds goes into <c>w:t</c> in reference
/// order, so <see cref="ExportGuard.CheckDocx"/> can read it back.
/// </summary>
internal sealed class DocxWriter
{
    /// <summary>Text width of a Letter page with one-inch margins, in EMU and in twips.</summary>
    private const long TextWidthEmu = 5_943_600;
    /// <summary>
    /// 9360 twips is 6.5 inches at 1440 twips per inch, the same width as TextWidthEmu at 914,400
    /// EMU per inch; Table maps its 0-1000 column widths onto it.
    /// </summary>
    private const int TextWidthTwips = 9360;
    /// <summary>
    /// 8,229,600 EMU is 9 inches, the 11-inch page less two one-inch margins; Picture shrinks
    /// images to fit within this height and TextWidthEmu.
    /// </summary>
    private const long TextHeightEmu = 8_229_600;
    /// <summary>
    /// Converts figure boxes given in points into drawing extents, e.g. 72 points become 914,400
    /// EMU, one inch.
    /// </summary>
    private const long EmuPerPoint = 12_700;
    /// <summary>
    /// Converts image sizes in pixels into drawing extents at 96 pixels per inch, e.g. 96 pixels
    /// become 914,400 EMU.
    /// </summary>
    private const long EmuPerPixel = 9_525;

    /// <summary>
    /// Main namespace, declared on the root of every part, the styles part included.
    /// </summary>
    private const string Main = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    /// <summary>
    /// Used both as the r: prefix namespace and as the prefix of every relationship type written in
    /// Write.
    /// </summary>
    private const string Relationships = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    /// <summary>
    /// Declared on the document, header and footer roots, so fragments buffered in body, header or
    /// footer can use the w:, r:, wp:, a: and pic: prefixes wherever they land.
    /// </summary>
    private const string Namespaces =
        $" xmlns:w=\"{Main}\" xmlns:r=\"{Relationships}\"" +
        " xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\"" +
        " xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"" +
        " xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\"";

    /// <summary>
    /// Written into the styles part as the default run language when it is not null or empty.
    /// </summary>
    private readonly string? language;
    private readonly StringBuilder body = new();
    private readonly StringBuilder header = new();
    private readonly StringBuilder footer = new();
    /// <summary>
    /// Keys such as h3 or f0, the band kind plus its group number, for bands already written; they
    /// persist across pages, so a repeating band reaches the header or footer part only once.
    /// </summary>
    private readonly HashSet<string> furnitureGroups = [];
    /// <summary>
    /// Pictures in order of first use: relationship id, part path under word/, and either the
    /// figure whose bytes are fetched at write time or bytes already in hand.
    /// </summary>
    private readonly List<(string Id, string Part, FigureRecord? Figure, byte[]? Data)> media = [];
    /// <summary>
    /// Maps an asset key to its relationship id, so an asset placed twice reuses one media part.
    /// </summary>
    private readonly Dictionary<string, string> mediaByAsset = [];
    /// <summary>
    /// Pages appended so far; decides whether a page break goes before the next page.
    /// </summary>
    private int pages;

    /// <summary>
    /// A null or empty language leaves the language out of the styles.
    /// </summary>
    public DocxWriter(string? language) => this.language = language;

    /// <summary>The text the document must read back as.</summary>
    public ExportReference Reference { get; } = new();

    /// <summary>Pictures placed, figures and composed images alike.</summary>
    public int PictureCount { get; private set; }

    /// <summary>Pages written from their composed reading order.</summary>
    public int ComposedPages { get; private set; }

    /// <summary>
    /// Adds one page after a page break: its composed items when the page composes, else the
    /// layout's paragraphs, tables and figures.
    /// </summary>
    public void Append(PageRecord record, PageLayout layout, ComposedPage? composed = null,
        ComposedAssets? assets = null)
    {
        // The reference gets the same record, layout, composed page and assets that drive the XML
        // below.
        Reference.Add(record, layout, composed, assets);
        // Post-increment: the first page gets no break and every later page starts after one, so
        // three pages give two breaks.
        if (pages++ > 0)
        {
            body.Append("<w:p><w:r><w:br w:type=\"page\"/></w:r></w:p>");
        }

        // Supplies the text chunks of this record's layout paragraphs and table cells.
        var index = new RecordIndex(record);
        // The composed path is taken only when a composed page is given and ComposedRender yields
        // items; otherwise control falls through to the layout elements.
        if (composed is not null
            && ComposedRender.Items(record, layout, composed, assets ?? ComposedAssets.None) is { } items)
        {
            ComposedPages++;
            foreach (var item in items)
            {
                switch (item)
                {
                    case ComposedItem.Heading heading:
                        // Level 1 maps to Heading1 and any other level to Heading2; each line of
                        // the text becomes a w:br-separated piece of one paragraph.
                        Paragraph(body, heading.Level == 1 ? "Heading1" : "Heading2", heading.Text.Split('\n'));
                        break;
                    case ComposedItem.Paragraph paragraph:
                        Paragraph(body, null, paragraph.Text.Split('\n'));
                        break;
                    case ComposedItem.Caption caption:
                        Paragraph(body, "Caption", caption.Text.Split('\n'));
                        break;
                    case ComposedItem.Footnote footnote:
                        Paragraph(body, "FootnoteText", footnote.Text.Split('\n'));
                        break;
                    case ComposedItem.Furniture furniture:
                        // Each repeated band is written once, as the reference takes it.
                        if (ExportText.WithoutWhitespace(furniture.Text).Length > 0
                            && furnitureGroups.Add((furniture.Header ? "h" : "f")
                                + furniture.Group.ToString(CultureInfo.InvariantCulture)))
                        {
                            // Band text goes to the header or footer buffer, never the body; a
                            // band of only whitespace is dropped before its key is recorded, so a
                            // later non-blank band of the same group can still be written.
                            Paragraph(furniture.Header ? header : footer, null, furniture.Text.Split('\n'));
                        }
                        break;
                    case ComposedItem.Image image:
                        // Composed images are keyed by name and carry their own bytes; their pixel
                        // size becomes EMU, e.g. 800×600 pixels give 7,620,000×5,715,000 EMU
                        // before Picture shrinks it.
                        Picture(image.Value.Name, null, image.Value.Data,
                            image.Value.Width * EmuPerPixel, image.Value.Height * EmuPerPixel,
                            $"{image.Kind} on page {image.Page}");
                        break;
                    case ComposedItem.Table table:
                        // Table and figure items hold indexes into the record's own lists.
                        Table(record.Tables[table.Index], index);
                        break;
                    case ComposedItem.Figure figure:
                        Figure(record.Figures[figure.Index], record.Page);
                        break;
                }
            }
            // Returning here keeps the layout elements from being written a second time for a
            // composed page.
            return;
        }

        foreach (var element in layout.Elements)
        {
            switch (element)
            {
                case LayoutElement.Paragraph paragraph:
                    // Layout paragraphs pass their own Rtl flag, so Paragraph does not infer the
                    // direction from the text.
                    Paragraph(body, null, index.Chunks(paragraph.Value), paragraph.Value.Rtl);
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

    /// <summary>Writes the package; figure bytes come from <paramref name="figureBytes"/>.</summary>
    public void Write(string path, Func<FigureRecord, byte[]> figureBytes)
    {
        // File.Create replaces an existing file; the using declarations dispose the archive before
        // the stream, which lets the archive finish the ZIP first.
        using var stream = File.Create(path);
        using var zip = new ZipArchive(stream, ZipArchiveMode.Create);
        // Decided once and used for the content types, section references, relationships and
        // parts, which must agree with each other.
        bool hasHeader = header.Length > 0, hasFooter = footer.Length > 0;

        // png is the only image default, so every media part is named with a .png extension.
        var types = new StringBuilder(
            "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
            "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
            "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
            "<Default Extension=\"png\" ContentType=\"image/png\"/>" +
            "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/>" +
            "<Override PartName=\"/word/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.styles+xml\"/>");
        if (hasHeader)
            types.Append("<Override PartName=\"/word/header1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.header+xml\"/>");
        if (hasFooter)
            types.Append("<Override PartName=\"/word/footer1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.footer+xml\"/>");
        Entry(zip, "[Content_Types].xml", types.Append("</Types>").ToString());

        // Package-level relationship pointing at the main document part.
        Entry(zip, "_rels/.rels",
            "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
            $"<Relationship Id=\"rId1\" Type=\"{Relationships}/officeDocument\" Target=\"word/document.xml\"/>" +
            "</Relationships>");

        // Header and footer references must precede page size and margins inside w:sectPr, so they
        // are appended first.
        var sections = new StringBuilder("<w:sectPr>");
        var links = new StringBuilder(
            "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
            $"<Relationship Id=\"rIdStyles\" Type=\"{Relationships}/styles\" Target=\"styles.xml\"/>");
        if (hasHeader)
        {
            sections.Append("<w:headerReference w:type=\"default\" r:id=\"rIdHeader\"/>");
            links.Append($"<Relationship Id=\"rIdHeader\" Type=\"{Relationships}/header\" Target=\"header1.xml\"/>");
            Entry(zip, "word/header1.xml", $"<w:hdr{Namespaces}>{header}</w:hdr>");
        }
        if (hasFooter)
        {
            sections.Append("<w:footerReference w:type=\"default\" r:id=\"rIdFooter\"/>");
            links.Append($"<Relationship Id=\"rIdFooter\" Type=\"{Relationships}/footer\" Target=\"footer1.xml\"/>");
            Entry(zip, "word/footer1.xml", $"<w:ftr{Namespaces}>{footer}</w:ftr>");
        }
        // 12240×15840 twips is an 8.5×11-inch Letter page, and 1440-twip margins are one inch,
        // matching the text width and height constants.
        sections.Append("<w:pgSz w:w=\"12240\" w:h=\"15840\"/>" +
            "<w:pgMar w:top=\"1440\" w:right=\"1440\" w:bottom=\"1440\" w:left=\"1440\" w:header=\"720\" w:footer=\"720\" w:gutter=\"0\"/>" +
            "</w:sectPr>");

        // Written in registration order, so the relationship id rIdImageN always targets
        // media/imageN.png.
        foreach (var (id, part, figure, data) in media)
        {
            links.Append($"<Relationship Id=\"{id}\" Type=\"{Relationships}/image\" Target=\"{part}\"/>");
            // Figure bytes are fetched here, once per distinct asset; composed images use the
            // bytes stored at Append time.
            var bytes = figure is not null ? figureBytes(figure) : data!;
            var entry = zip.CreateEntry("word/" + part, CompressionLevel.NoCompression);
            using var output = entry.Open();
            output.Write(bytes);
        }
        // The document relationships are closed only after the media loop has added every image
        // relationship.
        Entry(zip, "word/_rels/document.xml.rels", links.Append("</Relationships>").ToString());

        // Word wants the body to end in a paragraph before the section properties.
        var content = body.Length == 0 ? "<w:p/>" : body.ToString();
        // The single trailing section applies the Letter page, margins, header and footer to every
        // page.
        Entry(zip, "word/document.xml", $"<w:document{Namespaces}><w:body>{content}{sections}</w:body></w:document>");
        Entry(zip, "word/styles.xml", Styles());
    }

    private string Styles()
    {
        // Escaped because it lands inside an attribute value.
        var lang = string.IsNullOrEmpty(language) ? "" : $"<w:lang w:val=\"{Escape(language)}\"/>";
        // Default runs are 11 points, since w:sz counts half-points (22), and paragraphs get 160
        // twips, 8 points, of space after them.
        return $"<w:styles xmlns:w=\"{Main}\">" +
            $"<w:docDefaults><w:rPrDefault><w:rPr><w:sz w:val=\"22\"/>{lang}</w:rPr></w:rPrDefault>" +
            "<w:pPrDefault><w:pPr><w:spacing w:after=\"160\" w:line=\"259\" w:lineRule=\"auto\"/></w:pPr></w:pPrDefault></w:docDefaults>" +
            "<w:style w:type=\"paragraph\" w:default=\"1\" w:styleId=\"Normal\"><w:name w:val=\"Normal\"/><w:qFormat/></w:style>" +
            Style("Heading1", "heading 1", "<w:keepNext/><w:spacing w:before=\"240\" w:after=\"120\"/><w:outlineLvl w:val=\"0\"/>", "<w:b/><w:sz w:val=\"32\"/>") +
            Style("Heading2", "heading 2", "<w:keepNext/><w:spacing w:before=\"200\" w:after=\"100\"/><w:outlineLvl w:val=\"1\"/>", "<w:b/><w:sz w:val=\"26\"/>") +
            Style("Caption", "caption", "", "<w:i/><w:sz w:val=\"18\"/>") +
            Style("FootnoteText", "footnote text", "<w:spacing w:after=\"0\"/>", "<w:sz w:val=\"20\"/>") +
            "</w:styles>";

        // Each named style is based on Normal and hands over to Normal for the next paragraph; an
        // empty paragraph string omits w:pPr, so Caption carries only italic 9-point run settings.
        static string Style(string id, string name, string paragraph, string run) =>
            $"<w:style w:type=\"paragraph\" w:styleId=\"{id}\"><w:name w:val=\"{name}\"/>" +
            "<w:basedOn w:val=\"Normal\"/><w:next w:val=\"Normal\"/><w:qFormat/>" +
            (paragraph.Length > 0 ? $"<w:pPr>{paragraph}</w:pPr>" : "") + $"<w:rPr>{run}</w:rPr></w:style>";
    }

    private static void Entry(ZipArchive zip, string name, string xml)
    {
        // Every XML part starts with the declaration and is written as UTF-8 without a byte-order
        // mark.
        var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
        using var output = entry.Open();
        output.Write(new UTF8Encoding(false).GetBytes(
            "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n" + xml));
    }

    /// <summary>One paragraph whose lines are joined by line breaks; blank lines are left out.</summary>
    private static void Paragraph(StringBuilder target, string? style, IEnumerable<string> lines, bool? rtl = null)
    {
        // Lines without visible characters are dropped; when none remain nothing is written at
        // all, which Table detects through an unchanged buffer length.
        var kept = lines.Where(line => ExportText.WithoutWhitespace(line).Length > 0).ToList();
        if (kept.Count == 0)
        {
            return;
        }

        // An explicit rtl wins; otherwise the direction comes from the kept lines, and only a true
        // answer makes the paragraph right-to-left.
        var rightToLeft = rtl ?? ExportText.Direction(kept) == true;
        target.Append("<w:p>");
        // w:pPr is emitted only when it has a style or a direction to hold.
        if (style is not null || rightToLeft)
        {
            target.Append("<w:pPr>");
            if (style is not null) target.Append($"<w:pStyle w:val=\"{style}\"/>");
            if (rightToLeft) target.Append("<w:bidi/>");
            target.Append("</w:pPr>");
        }
        // All lines share one run; a right-to-left paragraph gets w:bidi on the paragraph and
        // w:rtl on the run.
        target.Append(rightToLeft ? "<w:r><w:rPr><w:rtl/></w:rPr>" : "<w:r>");
        for (var i = 0; i < kept.Count; i++)
        {
            if (i > 0) target.Append("<w:br/>");
            // xml:space preserve keeps leading and trailing spaces, and escaping keeps markup
            // characters in the text from breaking the XML.
            target.Append("<w:t xml:space=\"preserve\">").Append(Escape(kept[i])).Append("</w:t>");
        }
        target.Append("</w:r></w:p>");
    }

    /// <summary>
    /// A table on its 0-1000 column widths; a cell spanning rows starts a vertical merge that the
    /// rows below continue with empty cells. A paragraph follows so two tables never join.
    /// </summary>
    private void Table(TableRecord table, RecordIndex index)
    {
        // Widths are thousandths of the text width, e.g. 250 becomes round(250 × 9360 / 1000) =
        // 2340 twips.
        var widths = table.Widths.Select(w => (int)Math.Round(w * (double)TextWidthTwips / 1000)).ToList();
        // Auto table width with a fixed layout on the grid below, and single borders on every
        // outer edge and between cells.
        body.Append("<w:tbl><w:tblPr><w:tblW w:w=\"0\" w:type=\"auto\"/><w:tblBorders>");
        foreach (var side in new[] { "top", "left", "bottom", "right", "insideH", "insideV" })
            body.Append($"<w:{side} w:val=\"single\" w:sz=\"4\" w:space=\"0\" w:color=\"auto\"/>");
        body.Append("</w:tblBorders><w:tblLayout w:type=\"fixed\"/></w:tblPr><w:tblGrid>");
        foreach (var width in widths)
            body.Append($"<w:gridCol w:w=\"{width}\"/>");
        body.Append("</w:tblGrid>");

        for (var row = 0; row < table.Rows; row++)
        {
            body.Append("<w:tr>");
            // column advances by the span just written, so a cell spanning columns is emitted once
            // with gridSpan.
            for (var column = 0; column < table.Cols;)
            {
                // Finds the cell covering this row at this column: one starting here, or one from
                // an earlier row reaching down through its row span; an uncovered position becomes
                // an empty one-column cell.
                var cell = table.Cells.FirstOrDefault(c =>
                    c.C == column && c.R <= row && row < c.R + c.Rs);
                var span = cell?.Cs ?? 1;
                // Sums the covered grid columns, e.g. span 2 from column 1 of widths [2340, 3510,
                // 3510] gives 7020 twips.
                var width = widths.Skip(column).Take(span).Sum();
                body.Append($"<w:tc><w:tcPr><w:tcW w:w=\"{width}\" w:type=\"dxa\"/>");
                if (span > 1) body.Append($"<w:gridSpan w:val=\"{span}\"/>");
                // The first row of a row-spanning cell restarts the merge and later rows continue
                // it, so its text is written only in that first row.
                if (cell is { Rs: > 1 }) body.Append(cell.R == row ? "<w:vMerge w:val=\"restart\"/>" : "<w:vMerge/>");
                body.Append("</w:tcPr>");
                var before = body.Length;
                if (cell is not null && cell.R == row)
                    Paragraph(body, null, index.Runs(cell));
                // A table cell must hold a paragraph, so an empty one is added whenever Paragraph
                // wrote nothing.
                if (body.Length == before) body.Append("<w:p/>");
                body.Append("</w:tc>");
                column += span;
            }
            body.Append("</w:tr>");
        }
        body.Append("</w:tbl><w:p/>");
    }

    /// <summary>A figure at its size on the page; one media part per asset.</summary>
    private void Figure(FigureRecord figure, int page)
    {
        // Box is read as left, top, right, bottom in points; a box without positive width and
        // height falls back to the pixel size, e.g. a 144×72-point box gives 1,828,800×914,400
        // EMU.
        var (width, height) = (figure.Box[2] - figure.Box[0], figure.Box[3] - figure.Box[1]);
        var (cx, cy) = width > 0 && height > 0
            ? ((long)(width * EmuPerPoint), (long)(height * EmuPerPoint))
            : (figure.PixelWidth * EmuPerPixel, figure.PixelHeight * EmuPerPixel);
        // Figures are keyed by asset, so one asset on several pages is stored once; the
        // description numbers pages from 1.
        Picture(figure.Asset, figure, null, cx, cy, $"Picture on page {page + 1}");
    }

    private void Picture(string key, FigureRecord? figure, byte[]? data, long cx, long cy, string description)
    {
        // A new key takes media.Count + 1 for both id and part before the add, e.g. the third
        // distinct asset gets rIdImage3 and media/image3.png.
        if (!mediaByAsset.TryGetValue(key, out var id))
        {
            id = $"rIdImage{media.Count + 1}";
            mediaByAsset[key] = id;
            media.Add((id, $"media/image{media.Count + 1}.png", figure, data));
        }

        // Shrunk, never grown, to fit the text area.
        var scale = Math.Min(1, Math.Min(TextWidthEmu / (double)Math.Max(cx, 1), TextHeightEmu / (double)Math.Max(cy, 1)));
        // Scale is the smaller fit capped at 1, e.g. 7,620,000×5,715,000 EMU gives min(1, 0.78,
        // 1.44) = 0.78 and so 5,943,600×4,457,700; Max(…, 1) keeps zero sizes from dividing by
        // zero or vanishing.
        cx = Math.Max(1, (long)(cx * scale));
        cy = Math.Max(1, (long)(cy * scale));
        // PictureCount also serves as the drawing id, unique per placement even when the media
        // part is shared.
        var number = ++PictureCount;
        body.Append(
            "<w:p><w:r><w:drawing><wp:inline distT=\"0\" distB=\"0\" distL=\"0\" distR=\"0\">" +
            $"<wp:extent cx=\"{cx}\" cy=\"{cy}\"/>" +
            $"<wp:docPr id=\"{number}\" name=\"Picture {number}\" descr=\"{Escape(description)}\"/>" +
            "<wp:cNvGraphicFramePr><a:graphicFrameLocks noChangeAspect=\"1\"/></wp:cNvGraphicFramePr>" +
            "<a:graphic><a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/picture\">" +
            $"<pic:pic><pic:nvPicPr><pic:cNvPr id=\"{number}\" name=\"Picture {number}\"/><pic:cNvPicPr/></pic:nvPicPr>" +
            $"<pic:blipFill><a:blip r:embed=\"{id}\"/><a:stretch><a:fillRect/></a:stretch></pic:blipFill>" +
            $"<pic:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"{cx}\" cy=\"{cy}\"/></a:xfrm>" +
            "<a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></pic:spPr></pic:pic>" +
            "</a:graphicData></a:graphic></wp:inline></w:drawing></w:r></w:p>");
    }

    /// <summary>
    /// Ampersands are replaced first so the entities added after them are not escaped again.
    /// </summary>
    private static string Escape(string text) => text
        .Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
}
