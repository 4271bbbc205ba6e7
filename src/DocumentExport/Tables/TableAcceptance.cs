/*
 * Decides whether a detected grid table is kept, and names each check it fails. Accept narrows the
 * page scene to the table, then runs the named checks in a fixed order. Each check compares the
 * grid's boundary lists and cells with the scene's words and with the ruled-line masks in the
 * evidence. A check that throws PyException or ArgumentOutOfRangeException counts as failed.
 * Helpers scale tolerances by the median word height and map coordinates to grid bands. ProvenRows
 * and ProvenColumns let unruled boundaries count as edges when the words themselves line up in
 * rows or columns.
 */
namespace FastOCR.DocumentExport.Tables;

/// <summary>
/// One judge decides whether a table is accepted and names every check it failed.
/// <see cref="Accept"/> receives only the table, the page scene, and the ruling evidence.
/// </summary>
static class TableAcceptance
{
    /// <summary>
    /// Minimum fraction of a segment that a ruling mask must cover for the segment to count as a
    /// drawn rule.
    /// </summary>
    public const double RuleCoverage = 0.9;
    /// <summary>
    /// CrossingFraction and CrossingMinimum together set how far a word may cross a line; see
    /// CrossingLimit.
    /// </summary>
    public const double CrossingFraction = 0.25;
    public const double CrossingMinimum = 1.0;
    /// <summary>
    /// SliverLines through GutterLines are multiples of the median line height, except
    /// StackedShare, which is a share of a row's cells.
    /// </summary>
    public const double SliverLines = 1.5;
    public const double StackedShare = 0.5;
    public const double AlignLines = 0.25;
    public const double GutterLines = 0.7;
    /// <summary>
    /// Share of a word's own area that a cell must overlap before the word counts as touching that
    /// cell.
    /// </summary>
    public const double AmbiguousShare = 0.2;

    delegate bool Check(GridTable table, TableScene scene, Evidence evidence);

    /// <summary>
    /// Returns an accepted verdict only when the list of failed check names is empty.
    /// </summary>
    public static Verdict Accept(GridTable table, TableScene page, Evidence evidence)
    {
        // Every check sees only the part of the page that page.Within selects for this table,
        // never the whole page.
        var scene = page.Within(table);
        var failures = new List<string>();
        // All checks run even after one fails, so the verdict lists every failure, in the order of
        // Checks.
        foreach (var (name, check) in Checks)
        {
            bool holds;
            try { holds = check(table, scene, evidence); }
            // A cell named a word the scene does not hold, or a span that runs past the edge lists.
            catch (Exception error) when (error is PyException or ArgumentOutOfRangeException) { holds = false; }
            if (!holds) failures.Add(name);
        }
        return new Verdict(failures.Count == 0, failures);
    }

    /// <summary>
    /// Single-character structural marks that AmbiguousWord skips, compared after Py.Strip.
    /// </summary>
    static readonly HashSet<string> MarkWords = new() { "|", "—", "_" };

    /// <summary>
    /// The order of this array sets the order of names in a verdict's failure list.
    /// </summary>
    static readonly (string Name, Check Run)[] Checks =
    [
        ("ambiguous_word", AmbiguousWord),
        ("rectangular_spans", RectangularSpans),
        ("outer_frame_ruled", OuterFrameRuled),
        ("closed_lattice", ClosedLattice),
        ("word_ledger", WordLedger),
        ("word_inside_one_cell", WordInsideOneCell),
        ("paragraph_rows", ParagraphRows),
        ("span_cells_unambiguous", SpanCellsUnambiguous),
        ("cells_hide_no_columns", CellsHideNoColumns),
        ("stacked_rows_in_cell", StackedRowsInCell),
        ("no_empty_slivers", NoEmptySlivers),
        ("region_edges_clear", RegionEdgesClear),
    ];

    /// <summary>The rectangle a cell covers on the grid: left, top, right, bottom.</summary>
    public static (double X0, double Y0, double X1, double Y1) CellRect(GridTable table, GridCell cell)
        => (table.Xs[cell.Col], table.Ys[cell.Row], table.Xs[cell.Col + cell.Colspan], table.Ys[cell.Row + cell.Rowspan]);

    /// <summary>
    /// Median height of the words inside the table. If Py.Median throws PyException, this returns
    /// 0, which shrinks every height-scaled tolerance to zero.
    /// </summary>
    static double LineHeight(TableScene scene)
    {
        try { return Py.Median(scene.Inside.Select(u => u.Y1 - u.Y0).ToList()); }
        catch (PyException) { return 0; }
    }

    /// <summary>
    /// Resolves a cell's word ids in order. An id missing from scene.ById throws PyException, which
    /// Accept records as a failure of the calling check.
    /// </summary>
    static List<TableUnit> CellUnits(TableScene scene, GridCell cell)
    {
        var units = new List<TableUnit>();
        foreach (int id in cell.WordIds)
        {
            if (!scene.ById.TryGetValue(id, out var unit)) throw new PyException();
            units.Add(unit);
        }
        return units;
    }

    /// <summary>
    /// Counts the interior bounds at or below the value, so values outside the range fall into the
    /// first or last band. Example: bounds [0,10,20,30] give band 1 for 15, band 0 for -5 and band
    /// 2 for 35.
    /// </summary>
    static int BandOf(IReadOnlyList<double> bounds, double value)
    {
        int band = 0;
        for (int i = 1; i < bounds.Count - 1; i++)
            if (bounds[i] <= value) band++;
        return band;
    }

    /// <summary>
    /// Median of the bottom edges of the units in one line.
    /// </summary>
    static double Baseline(IEnumerable<TableUnit> line) => Py.Median(line.Select(u => u.Y1).ToList());

    /// <summary>
    /// No word, other than a structural mark, shares more than a fifth of its area with two cells.
    /// </summary>
    static bool AmbiguousWord(GridTable table, TableScene scene, Evidence evidence)
    {
        // Cell rectangles are built once here, because every word is tested against all of them.
        var cellRects = table.Cells.Select(c => CellRect(table, c)).ToList();
        // Table.Bbox is read as left, top, right, bottom.
        var (ox0, oy0, ox1, oy1) = (table.Bbox[0], table.Bbox[1], table.Bbox[2], table.Bbox[3]);
        // Checks all scene units, not only those inside the table, so a neighbouring word that
        // straddles cells is also caught.
        foreach (var word in scene.Units)
        {
            double area = (word.X1 - word.X0) * (word.Y1 - word.Y0);
            if (MarkWords.Contains(Py.Strip(word.Text))) continue;
            // Zero-area words are skipped, so the division below never divides by zero. Words that
            // only touch or miss the bounding box are skipped too.
            if (area == 0 || word.X1 <= ox0 || word.X0 >= ox1 || word.Y1 <= oy0 || word.Y0 >= oy1) continue;
            // Example: a 10 by 10 word overlapping one cell by 60 and another by 40 touches both
            // (0.6 and 0.4 are over 0.2) and fails; an 85 and 15 split touches one.
            int touched = cellRects.Count(b =>
                Math.Max(0, Math.Min(word.X1, b.Item3) - Math.Max(word.X0, b.Item1))
                * Math.Max(0, Math.Min(word.Y1, b.Item4) - Math.Max(word.Y0, b.Item2)) / area > AmbiguousShare);
            if (touched > 1) return false;
        }
        return true;
    }

    /// <summary>
    /// The spans exactly cover a unit grid: two spans overlapping, or a gap between them, fails.
    /// Every corner the spans name must be an edge that exists.
    /// </summary>
    static bool RectangularSpans(GridTable table, TableScene scene, Evidence evidence)
    {
        // Spans are counted on a grid of RowCount by ColCount unit slots.
        var (rows, cols) = (table.RowCount, table.ColCount);
        // The boundary lists must hold exactly one more entry than the row and column counts, or
        // CellRect could index past them.
        if (table.Ys.Count - 1 != rows || table.Xs.Count - 1 != cols) return false;
        var covered = new int[rows, cols];
        foreach (var cell in table.Cells)
        {
            int r = cell.Row, c = cell.Col, rs = cell.Rowspan, cs = cell.Colspan;
            // A span running outside the grid fails here, before it could index past the end of
            // the array.
            if (r < 0 || c < 0 || rs < 1 || cs < 1 || r + rs > rows || c + cs > cols) return false;
            for (int rr = r; rr < r + rs; rr++)
                for (int cc = c; cc < c + cs; cc++)
                    covered[rr, cc]++;
        }
        // Each slot must be covered exactly once: 0 means a gap, and 2 or more means overlapping
        // spans.
        foreach (int count in covered)
            if (count != 1) return false;
        return true;
    }

    /// <summary>
    /// The outer frame is ruled at top and bottom, and each side is ruled or clear of text.
    /// </summary>
    static bool OuterFrameRuled(GridTable table, TableScene scene, Evidence evidence)
    {
        // Scale is passed to every mask query so that grid coordinates can be matched to the
        // masks.
        double s = evidence.Scale;

        // A side is ruled when the mask covers at least 90% of the stretch from a to b at the
        // fixed coordinate.
        bool Ruled(Mask mask, double a, double b, double fixedAt, bool horizontal)
            => mask.Coverage(s, a, b, fixedAt, horizontal) >= RuleCoverage;

        var xs = table.Xs; var ys = table.Ys;
        double x0 = xs[0], y0 = ys[0], x1 = xs[^1], y1 = ys[^1];
        // Top and bottom must both be ruled across the full grid width; no text test can excuse
        // them.
        if (!Ruled(evidence.Horizontal, x0, x1, y0, true) || !Ruled(evidence.Horizontal, x0, x1, y1, true)) return false;
        // SideIsClear runs only when a side has no rule, because || stops at the first true
        // operand.
        if (!(Ruled(evidence.Vertical, y0, y1, x0, false) || SideIsClear(table, scene, evidence, x0, -1))) return false;
        return Ruled(evidence.Vertical, y0, y1, x1, false) || SideIsClear(table, scene, evidence, x1, +1);
    }

    /// <summary>Per column, the lines of the words whose centre lies between top and bottom.</summary>
    static Dictionary<int, List<List<TableUnit>>> OneLineCells(GridTable table, TableScene scene, double top, double bottom)
    {
        // Columns with no qualifying word never get a key, so the result's Count is the number of
        // columns holding words.
        var byColumn = new Dictionary<int, List<TableUnit>>();
        foreach (var u in scene.Inside)
        {
            var (cx, cy) = scene.Centres[u.Id];
            // The band is half-open, so a centre exactly on a boundary belongs to the lower band.
            if (top <= cy && cy < bottom)
            {
                // The column comes from the word's centre, so a word that crosses a divider is
                // filed under one column only.
                int column = BandOf(table.Xs, cx);
                if (!byColumn.TryGetValue(column, out var units)) byColumn[column] = units = new List<TableUnit>();
                units.Add(u);
            }
        }
        // Each column's words are grouped into text lines by TableGrid.LinesOfUnits.
        return byColumn.ToDictionary(c => c.Key, c => TableGrid.LinesOfUnits(c.Value));
    }

    /// <summary>At least two columns, each one line, all on one baseline.</summary>
    static bool LatticeRow(Dictionary<int, List<List<TableUnit>>> row, double height)
    {
        // A lattice row needs words in at least two columns, and exactly one line in each of them.
        if (row.Count < 2 || row.Values.Any(v => v.Count != 1)) return false;
        var baselines = row.Values.Select(v => Baseline(v[0])).ToList();
        // Baselines may spread by at most a quarter of a line height; for a height of 20, that is
        // 5.
        return baselines.Max() - baselines.Min() <= AlignLines * height;
    }

    /// <summary>The line reads as the start of a value the following line continues.</summary>
    static bool Wrapped(List<TableUnit> line, List<TableUnit> following, double width, double height)
        => line.Select(u => u.SourceWord).Distinct().Count() > 1
           && !TableGrid.CompleteValue(TableGrid.LineText(line))
           && !TableGrid.HasUnforcedBreak([line, following], width, height);

    /// <summary>Unruled row boundaries the words themselves prove.</summary>
    static List<double> ProvenRows(GridTable table, TableScene scene)
    {
        var ys = table.Ys;
        var xs = table.Xs;
        // Bands are built per row interval, so bands[i - 1] and bands[i] lie just above and below
        // ys[i].
        double height = LineHeight(scene);
        var bands = new List<Dictionary<int, List<List<TableUnit>>>>();
        for (int i = 0; i + 1 < ys.Count; i++)
            bands.Add(OneLineCells(table, scene, ys[i], ys[i + 1]));
        var proven = new List<double>();
        // Only interior boundaries are tested; with fewer than three Ys entries the loop does not
        // run.
        for (int i = 1; i < Math.Max(1, ys.Count - 1); i++)
        {
            double y = ys[i];
            var above = bands[i - 1];
            var below = bands[i];
            var shared = above.Keys.Intersect(below.Keys).ToList();
            // The boundary must be listed in VirtualYs, and both neighbouring rows must be
            // single-line lattice rows sharing at least two columns. Fewer than half of the shared
            // columns may read as wrapped; with 4 shared columns, 1 wrapped proves the row and 2
            // do not.
            if (table.VirtualYs.Contains(y) && LatticeRow(above, height) && LatticeRow(below, height) && shared.Count >= 2
                && shared.Count(c => Wrapped(above[c][0], below[c][0], xs[c + 1] - xs[c], height)) < 0.5 * shared.Count)
                proven.Add(y);
        }
        return proven;
    }

    /// <summary>Unruled column boundaries the body words prove by a clear gutter.</summary>
    static List<double> ProvenColumns(GridTable table, TableScene scene, Evidence evidence)
    {
        var xs = table.Xs;
        var ys = table.Ys;
        double height = LineHeight(scene);
        var centres = scene.Centres;
        // At least one band is always treated as header here, even when HeaderBands returns 0. A
        // header reaching past the last Ys entry throws ArgumentOutOfRangeException, which Accept
        // counts as a failure.
        int header = Math.Max(1, TableGrid.HeaderBands(ys, xs, scene.Inside, evidence, table.VirtualYs));
        var body = scene.Inside.Where(u => centres[u.Id].Y >= ys[header]).ToList();
        // These are the body row indices, from the header to RowCount - 1. The list is empty when
        // the header covers all rows.
        var rows = Enumerable.Range(header, Math.Max(header, table.RowCount) - header).ToList();
        // With fewer than two body rows, no column boundary can be proven.
        if (rows.Count < 2) return new List<double>();
        var bodyBands = body.Select(u => (X: centres[u.Id].X, Band: BandOf(ys, centres[u.Id].Y))).ToList();
        // Only header cells one column wide that hold words take part in the header test below.
        var headerCells = table.Cells.Where(c => c.Row < header && c.Colspan == 1 && c.WordIds.Count > 0).ToList();

        // Counts the body rows that have at least one word centre in [a, b).
        int RowsHolding(double a, double b)
        {
            var held = bodyBands.Where(e => a <= e.X && e.X < b).Select(e => e.Band).ToHashSet();
            return rows.Count(held.Contains);
        }

        // Horizontal extents of the body words whose centres fall in the given column.
        List<(double X0, double X1)> ColumnWords(int column)
            => body.Where(u => xs[column] <= centres[u.Id].X && centres[u.Id].X < xs[column + 1])
                .Select(u => (u.X0, u.X1)).ToList();

        // A header cell fits when its words form one line that overlaps, horizontally, some body
        // word of its own column.
        bool HeaderFits(GridCell cell)
        {
            var lines = TableGrid.LinesOfUnits(CellUnits(scene, cell));
            if (lines.Count != 1) return false;
            double left = lines[0].Min(u => u.X0);
            double right = lines[0].Max(u => u.X1);
            return ColumnWords(cell.Col).Any(e => left < e.X1 && right > e.X0);
        }

        var proven = new List<double>();
        // Only interior x boundaries are tested; xs[k - 1] and xs[k + 1] are the outer edges of
        // the two columns that meet at x.
        for (int k = 1; k < Math.Max(1, xs.Count - 1); k++)
        {
            double x = xs[k];
            // These are the nearest body word edges on each side of x. When a side has no word,
            // the outer grid edge is used instead.
            double leftEdge = body.Where(u => u.X1 <= x).Select(u => u.X1).DefaultIfEmpty(xs[0]).Max();
            double rightEdge = body.Where(u => u.X0 >= x).Select(u => u.X0).DefaultIfEmpty(xs[^1]).Min();
            // The gutter must be at least 0.7 line heights wide (14 for a height of 20), and no
            // body word may cross x. Each neighbouring column needs words in more than half of the
            // body rows, and every header cell in those columns must fit.
            if (rightEdge - leftEdge >= GutterLines * height
                && !body.Any(u => u.X0 < x && x < u.X1)
                && Math.Min(RowsHolding(xs[k - 1], x), RowsHolding(x, xs[k + 1])) > 0.5 * rows.Count
                && headerCells.Where(c => c.Col == k - 1 || c.Col == k).All(HeaderFits))
                proven.Add(x);
        }
        return proven;
    }

    /// <summary>
    /// Every internal cell edge is either ruled or a row or column boundary the words prove.
    /// </summary>
    static bool ClosedLattice(GridTable table, TableScene scene, Evidence evidence)
    {
        double s = evidence.Scale;
        double x0 = table.Xs[0], y0 = table.Ys[0];
        double x1 = table.Xs[^1], y1 = table.Ys[^1];

        // Row and column boundaries that the words prove are excused from the rule test below.
        var virtualRows = ProvenRows(table, scene);
        var virtualColumns = ProvenColumns(table, scene, evidence);
        foreach (var cell in table.Cells)
        {
            var (left, top, right, bottom) = CellRect(table, cell);
            // Each cell edge is tested only over that cell's own extent. Edges on the outer frame
            // are skipped, since OuterFrameRuled judges those. The test uses exact equality, which
            // works because every edge value is taken from Xs and Ys.
            bool anyMissed = new (bool Active, Mask Mask, double A, double B, double Fixed, bool Horizontal)[]
            {
                (top != y0 && !virtualRows.Contains(top), evidence.Horizontal, left, right, top, true),
                (bottom != y1 && !virtualRows.Contains(bottom), evidence.Horizontal, left, right, bottom, true),
                (left != x0 && !virtualColumns.Contains(left), evidence.Vertical, top, bottom, left, false),
                (right != x1 && !virtualColumns.Contains(right), evidence.Vertical, top, bottom, right, false),
            }.Any(segment => segment.Active && segment.Mask.Coverage(s, segment.A, segment.B, segment.Fixed, segment.Horizontal) < RuleCoverage);
            if (anyMissed) return false;
        }
        return true;
    }

    /// <summary>All words in exactly one cell, none appearing twice</summary>
    static bool WordLedger(GridTable table, TableScene scene, Evidence evidence)
        => table.Cells.SelectMany(c => c.WordIds).Order()
            .SequenceEqual(scene.Inside.Select(u => u.Id).Order());

    /// <summary>
    /// Maps each word id to the index of the cell listing it. If two cells list the same id, the
    /// later cell wins; WordLedger catches such duplicates.
    /// </summary>
    static Dictionary<int, int> CellOfUnit(GridTable table)
    {
        var owner = new Dictionary<int, int>();
        // Worked example for CrossingLimit, used below: a mark 2 wide may cross by max(1, 0.5) =
        // 1, and one 40 wide by 10.
        for (int i = 0; i < table.Cells.Count; i++)
            foreach (int id in table.Cells[i].WordIds) owner[id] = i;
        return owner;
    }

    /// <summary>A crossing is allowed up to a fraction of the mark's size, and at least a fixed minimum.</summary>
    static double CrossingLimit(double size) => Math.Max(CrossingMinimum, CrossingFraction * size);

    /// <summary>No markup element protrudes more than a fraction of its size across a dividing grid line</summary>
    static bool WordInsideOneCell(GridTable table, TableScene scene, Evidence evidence)
    {
        // First pass: units that come from the same source word must all sit in one cell.
        var owner = CellOfUnit(table);
        var splits = new Dictionary<int, HashSet<int>>();
        foreach (var u in scene.Inside)
            if (owner.TryGetValue(u.Id, out int cell))
            {
                if (!splits.TryGetValue(u.SourceWord, out var owners)) splits[u.SourceWord] = owners = new HashSet<int>();
                owners.Add(cell);
            }
        // Units that no cell owns are ignored in this pass.
        if (splits.Values.Any(s => s.Count > 1)) return false;

        var inside = scene.Inside.Select(u => u.Id).ToHashSet();
        // Second pass: owned units must stay inside their own cell. Outside units must not cut
        // into the table frame.
        foreach (var u in scene.Units)
        {
            double w = u.X1 - u.X0, h = u.Y1 - u.Y0;
            if (owner.TryGetValue(u.Id, out int index))
            {
                var (x0, y0, x1, y1) = CellRect(table, table.Cells[index]);
                // Example: a unit from 95 to 125 (width 30) in a cell ending at 100 protrudes by
                // 25, which exceeds max(1, 7.5), so the check fails.
                if (Math.Max(x0 - u.X0, u.X1 - x1) > CrossingLimit(w) || Math.Max(y0 - u.Y0, u.Y1 - y1) > CrossingLimit(h)) return false;
            }
            else if (!inside.Contains(u.Id))
            {
                // Only units that are neither owned nor inside reach here. They fail only when
                // they overlap the bounding box beyond the limit on both axes at once.
                var (gx0, gy0, gx1, gy1) = (table.Bbox[0], table.Bbox[1], table.Bbox[2], table.Bbox[3]);
                if (Math.Min(u.X1, gx1) - Math.Max(u.X0, gx0) > CrossingLimit(w) && Math.Min(u.Y1, gy1) - Math.Max(u.Y0, gy0) > CrossingLimit(h)) return false;
            }
        }
        return true;
    }

    /// <summary>One undivided passage of prose never occupies more than one row</summary>
    static bool ParagraphRows(GridTable table, TableScene scene, Evidence evidence)
    {
        // Collects, for each paragraph, the distinct row placements of the cells holding its
        // words.
        var owner = CellOfUnit(table);
        var spans = new Dictionary<int, HashSet<(int, int)>>();
        foreach (var u in scene.Inside)
            if (owner.TryGetValue(u.Id, out int cell))
            {
                var c = table.Cells[cell];
                if (!spans.TryGetValue(u.Paragraph, out var set)) spans[u.Paragraph] = set = new HashSet<(int, int)>();
                // The placement is the pair of start row and row span, so a rowspan-2 cell and a
                // rowspan-1 cell at the same start row count as different placements.
                set.Add((c.Row, c.Rowspan));
            }
        // A paragraph may spread across columns, but all of its cells must share a single row
        // placement.
        return spans.Values.All(s => s.Count == 1);
    }

    /// <summary>
    /// Reports a row-spanning cell whose text lines fall into separate rows, with no line crossing
    /// the row edges inside the span.
    /// </summary>
    static bool RowsAreAmbiguous(GridTable table, GridCell cell, List<TableUnit> words)
    {
        var lines = TableGrid.TextLines(words);
        // Each text line is placed in a row by the midpoint of its two bounds.
        var rows = lines.Select(l => BandOf(table.Ys, (l[0] + l[1]) / 2)).ToHashSet();
        if (rows.Count < 2) return false;
        // Py.Slice selects the row edges inside the cell's span: Ys[row + 1] through Ys[row +
        // rowspan - 1].
        var (lo, hi) = Py.Slice(cell.Row + 1, cell.Row + cell.Rowspan, table.Ys.Count);
        var boundaries = table.Ys.Skip(lo).Take(hi - lo).ToList();
        // If any line straddles an inner edge (touching counts), the text really does span the
        // rows, so the cell is not ambiguous.
        return !lines.Any(line => boundaries.Any(b => line[0] <= b && b <= line[1]));
    }

    /// <summary>
    /// Reports a column-spanning cell whose words could be split into separate column values.
    /// </summary>
    static bool ColumnsAreAmbiguous(GridTable table, GridCell cell, List<TableUnit> words, double height,
        Dictionary<int, (double X, double Y)> centres)
    {
        var (lo, hi) = Py.Slice(cell.Col + 1, cell.Col + cell.Colspan, table.Xs.Count);
        var boundaries = table.Xs.Skip(lo).Take(hi - lo).ToList();
        // Words whose centres all lie in one grid column cannot be ambiguous across columns.
        if (words.Select(w => BandOf(table.Xs, centres[w.Id].X)).Distinct().Count() < 2) return false;
        // either a gutter inside the cell or a line split at a divider proves the cell holds two values
        if (TableGrid.Gutters(words, words.Min(w => w.X0), words.Max(w => w.X1), TableGrid.TextLines(words)).Item1.Count > 0) return true;
        if (TableGrid.LinesOfUnits(words).Any(line => TableGrid.SplitsAtDividers(line, boundaries, height))) return true;
        // A word crossing an inner divider ties the text across it, so the cell reads as one
        // value.
        if (words.Any(w => boundaries.Any(b => w.X0 < b && b < w.X1))) return false;
        foreach (double edge in boundaries)
        {
            var left = words.Where(w => w.X1 <= edge).Select(w => w.X1).ToList();
            var right = words.Where(w => w.X0 >= edge).Select(w => w.X0).ToList();
            // Words on both sides of a divider with a gap under one line height read as one
            // continuous value.
            if (left.Count > 0 && right.Count > 0 && right.Min() - left.Max() < height) return false;
        }
        // Reached only when no divider is crossed or tightly bridged, so the cell's words separate
        // cleanly at its dividers.
        return true;
    }

    /// <summary>A cell spanning rows or columns packs its words into one value - both ways</summary>
    static bool SpanCellsUnambiguous(GridTable table, TableScene scene, Evidence evidence)
    {
        double height = LineHeight(scene);
        foreach (var cell in table.Cells)
        {
            // Cells that span nothing get an empty list and are skipped, as are spanning cells
            // with no words.
            var words = cell.Rowspan > 1 || cell.Colspan > 1 ? CellUnits(scene, cell) : new List<TableUnit>();
            bool outermost = cell.Row == 0 || cell.Row + cell.Rowspan == table.RowCount;
            if (words.Count == 0) continue;
            // A full-width cell holding words in the first or last row of a table with more than
            // one row fails at once.
            if (cell.Colspan == table.ColCount && outermost && table.RowCount > 1) return false;
            if (cell.Rowspan > 1 && RowsAreAmbiguous(table, cell, words)) return false;
            if (cell.Colspan > 1 && ColumnsAreAmbiguous(table, cell, words, height, scene.Centres)) return false;
        }
        return true;
    }

    /// <summary>
    /// No single-span body column still holds two columns' words, split by a gutter across most of its lines.
    /// </summary>
    static bool CellsHideNoColumns(GridTable table, TableScene scene, Evidence evidence)
    {
        // As in ProvenColumns, at least one band counts as header.
        int header = Math.Max(1, TableGrid.HeaderBands(table.Ys, table.Xs, scene.Inside, evidence, table.VirtualYs));
        var byColumn = new Dictionary<int, List<TableUnit>>();
        foreach (var cell in table.Cells)
            if (cell.Colspan == 1 && cell.Row >= header)
            {
                var units = CellUnits(scene, cell);
                if (!byColumn.TryGetValue(cell.Col, out var all)) byColumn[cell.Col] = all = new List<TableUnit>();
                all.AddRange(units);
            }
        // Each body column is tested as a whole: the words of all its one-column body cells are
        // pooled.
        foreach (var column in byColumn.Values)
        {
            var lines = TableGrid.LinesOfUnits(column);
            // A single line cannot show a repeated gutter.
            if (lines.Count < 2) continue;
            foreach (double cut in TableGrid.Gutters(column, column.Min(w => w.X0), column.Max(w => w.X1), TableGrid.TextLines(column)).Item1)
            {
                // A line is split by a cut when it has words wholly to the left and wholly to the
                // right of it.
                int holds = lines.Count(line => line.Any(u => u.X1 <= cut) && line.Any(u => u.X0 >= cut));
                // Example: with 5 lines, 3 split lines fail the check; with 4 lines, 2 split lines
                // do not, since 2 is not more than 2.
                if (holds >= 2 && holds > 0.5 * lines.Count) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// No body row holds cells whose lines stack separate values, or whose line breaks the row's flow
    /// would not force.
    /// </summary>
    static bool StackedRowsInCell(GridTable table, TableScene scene, Evidence evidence)
    {
        double height = LineHeight(scene);
        // Unlike the other checks, this header is not raised to at least 1, so with 0 header bands
        // row 0 is tested too.
        int header = TableGrid.HeaderBands(table.Ys, table.Xs, scene.Inside, evidence, table.VirtualYs);
        for (int row = header; row < Math.Max(header, table.RowCount); row++)
        {
            // These are the indices of the cells holding words that cover this row, including
            // cells spanning into it from above.
            var held = Enumerable.Range(0, table.Cells.Count)
                .Where(i => table.Cells[i].WordIds.Count > 0
                    && table.Cells[i].Row <= row && row < table.Cells[i].Row + table.Cells[i].Rowspan)
                .ToList();
            // Only cells one row tall get their lines built. Spanning cells still count in held's
            // total.
            var lines = held.Where(i => table.Cells[i].Rowspan == 1).ToDictionary(i => i, i => TableGrid.LinesOfUnits(CellUnits(scene, table.Cells[i])));
            int broken = held.Count(i => lines.TryGetValue(i, out var l)
                && TableGrid.HasUnforcedBreak(l, table.Xs[table.Cells[i].Col + table.Cells[i].Colspan] - table.Xs[table.Cells[i].Col], height));
            // The row fails if any cell stacks separate values. It also fails if, with at least
            // two held cells, at least half of them break lines unforced; with 3 held, 2 broken
            // fail and 1 does not.
            if (lines.Values.Any(TableGrid.StackedValues) || held.Count >= 2 && broken > 0 && broken >= StackedShare * held.Count) return false;
        }
        return true;
    }

    /// <summary>
    /// An empty band between two adjacent lines is no region: an outer band, or an inner one thinner
    /// than a line and a half, without a word centre fails.
    /// </summary>
    static bool NoEmptySlivers(GridTable table, TableScene scene, Evidence evidence)
    {
        double height = LineHeight(scene);
        var centres = scene.Inside.Select(u => scene.Centres[u.Id]).ToList();
        (int Axis, List<double> Bounds)[] axes = [(0, table.Xs), (1, table.Ys)];
        foreach (var (axis, guide) in axes)
            for (int i = 0; i + 1 < guide.Count; i++)
            {
                double a = guide[i], b = guide[i + 1];
                // A band holds words when some inside word centre lies in [a, b) on that axis.
                bool holds = centres.Any(c => a <= (axis == 0 ? c.X : c.Y) && (axis == 0 ? c.X : c.Y) < b);
                // An empty first or last band always fails. An empty inner band fails only when
                // thinner than 1.5 line heights: under 30 for a height of 20.
                if (!holds && (i == 0 || i == guide.Count - 2 || (b - a) < SliverLines * height)) return false;
            }
        return true;
    }

    /// <summary>Words just outside the frame are not part of a row or header the table cut off</summary>
    static bool RegionEdgesClear(GridTable table, TableScene scene, Evidence evidence)
    {
        double s = evidence.Scale;
        double x0 = table.Bbox[0], y0 = table.Bbox[1], x1 = table.Bbox[2], y1 = table.Bbox[3];
        var steps = new List<double>();
        for (int i = 0; i + 1 < table.Xs.Count; i++) steps.Add(table.Xs[i + 1] - table.Xs[i]);
        // The side distance is the median column width. Example: Xs [0,100,180,300] gives widths
        // 100, 80 and 120, so the median is 100.
        double slot = Py.Median(steps);
        var inside = scene.Inside.Select(u => u.Id).ToHashSet();
        double height = LineHeight(scene);
        var centres = scene.Centres;

        // True when the top or bottom grid rule covers the gap from a to b, that is, when the
        // frame's rule runs on out to the word.
        bool Horizontal(double a, double b)
        {
            double yMin = table.Ys[0], yMax = table.Ys[^1];
            return new[] { yMin, yMax }.Any(y => evidence.Horizontal.Coverage(s, a, b, y, true) >= RuleCoverage);
        }

        // These are outside words centred within the table's width that start within one line
        // height below the bottom or end within one line height above the top.
        var near = scene.Units.Where(u => !inside.Contains(u.Id) && x0 <= centres[u.Id].X && centres[u.Id].X < x1
                                          && ((0 <= u.Y0 - y1 && u.Y0 - y1 <= height) || (0 <= y0 - u.Y1 && y0 - u.Y1 <= height))).ToList();
        var inner = table.Xs.Skip(1).Take(table.Xs.Count - 2).ToList();
        // A nearby line split at the inner column dividers looks like a row the table left out.
        if (TableGrid.LinesOfUnits(near).Any(l => TableGrid.SplitsAtDividers(l, inner, height))) return false;
        foreach (var u in scene.Units)
        {
            if (inside.Contains(u.Id)) continue;
            double cy = (u.Y0 + u.Y1) / 2;
            if (!(y0 <= cy && cy < y1)) continue;
            // An outside word level with the table counts when it is within one median column
            // width of a side and a frame rule reaches it.
            bool matters =
                (0 <= x0 - u.X1 && x0 - u.X1 <= slot && Horizontal(u.X1, x0))
                || (0 <= u.X0 - x1 && u.X0 - x1 <= slot && Horizontal(x1, u.X0));
            if (matters) return false;
        }
        return true;
    }

    /// <summary>
    /// Decides whether an unruled side at x can stand, with outward -1 for the left side and +1 for
    /// the right.
    /// </summary>
    static bool SideIsClear(GridTable table, TableScene scene, Evidence evidence, double x, int outward)
    {
        var ys = table.Ys;
        var height = LineHeight(scene);
        var centres = scene.Centres;
        var inside = scene.Inside.Select(u => u.Id).ToHashSet();
        // This is the inner boundary of the outermost column on the tested side.
        double edge = outward < 0 ? table.Xs[1] : table.Xs[^2];

        // These are the row bands that have an inside word centred in that outermost column.
        var alongside = scene.Inside.Where(u => (centres[u.Id].X < edge) == (outward < 0))
            .Select(u => BandOf(ys, centres[u.Id].Y)).ToHashSet();
        // the bands the structure claims: a header above the ruled rows is never this side's verdict
        int header = TableGrid.HeaderBands(ys, table.Xs, scene.Inside, evidence, table.VirtualYs);
        var structured = Enumerable.Range(header, Math.Max(header, table.RowCount) - header).ToList();
        // These are the outside words lying beyond x, on the outward side.
        var around = scene.Units.Where(u => !inside.Contains(u.Id) && (centres[u.Id].X - x) * outward > 0).ToList();

        int proven = 0, contradicted = 0;
        foreach (int index in structured)
        {
            double top = ys[index], bottom = ys[index + 1];
            var insideBaselines = TableGrid.LinesOfUnits(scene.Inside.Where(u => top <= centres[u.Id].Y && centres[u.Id].Y < bottom))
                .Select(Baseline).ToList();
            foreach (var line in TableGrid.LinesOfUnits(around.Where(u => top <= centres[u.Id].Y && centres[u.Id].Y < bottom)))
            {
                // Lines that RuleBetween reports as separated from x by a vertical rule over this
                // row are skipped.
                if (evidence.Vertical.RuleBetween(evidence.Scale, top, bottom, x, outward > 0 ? line.Min(u => u.X0) : line.Max(u => u.X1), RuleCoverage)) continue;
                proven++;
                double baseline = Baseline(line);
                // An outside line on the same baseline as a table line, within a quarter of a line
                // height, suggests the row continues past this side.
                if (insideBaselines.Any(b => Math.Abs(baseline - b) <= AlignLines * height)) contradicted++;
            }
        }
        // Every body row needs a word in the outermost column. The side also fails when at least
        // one outside line was counted and all of them align with table lines.
        return structured.All(alongside.Contains) && !(proven > 0 && contradicted == proven);
    }
}
