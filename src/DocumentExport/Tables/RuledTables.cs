namespace FastOCR.DocumentExport.Tables;

internal sealed record DetectedCell(
    int R, int C, int Rs, int Cs, IReadOnlyList<int> Words);

internal sealed record DetectedTable(
    IReadOnlyList<double> Box, int Rows, int Cols, IReadOnlyList<int> Widths,
    IReadOnlyList<DetectedCell> Cells);

// The detector everything else reads: rules into verdict-gated tables
// (RuledTables). Rule recovery draws on TableRaster; its model on
// TableGrid; acceptance judges through TableAcceptance. One shared result
// feeds structure and cell-centered text.
internal static class RuledTables
{
    // The scale the detector's thresholds are calibrated for (TableRaster).
    public static double CloudScale(double pageWidth, double pageHeight) =>
        TableRaster.CloudScale(pageWidth, pageHeight);

    // Machine-level failure names live with their owner (TableAcceptance);
    // this one is the gate's, a detector concern only.
    public const string WholeFailure = "whole_unit_in_one_cell";

    // Every candidate with its acceptance verdict: rule recovery, then the
    // rescue pass; a candidate whose cells cross a whole unit is rejected
    // with WholeFailure appended to its failures.
    // A failed pass warrants no geometry: detection returns no tables
    // and the page keeps its truthful full-page evidence (plan.md
    // "Integrity contract": truthful recall over confident slop).
    public static List<Candidate> Candidates(GrayImage gray, double pxPerPoint,
        IReadOnlyList<TableUnit> words)
    {
        // A page without drawn rules gets no candidates at all, and the grid is never built.
        if (!TableRaster.HasRules(gray, pxPerPoint))
            return [];
        try
        {
            var candidates = TableGrid.Finish(TableRaster.LineEvidence(gray, pxPerPoint), words);
            // A rescue failure is caught on its own so it cannot throw away candidates that Finish
            // already produced.
            try { candidates = TableGrid.Rescue(gray, pxPerPoint, words, candidates); }
            catch (PyException) { /* a failed rescue keeps the finished candidates */ }
            var wholeUnits = words.Where(w => w.Whole).ToList();
            // With no whole units the candidate list is returned unchanged.
            return wholeUnits.Count == 0 ? candidates
                : candidates.Select(candidate =>
                    CrossesCells(candidate.Table, wholeUnits)
                        ? new Candidate(candidate.Table,
                            new Verdict(false, [.. candidate.Verdict.Failed, WholeFailure]))
                        : candidate)
                    .ToList();
        }
        catch (PyException)
        {
            // the detector's promised degradation (plan.md "Integrity
            // contract"): a failed pass warrants no geometry -- detection
            // returns no tables, evidence stays as captured
            return [];
        }
    }

    // Only accepted candidates become the detected geometry.
    public static List<DetectedTable> Detect(GrayImage gray, double pxPerPoint,
        IReadOnlyList<TableUnit> words)
    {
        var byId = new Dictionary<int, TableUnit>();
        // TryAdd keeps the first unit for a duplicate id instead of throwing.
        foreach (var unit in words) byId.TryAdd(unit.Id, unit);
        return Candidates(gray, pxPerPoint, words)
            .Where(c => c.Verdict.Accepted)
            .Select(c => Record(c.Table, byId))
            .ToList();
    }

    // round(value, 2) for the stored value: formatted to two places with the
    // invariant culture and parsed back.
    public static double Round2(double value) =>
        double.Parse(value.ToString("F2",
            System.Globalization.CultureInfo.InvariantCulture),
            System.Globalization.CultureInfo.InvariantCulture);

    // The on-disk shape of an accepted candidate (plan.md evidence):
    // integer column widths on a 0-1000 horizontal scale, plus each cell's
    // ordered id-bearing words. The verdict travels separately so every
    // attempt can be recorded.
    public static DetectedTable Record(GridTable table, Dictionary<int, TableUnit> byId)
    {
        var xs = table.Xs;
        // If the first and last column positions coincide, total is zero and the division gives
        // non-finite positions.
        var total = xs[^1] - table.Xs[0];
        // Positions are rounded with Python's round() first; widths are the
        // differences of neighbouring positions
        var positions = xs.Select(x => Py.Round((x - table.Xs[0]) / total * 1000)).ToArray();
        var widths = new List<int>();
        // Widths are differences of rounded positions, so they always sum exactly to the rounded
        // span. Example: positions 0, 333, 667, 1000 give widths 333, 334, 333.
        for (var i = 0; i + 1 < positions.Length; i++) widths.Add(positions[i + 1] - positions[i]);

        var cells = table.Cells.Select(cell =>
        {
            // Word ids missing from byId are dropped instead of failing the lookup.
            var present = cell.WordIds.Where(byId.ContainsKey).Select(id => byId[id]).ToList();
            var ids = TableGrid.LinesOfUnits(present)
                .SelectMany(line => line.OrderBy(u => u.Id))
                .Select(u => u.Id).ToList();
            return new DetectedCell(cell.Row, cell.Col, cell.Rowspan, cell.Colspan, ids);
        }).ToList();
        return new DetectedTable(table.Bbox.Select(Round2).ToArray(), table.RowCount,
            table.ColCount, widths, cells);
    }

    // A whole unit must not overlap more than one cell by more than a point
    // on both axes: a unit wholly inside one cell merely stays a recorded
    // truth, but a unit spread over two or more cells means the table cut
    // through something that is one thing.
    private static bool CrossesCells(GridTable table, List<TableUnit> whole)
    {
        var rects = table.Cells.Select(c => TableAcceptance.CellRect(table, c)).ToList();
        // Overlap must exceed one point on both axes, so a unit just touching a neighbouring cell
        // border still counts as inside one cell.
        return whole.Any(unit => rects.Count(r =>
            Math.Min(unit.X1, r.X1) - Math.Max(unit.X0, r.X0) > 1.0
            && Math.Min(unit.Y1, r.Y1) - Math.Max(unit.Y0, r.Y0) > 1.0) > 1);
    }
}
