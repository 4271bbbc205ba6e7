using System.Numerics;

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
    public static double RenderScale(double pageWidth, double pageHeight) =>
        TableRaster.RenderScale(pageWidth, pageHeight);

    // Machine-level failure names live with their owner (TableAcceptance);
    // this one is the gate's, a detector concern only.
    public const string WholeFailure = "whole_unit_in_one_cell";

    // Every candidate with its acceptance verdict: rule recovery, then the
    // rescue pass; a candidate whose cells cross a whole unit is rejected
    // with WholeFailure appended to its failures.
    // A failed pass warrants no geometry: detection returns no tables
    // and the page keeps its truthful full-page evidence (truthful
    // recall over confident slop).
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
            // the detector's promised degradation: a failed pass warrants
            // no geometry -- detection returns no tables, evidence stays as
            // captured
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

    // The on-disk shape of an accepted candidate:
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

internal readonly record struct Run(int Start, int End);

internal sealed class Mask
{
    private readonly bool runsAreRows;
    private byte[]? rowData;
    private byte[]? colData;

    public Mask(int width, int height, Run[][] runs, bool runsAreRows)
    {
        Width = width;
        Height = height;
        Runs = runs;
        this.runsAreRows = runsAreRows;
    }

    public Mask(int width, int height, byte[] rows)
    {
        Width = width;
        Height = height;
        Runs = [];
        runsAreRows = true;
        rowData = rows;
    }

    public int Width { get; }

    public int Height { get; }

    public Run[][] Runs { get; }

    /// <summary>Pixel (x, y) at <c>y * Width + x</c>.</summary>
    public byte[] Rows => rowData ??= runsAreRows && Runs.Length > 0
        ? FromRuns(Width, Height)
        : TableRaster.Transposed(Cols, Height, Width);

    public byte[] Cols => colData ??= !runsAreRows && Runs.Length > 0
        ? FromRuns(Height, Width)
        : TableRaster.Transposed(Rows, Width, Height);

    /// <summary>
    /// Run i fills plane i, each plane length pixels long, so rows hold Width pixels and columns
    /// hold Height.
    /// </summary>
    private byte[] FromRuns(int length, int planes)
    {
        var data = new byte[length * planes];
        for (int i = 0; i < Runs.Length; i++)
        {
            foreach (var (start, end) in Runs[i])
            {
                for (int p = start; p < end; p++)
                {
                    data[i * length + p] = 1;
                }
            }
        }
        return data;
    }

    /// <summary>
    /// <c>Info[(a + (b - a) * .1) * scale: (b - (b - a) * .1) * scale,
    /// fixedAt * scale - ep: fixedAt * scale + ep + 1].sum(axis) != 0</c>, counted.
    /// </summary>
    public double Coverage(double scale, double a, double b, double fixedAt, bool horizontal)
    {
        // The span is trimmed by a tenth at each end, so a 100-point span at scale 2 checks pixels
        // 20 to 180.
        int p0 = Py.Round((a + (b - a) * 0.1) * scale);
        int p1 = Py.Round((b - (b - a) * 0.1) * scale);
        int fixedPx = Py.Round(fixedAt * scale);
        // The band across the line is at least 2 pixels on each side of it, and widens with scale.
        int ep = Math.Max(2, Py.Round(scale));
        int axisLength = horizontal ? Height : Width;
        int otherLength = horizontal ? Width : Height;
        int otherLo = Math.Max(0, p0), otherHi = Math.Min(p1, axisLength > 0 ? otherLength : 0);
        // The band's low edge is clamped at 0 before slicing, so a line near the edge is not read
        // as a negative, end-relative index.
        var (sliceLo, sliceHi) = Py.Slice(Math.Max(0, fixedPx - ep), fixedPx + ep + 1, axisLength);
        if (otherHi <= otherLo || sliceHi <= sliceLo)
        {
            return 0.0;
        }
        int lit = 0;
        byte[] data = horizontal ? Rows : Cols;
        // Each position along the span counts once if any pixel in the band is lit, so coverage is
        // the lit share between 0 and 1.
        for (int other = otherLo; other < otherHi; other++)
        {
            for (int axis = sliceLo; axis < sliceHi; axis++)
            {
                if (data[axis * otherLength + other] != 0)
                {
                    lit++;
                    break;
                }
            }
        }
        return (double)lit / (otherHi - otherLo);
    }

    /// <summary>
    /// Whether, between two cell borders, some run of <c>scale</c> consecutive
    /// lit columns covers at least <paramref name="share"/> of the band.
    /// </summary>
    public bool RuleBetween(double scale, double top, double bottom, double a, double b, double share)
    {
        int lo = Py.Round(Math.Min(a, b) * scale), hi = Py.Round(Math.Max(a, b) * scale) + 1;
        int topPx = Py.Round((top + (bottom - top) * 0.1) * scale);
        int bottomPx = Py.Round((bottom - (bottom - top) * 0.1) * scale);
        lo = Math.Max(0, lo);
        hi = Math.Min(hi, Width);
        topPx = Math.Max(0, topPx);
        // With a zero-width mask the band is made empty so the method returns false without
        // reading pixels.
        bottomPx = Math.Min(bottomPx, Width > 0 ? Height : 0);
        if (hi <= lo || bottomPx <= topPx)
        {
            return false;
        }
        int span = bottomPx - topPx;
        int window = Math.Max(2, Py.Round(scale));
        int chunks = (span + 63) / 64;
        byte[] cols = Cols;
        // Each column's pixels in the band are packed 64 to a ulong so neighbouring columns can be
        // merged by OR.
        var packed = new ulong[hi - lo][];
        for (int k = 0; k < packed.Length; k++)
        {
            packed[k] = new ulong[chunks];
            int x = lo + k;
            for (int p = topPx; p < bottomPx; p++)
            {
                if (cols[x * Height + p] != 0)
                {
                    packed[k][(p - topPx) >> 6] |= 1UL << ((p - topPx) & 63);
                }
            }
        }
        int run = 0;
        var merged = new ulong[chunks];
        for (int k = 0; k < packed.Length; k++)
        {
            Array.Clear(merged);
            // Up to window + 1 columns ending at column k are ORed, so a slightly slanted or
            // broken line still counts its rows once.
            for (int j = Math.Max(0, k - window); j <= k; j++)
            {
                for (int c = 0; c < chunks; c++)
                {
                    merged[c] |= packed[j][c];
                }
            }
            int ones = 0;
            foreach (var v in merged)
            {
                ones += BitOperations.PopCount(v);
            }
            run = Math.Max(run, ones);
        }
        // The best merged window, measured against the band's height, must reach share.
        return run / (double)span >= share;
    }

    /// <summary>
    /// The lit pixels of planes <paramref name="start"/> to <paramref name="end"/>
    /// within <paramref name="lo"/> to <paramref name="hi"/>, the planes in
    /// <paramref name="skipped"/> left out; a negative start counts from 0.
    /// </summary>
    public int InkCount(bool byRow, int start, int end, int lo, int hi, ISet<int> skipped)
    {
        int length = byRow ? Height : Width;
        int otherLength = byRow ? Width : Height;
        byte[] data = byRow ? Rows : Cols;
        int from = Math.Max(0, lo), to = Math.Min(hi, otherLength);
        if (to <= from)
        {
            return 0;
        }
        int count = 0;
        // Planes are limited to the mask and a negative start counts from 0, unlike Slice; an end
        // before the start counts nothing.
        int upper = Math.Min(end, length), lower = Math.Max(0, start);
        for (int i = Math.Max(lower, upper), idx = lower; idx < i; idx++)
        {
            if (skipped.Contains(idx))
            {
                continue;
            }
            for (int x = from; x < to; x++)
            {
                // Only a value of exactly 1 counts as ink, the value FromRuns writes.
                if (data[idx * otherLength + x] == 1)
                {
                    count++;
                }
            }
        }
        return count;
    }
}

internal readonly record struct Ruling(double X, double Y, double W, double H, double[] Xs, double[] Ys);

/// <summary>
/// The scale and pixel masks behind the ruled-table decisions, with the
/// rulings found from them.
/// </summary>
internal sealed class Evidence
{
    public Evidence(double scale, Mask horizontal, Mask vertical, Mask ink)
    {
        Scale = scale;
        Horizontal = horizontal;
        Vertical = vertical;
        Ink = ink;
    }

    public double Scale { get; }

    public Mask Horizontal { get; }

    public Mask Vertical { get; }

    public Mask Ink { get; }

    public List<Ruling>? Rulings { get; set; }
}
