/*
 * Locates ruled tables in a grayscale page render. HasRules is a cheap gate that needs one long
 * dark row run and one long dark column run; LineEvidence or PaperEvidence then build an ink mask
 * by comparing a Gaussian blur with the original, PaperEvidence first whiting out word boxes so
 * text cannot feed the rules. InkEvidence keeps only dark runs that survive a 1-D opening per row,
 * and per column through a transpose. Segments turns connected runs into rule lines and
 * GridRegions merges touching rules into table boxes, both dividing pixels by Scale to report
 * points.
 */
namespace FastOCR.DocumentExport.Tables;

/// <summary>
/// Finds drawn table rules in a rendered page bitmap, a pixel at a time, per row and per column;
/// the pixel loops are the same for both orientations, hence the shared <see cref="Runs"/>.
/// </summary>
internal static class TableRaster
{
    /// <summary>
    /// The Pt values are lengths in points and become pixels when multiplied by the scale; at scale
    /// 3, MinRulePt 20 is a 60-pixel kernel and MinRegionWidthPt 80 needs 240 pixels.
    /// </summary>
    public const double MaxScale = 3.0;
    public const double MaxSide = 3000;
    public const float BlurSigma = 8.0f;
    public const int InkOffset = 15;
    public const double MinRulePt = 20, MinRuleVerticalPt = 8, MinRegionWidthPt = 80,
        MinRegionHeightPt = 30;
    public const int PrefilterGray = 220;
    public const double PrefilterHorizontalPt = 80, PrefilterVerticalPt = 30;
    /// <summary>
    /// Cap on the compressed grid InHole builds; past it InHole answers true without a fill, so the
    /// region counts as enclosed.
    /// </summary>
    public const int MaxHoleCells = 4_000_000;

    // The render scale, held to MaxScale and then to the point where neither side passes MaxSide.
    public static double RenderScale(double pageWidth, double pageHeight) =>
        Math.Min(MaxScale, MaxSide / Math.Max(pageWidth, pageHeight));

    // Tiled in 64-pixel bands so a column walk touches one cache-sized strip of the source at a time.
    public static byte[] Transposed(byte[] data, int width, int height)
    {
        // Source pixel (x, y) at y*width+x lands at x*height+y, so the result is height pixels
        // wide and width tall, its rows being the source columns.
        var output = new byte[data.Length];
        // Ceiling division: a height of 130 gives 3 bands of 64, 64 and 2 rows.
        var bands = (height + 64 - 1) / 64;
        // Each band writes only its own y values, so the parallel bodies never write the same
        // output slot.
        Parallel.For(0, bands, band =>
        {
            var start = band * 64;
            var stop = Math.Min(start + 64, height);
            for (var xStart = 0; xStart < width; xStart += 64)
            {
                var xStop = Math.Min(xStart + 64, width);
                for (var y = start; y < stop; y++)
                    for (var x = xStart; x < xStop; x++)
                        output[x * height + y] = data[y * width + x];
            }
        });
        return output;
    }

    // 80 and 30 are points: only a rule this long or this tall on the page can ever be one of the
    // minimums the region floor is made of, so a render that cannot reach one has nothing to wait for.
    public static bool HasRules(GrayImage gray, double pxPerPoint)
    {
        var (width, height) = (gray.Width, gray.Height);
        // A render larger than MaxSide was never produced by RenderScale, so it is refused rather
        // than scanned.
        if (Math.Max(width, height) > MaxSide) return false;
        // Rounded to pixels and at least 1; at 3 pixels per point a row needs a dark run of 240
        // pixels and a column one of 90.
        var minH = Math.Max(1, Py.Round(PrefilterHorizontalPt * pxPerPoint));
        var minV = Math.Max(1, Py.Round(PrefilterVerticalPt * pxPerPoint));
        var px = gray.Pixels;
        var any = false;
        // The row pass stops at the first qualifying run and the column pass runs only if one was
        // found, so both orientations are needed for true.
        for (var y = 0; y < height && !any; y++)
        {
            var run = 0;
            var row = y * width;
            for (var x = 0; x < width; x++)
            {
                // Gray below 220 counts as dark; any lighter pixel resets the run.
                if (px[row + x] < PrefilterGray) { run++; if (run >= minH) { any = true; break; } }
                else run = 0;
            }
        }
        if (!any) return false;
        for (var x = 0; x < width; x++)
        {
            var run = 0;
            for (var y = 0; y < height; y++)
            {
                if (px[y * width + x] < PrefilterGray)
                {
                    run++;
                    if (run >= minV) return true;
                }
                else run = 0;
            }
        }
        return false;
    }

    // The blurred image exceeds the original wherever dark ink has its darkness spread around it;
    // paper and paper-only edges score zero and are never mistaken for ink this way.
    static byte[] InkPixels(byte[] blurred, byte[] gray)
    {
        var ink = new byte[gray.Length];
        // Byte operands subtract as ints, so a pixel lighter than its blur goes negative without
        // wrapping: gray 40 under blur 200 scores 160 and is ink, gray 60 under blur 70 scores 10
        // and is not.
        for (var i = 0; i < gray.Length; i++)
            if (blurred[i] - gray[i] >= InkOffset) ink[i] = 1;
        return ink;
    }

    public static Evidence LineEvidence(GrayImage gray, double scale)
    {
        var blurred = PilBlur.Gaussian(gray.Pixels, gray.Width, gray.Height, BlurSigma, 3);
        return InkEvidence(InkPixels(blurred, gray.Pixels), gray.Width, gray.Height, scale, null);
    }

    public static Evidence PaperEvidence(GrayImage gray, double scale,
        IReadOnlyList<TableUnit> units)
    {
        var width = gray.Width;
        var height = gray.Height;
        // Units sharing a SourceWord merge into one box by the min and max of their corners; order
        // keeps first-seen order for painting.
        var bounds = new Dictionary<int, double[]>();
        var order = new List<int>();
        foreach (var unit in units)
        {
            if (bounds.TryGetValue(unit.SourceWord, out var box))
                bounds[unit.SourceWord] = [Math.Min(box[0], unit.X0), Math.Min(box[1], unit.Y0),
                    Math.Max(box[2], unit.X1), Math.Max(box[3], unit.Y1)];
            else { bounds[unit.SourceWord] = [unit.X0, unit.Y0, unit.X1, unit.Y1]; order.Add(unit.SourceWord); }
        }
        var paper = new bool[width * height];
        foreach (var unitTag in order)
        {
            var box = bounds[unitTag];
            // Boxes are in points; scaled edges are rounded and the right and bottom made
            // inclusive by subtracting 1, so a box from 10 to 20 at scale 3 covers pixels 30 to
            // 59.
            var left = Math.Max(0, Py.Round(box[0] * scale));
            var top = Math.Max(0, Py.Round(box[1] * scale));
            var right = Math.Min(width - 1, Py.Round(box[2] * scale) - 1);
            var bottom = Math.Min(height - 1, Py.Round(box[3] * scale) - 1);
            // These two checks drop boxes that round to zero size before clamping; the next drops
            // boxes that clamp to nothing because they lie off the image.
            if (Py.Round(box[2] * scale) - 1 < Py.Round(box[0] * scale)) continue;
            if (Py.Round(box[3] * scale) - 1 < Py.Round(box[1] * scale)) continue;
            if (right < left || bottom < top) continue;
            for (var y = top; y <= bottom; y++)
                for (var x = left; x <= right; x++)
                    paper[y * width + x] = true;
        }
        // Painting word areas white on a copy keeps their glyphs from darkening the blur, and any
        // ink then found inside them is cleared.
        var masked = (byte[])gray.Pixels.Clone();
        for (var i = 0; i < masked.Length; i++) if (paper[i]) masked[i] = 255;
        var ink = InkPixels(PilBlur.Gaussian(masked, width, height, BlurSigma, 3), gray.Pixels);
        for (var i = 0; i < ink.Length; i++) if (paper[i]) ink[i] = 0;
        // The evidence's ink mask comes from the unmasked page and still holds text; only rule
        // detection uses the paper-masked ink.
        return InkEvidence(InkPixels(PilBlur.Gaussian(gray.Pixels, width, height, BlurSigma, 3),
            gray.Pixels), width, height, scale, ink);
    }

    public static Evidence InkEvidence(byte[] ink, int width, int height, double scale,
        byte[]? ruleInk)
    {
        var rules = ruleInk ?? ink;
        // Kernels are at least 30 pixels across and 15 down; at scale 3 they are 60 and 24.
        var horizontal = Runs(rules, width, height, Math.Max(30, Py.Round(MinRulePt * scale)));
        // Transposing turns columns into rows so Runs can scan them; the vertical result is
        // indexed by x, with run positions in y.
        var vertical = Runs(Transposed(rules, width, height), height, width,
            Math.Max(15, Py.Round(MinRuleVerticalPt * scale)));
        return new Evidence(scale,
            new Mask(width, height, horizontal, true),
            new Mask(width, height, vertical, false),
            new Mask(width, height, ink));
    }

    /// <summary>
    /// Finds what remains of one dark run [start, end) after a 1-D opening with a kernel-long
    /// window: shrunkStart..shrunkEnd are the window centres that fit in the run, which are then
    /// grown back, and a side at 0 or length is not eroded. With kernel 61, radius 30, length 200:
    /// run 10..80 gives centres 40..49 and result 10..80; run 10..50 gives 40 &gt; 19 and null; run
    /// 0..40 gives centres 0..9 and result 0..40.
    /// </summary>
    public static Run? Opened(int start, int end, int length, int kernel)
    {
        var radius = kernel / 2;
        var shrunkStart = start == 0 ? 0 : start + radius;
        var shrunkEnd = end == length ? length - 1 : end - kernel + radius;
        if (shrunkStart > shrunkEnd) return null;
        return new Run(Math.Max(0, shrunkStart + radius - kernel + 1),
            Math.Min(length - 1, shrunkEnd + radius) + 1);
    }

    public static Run[][] Runs(byte[] pixels, int width, int height, int kernel)
    {
        // Rows are scanned in parallel, each writing only its own slot; each row's runs come out
        // left to right with End exclusive, the order Components needs.
        var output = new Run[height][];
        Parallel.For(0, height, y =>
        {
            var row = y * width;
            var record = new List<Run>();
            var x = 0;
            while (x < width)
            {
                if (pixels[row + x] == 0) { x++; continue; }
                var start = x;
                while (x < width && pixels[row + x] != 0) x++;
                // A shorter run survives only by touching the page edge, where the kernel has nothing
                // past the end to shrink the end by; an interior shorter run erodes away exactly.
                if (x - start >= kernel || start == 0 || x == width)
                {
                    var opened = Opened(start, x, width, kernel);
                    if (opened is { } run) record.Add(run);
                }
            }
            output[y] = record.ToArray();
        });
        return output;
    }

    /// <summary>
    /// Ordering by X0, then Y0, X1, Y1 lets GridRegions sort pieces left to right for its sweep.
    /// </summary>
    readonly record struct Rect(int X0, int Y0, int X1, int Y1) : IComparable<Rect>
    {
        public int CompareTo(Rect other)
        {
            var c = X0.CompareTo(other.X0); if (c != 0) return c;
            c = Y0.CompareTo(other.Y0); if (c != 0) return c;
            c = X1.CompareTo(other.X1); return c != 0 ? c : Y1.CompareTo(other.Y1);
        }
    }

    /// <summary>
    /// Labels connected runs across adjacent rows with union-find, each run starting as its own
    /// set. A run joins every previous-row run whose span overlaps it or meets it end to start, so
    /// diagonal contact also connects. Each root's bounds hold first row, first column, the row
    /// past the last and the column past the last.
    /// </summary>
    public static List<(int, int, int, int)> Components(Run[][] lines)
    {
        var parent = new List<int>();
        int Root(int start)
        {
            var r = start;
            // Path halving: each step points a node at its grandparent, keeping later lookups
            // short.
            while (parent[r] != r) { parent[r] = parent[parent[r]]; r = parent[r]; }
            return r;
        }
        var bounds = new List<int[]>();
        var active = new List<(int, int, int)>();
        for (var y = 0; y < lines.Length; y++)
        {
            var current = new List<(int, int, int)>();
            var cursor = 0;
            foreach (var run in lines[y])
            {
                var start = run.Start;
                var end = run.End;
                var id = parent.Count;
                parent.Add(id);
                bounds.Add([y, start, y + 1, end]);
                current.Add((start, end, id));
                while (cursor < active.Count && active[cursor].Item2 < start) cursor++;
                for (var k = cursor; k < active.Count && active[k].Item1 <= end; k++)
                {
                    var (_, _, other) = active[k];
                    if (Root(id) != Root(other))
                    {
                        var priorRoot = Root(other);
                        // The other set is hung under this run's root and its bounds folded in;
                        // non-root bounds go stale but only roots are read.
                        parent[priorRoot] = Root(id);
                        var priorBounds = bounds[priorRoot];
                        bounds[Root(id)][0] = Math.Min(bounds[Root(id)][0], priorBounds[0]);
                        bounds[Root(id)][1] = Math.Min(bounds[Root(id)][1], priorBounds[1]);
                        bounds[Root(id)][2] = Math.Max(bounds[Root(id)][2], priorBounds[2]);
                        bounds[Root(id)][3] = Math.Max(bounds[Root(id)][3], priorBounds[3]);
                    }
                }
            }
            active = current;
        }
        var regions = new List<(int, int, int, int)>();
        for (var i = 0; i < parent.Count; i++)
            if (Root(i) == i)
                regions.Add((bounds[i][0], bounds[i][1], bounds[i][2], bounds[i][3]));
        return regions;
    }

    public static List<(double, double, double, double)> Segments(Evidence evidence, bool horizontal)
    {
        var scale = evidence.Scale;
        var output = new List<(double, double, double, double)>();
        if (horizontal)
            foreach (var (firstRow, firstX, lastRow, lastX) in Components(evidence.Horizontal.Runs))
            {
                var x0 = firstX / scale;
                var y = firstRow / scale;
                var length = (lastX - firstX) / scale;
                var thickness = (lastRow - firstRow) / scale;
                // In points, a horizontal component must be over 25 long and under 3 thick, and
                // becomes a line through its middle: at scale 3, rows 300..306 and columns 90..390
                // give length 100, thickness 2 and the line from (30, 101) to (130, 101).
                if (length > 25 && thickness < 3)
                    output.Add((x0, y + thickness / 2.0, x0 + length, y + thickness / 2.0));
            }
        else
            foreach (var (firstRow, firstY, lastRow, lastY) in Components(evidence.Vertical.Runs))
            {
                // Vertical runs come from the transposed image, so the component's row axis is x
                // and its column axis is y.
                var x = firstRow / scale;
                var y0 = firstY / scale;
                var length = (lastY - firstY) / scale;
                var thickness = (lastRow - firstRow) / scale;
                if (length > 10 && thickness < 3)
                    output.Add((x + thickness / 2.0, y0, x + thickness / 2.0, y0 + length));
            }
        return output;
    }

    /// <summary>
    /// Binary search for the last position holding a value at most v, or -1 below all: in [2, 5,
    /// 9], v 5 and v 6 both give 1 and v 1 gives -1.
    /// </summary>
    static int IndexOf(List<int> sorted, int v)
    {
        var low = 0;
        var high = sorted.Count;
        while (low < high)
        {
            var mid = (low + high) / 2;
            if (v < sorted[mid]) high = mid; else low = mid + 1;
        }
        return low - 1;
    }

    /// <summary>
    /// Decides whether the seed cell is enclosed by the rects on a grid compressed to their
    /// distinct edges plus the seed cell. An extra cut below the minimum and above the maximum
    /// makes a border no rect covers; a flood fill from the seed that reaches it has escaped and
    /// returns false, otherwise the result is true.
    /// </summary>
    static bool InHole(List<Rect> rects, (int, int) seed)
    {
        var cutsX = new SortedSet<int> { seed.Item1, seed.Item1 + 1 };
        var cutsY = new SortedSet<int> { seed.Item2, seed.Item2 + 1 };
        foreach (var r in rects) { cutsX.Add(r.X0); cutsX.Add(r.X1); cutsY.Add(r.Y0); cutsY.Add(r.Y1); }
        var xs = new List<int>(cutsX.Count + 2) { cutsX.Min - 1 };
        xs.AddRange(cutsX);
        xs.Add(cutsX.Max + 1);
        var ys = new List<int>(cutsY.Count + 2) { cutsY.Min - 1 };
        ys.AddRange(cutsY);
        ys.Add(cutsY.Max + 1);
        var width = xs.Count - 1;
        var height = ys.Count - 1;
        // Long multiplication avoids int overflow; an oversized grid is reported as enclosed
        // without a fill.
        if ((long)width * height > MaxHoleCells) return true;
        var blocked = new byte[width * height];
        foreach (var r in rects)
        {
            var x0 = IndexOf(xs, r.X0);
            var x1 = IndexOf(xs, r.X1);
            var y0 = IndexOf(ys, r.Y0);
            var y1 = IndexOf(ys, r.Y1);
            // Each rect blocks the cells from its X0 cut up to, not including, its X1 cut, and
            // likewise in y.
            for (var yy = y0; yy < Math.Max(y0, y1); yy++)
                for (var xx = x0; xx < Math.Max(x0, x1); xx++)
                    blocked[yy * width + xx] = 1;
        }
        var start = (IndexOf(xs, seed.Item1), IndexOf(ys, seed.Item2));
        var seen = new bool[width * height];
        seen[start.Item2 * width + start.Item1] = true;
        var stack = new Stack<(int, int)>();
        stack.Push(start);
        ReadOnlySpan<(int, int)> steps = [(-1, 0), (1, 0), (0, -1), (0, 1)];
        while (stack.Count > 0)
        {
            var (x, y) = stack.Pop();
            // Returning on any border cell also keeps the neighbour indexes below inside the
            // array.
            if (x == 0 || y == 0 || x == width - 1 || y == height - 1) return false;
            foreach (var (dx, dy) in steps)
            {
                var nx = x + dx;
                var ny = y + dy;
                var idx = ny * width + nx;
                if (!seen[idx] && blocked[idx] == 0) { seen[idx] = true; stack.Push((nx, ny)); }
            }
        }
        return true;
    }

    /// <summary>
    /// Merges rule runs into table boxes: each run becomes a rectangle padded by one pixel,
    /// touching rectangles join, joined groups spanning at least 80 by 30 points become candidates,
    /// and a candidate lying in an enclosed cell of another is dropped. Results are (x, y, width,
    /// height) in points, unlike the endpoint pairs from Segments.
    /// </summary>
    public static List<(double, double, double, double)> GridRegions(Evidence evidence)
    {
        var scale = evidence.Scale;
        var width = evidence.Horizontal.Width;
        var height = evidence.Horizontal.Height;
        var pieces = new List<Rect>();
        // A horizontal run at row y, x 50..200, with y 100 becomes (49, 99, 201, 102), and a
        // vertical run at x 200, y 100..300 becomes (199, 99, 202, 301), so a corner where they
        // meet overlaps.
        for (var y = 0; y < evidence.Horizontal.Runs.Length; y++)
            foreach (var run in evidence.Horizontal.Runs[y])
                pieces.Add(new Rect(
                    Math.Max(0, run.Start - 1), Math.Max(0, y - 1),
                    Math.Min(width, run.End + 1), Math.Min(height, y + 2)));
        for (var x = 0; x < evidence.Vertical.Runs.Length; x++)
            foreach (var run in evidence.Vertical.Runs[x])
                pieces.Add(new Rect(
                    Math.Max(0, x - 1), Math.Max(0, run.Start - 1),
                    Math.Min(width, x + 2), Math.Min(height, run.End + 1)));
        pieces.Sort();
        var parent = Enumerable.Range(0, pieces.Count).ToArray();
        int Root(int start)
        {
            var r = start;
            while (parent[r] != r) { parent[r] = parent[parent[r]]; r = parent[r]; }
            return r;
        }
        var touching = new List<(int, int, int, int)>();
        var joined = new SortedSet<int>();
        for (var i = 0; i < pieces.Count; i++)
        {
            var piece = pieces[i];
            if (touching.Count > 0)
            {
                // Pieces arrive by ascending X0, so one whose X1 is below this X0 can reach no
                // later piece; the rest already overlap in x, and a closed y overlap decides the
                // join.
                touching = touching.Where(r => r.Item1 >= piece.X0).ToList();
                foreach (var (_, left, right, prior) in touching)
                {
                    if (left <= piece.Y1 && piece.Y0 <= right)
                    {
                        parent[Root(prior)] = Root(i);
                        // Only pieces that joined another end up in joined, so a lone rule never
                        // forms a region.
                        joined.Add(i);
                        joined.Add(prior);
                    }
                }
            }
            touching.Add((piece.X1, piece.Y0, piece.Y1, i));
        }
        var groups = new Dictionary<int, List<Rect>>();
        var roots = new List<int>();
        foreach (var p in joined)
        {
            var root = Root(p);
            if (!groups.TryGetValue(root, out var list)) { list = []; groups[root] = list; roots.Add(root); }
            list.Add(pieces[p]);
        }
        var candidates = new List<(Rect, List<Rect>)>();
        foreach (var root in roots)
        {
            var rs = groups[root];
            var region = new Rect(
                rs.Min(r => r.X0), rs.Min(r => r.Y0),
                rs.Max(r => r.X1), rs.Max(r => r.Y1));
            if ((region.X1 - region.X0) / scale >= MinRegionWidthPt &&
                (region.Y1 - region.Y0) / scale >= MinRegionHeightPt)
                candidates.Add((region, rs));
        }
        var kept = new List<Rect>();
        for (var k = 0; k < candidates.Count; k++)
        {
            var (region, rs) = candidates[k];
            // The seed is the pixel just above the topmost, then leftmost, piece of this group.
            var anchor = rs[0];
            foreach (var r in rs) if (r.Y0 < anchor.Y0 || (r.Y0 == anchor.Y0 && r.X0 < anchor.X0)) anchor = r;
            var seed = (anchor.X0, anchor.Y0 - 1);
            var isHole = false;
            for (var other = 0; other < candidates.Count; other++)
            {
                if (other == k) continue;
                var (container, rects) = candidates[other];
                // A candidate boxed inside another whose seed cannot escape that other's rules
                // sits in one of its cells and is not kept.
                if (container.X0 <= region.X0 && container.Y0 <= region.Y0 &&
                    container.X1 >= region.X1 && container.Y1 >= region.Y1 &&
                    InHole(rects, seed))
                { isHole = true; break; }
            }
            if (!isHole) kept.Add(region);
        }
        return kept.Select(b => (b.X0 / scale, b.Y0 / scale,
            (b.X1 - b.X0) / scale, (b.Y1 - b.Y0) / scale)).ToList();
    }
}
