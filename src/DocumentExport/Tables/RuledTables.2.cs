using System.Numerics;

namespace FastOCR.DocumentExport.Tables;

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
        var sq = new ulong[hi - lo][];
        for (int k = 0; k < sq.Length; k++)
        {
            sq[k] = new ulong[chunks];
            int x = lo + k;
            for (int p = topPx; p < bottomPx; p++)
            {
                if (cols[x * Height + p] != 0)
                {
                    sq[k][(p - topPx) >> 6] |= 1UL << ((p - topPx) & 63);
                }
            }
        }
        int run = 0;
        var o = new ulong[chunks];
        for (int k = 0; k < sq.Length; k++)
        {
            Array.Clear(o);
            // Up to window + 1 columns ending at column k are ORed, so a slightly slanted or
            // broken line still counts its rows once.
            for (int j = Math.Max(0, k - window); j <= k; j++)
            {
                for (int c = 0; c < chunks; c++)
                {
                    o[c] |= sq[j][c];
                }
            }
            int ones = 0;
            foreach (var v in o)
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
