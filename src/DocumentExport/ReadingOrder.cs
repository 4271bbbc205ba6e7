/*
 * Orders text segments for reading by recursively splitting them into side-by-side columns at
 * vertical gutters or, failing that, into horizontal bands at vertical gaps. Order drives the
 * recursion: ColumnsOf finds gutters with Gaps or SoftGutters and deals each segment, or its split
 * pieces, into a column, the head or the tail, while Bands slices by y and rejoins bands that
 * still form columns. Sub-results come back as groups of segments whose inner order was fixed by
 * column layout, and Apply splices those groups into plain key order. The contexts object is
 * handed each group through Fresh before that group is read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FastOCR.DocumentExport;

/// <summary>
/// unit is the length scale for every threshold here: gutters must be 0.3 units wide, spans are
/// trimmed by half a unit, and columns need a median width of three units.
/// </summary>
internal sealed class ReadingOrder(double unit, Contexts contexts)
{
    /// <summary>
    /// Returns the reading sequence plus the groups whose order was fixed by column layout; Groups
    /// stays empty when no column split is found at any depth.
    /// </summary>
    public (List<Segment> Ordered, List<List<Segment>> Groups) Order(List<Segment> segments)
    {
        // Zero or one segment is already ordered, and the input list itself is returned rather
        // than a copy.
        if (segments.Count <= 1)
        {
            return (segments, []);
        }

        var columns = ColumnsOf(segments);
        if (columns != null)
        {
            // If segment keys already run column by column, that order is kept and the
            // row-alignment test is skipped.
            var engine = EngineOrder(columns.Groups);
            var across = false;
            if (engine == null)
            {
                // Any adjacent pair of columns whose lines line up as rows drops the column split,
                // and the segments fall through to banding below.
                for (var index = 0; index + 1 < columns.Groups.Count; index++)
                {
                    if (RowsAcross(columns.Groups[index], columns.Groups[index + 1]))
                    {
                        across = true;
                        break;
                    }
                }
            }

            if (engine != null || !across)
            {
                // With no head or tail, each column is ordered on its own and only its inner
                // groups become patches; the columns are not fixed as one group, so Apply puts key
                // order between and around those patches.
                if (columns.Head.Count == 0 && columns.Tail.Count == 0 && engine != null)
                {
                    var patches = new List<List<Segment>>();
                    foreach (var group in engine)
                    {
                        contexts.Fresh(group);
                        patches.AddRange(Order(group).Groups);
                    }

                    return (Apply(patches, engine.SelectMany(g => g).ToList()), patches);
                }

                // Otherwise the columns are read whole, from the right when the text is mostly
                // right-to-left script, with head segments first and tail segments last.
                var sequence = RightToLeft(segments) ? Enumerable.Reverse(columns.Groups).ToList() : columns.Groups;
                var reading = new List<Segment>();
                foreach (var segment in columns.Head)
                {
                    contexts.Fresh([segment]);
                }
                reading.AddRange(columns.Head);
                foreach (var group in sequence)
                {
                    contexts.Fresh(group);
                    reading.AddRange(Order(group).Ordered);
                }
                foreach (var segment in columns.Tail)
                {
                    contexts.Fresh([segment]);
                }
                reading.AddRange(columns.Tail);

                // The whole reading is returned as one group so an enclosing call's Apply keeps it
                // intact.
                return (reading, [reading]);
            }
        }

        // Reached when no columns were found or they read as rows across: slice at vertical gaps
        // instead.
        var groups = Bands(segments);
        if (groups.Count <= 1)
        {
            // A single band has no further structure, so plain key order is used.
            return ([.. segments.OrderBy(s => s.Key)], []);
        }

        var ordered = new List<List<Segment>>();
        foreach (var group in groups)
        {
            // Only each band's groups are kept; segments outside every group are placed by Apply
            // in key order.
            ordered.AddRange(Order(group).Groups);
        }

        return (Apply(ordered, segments), ordered);
    }

    /// <summary>
    /// Splices each patch into key order at the position of its earliest segment. A segment whose
    /// Key appears among a patch's words stands for that patch: the first such segment emits the
    /// whole patch, later ones emit nothing. Example: keys 2, 5, 6, 9 with one patch holding words
    /// 5 and 6 give segment 2, the patch, then segment 9.
    /// </summary>
    private static List<Segment> Apply(List<List<Segment>> patches, List<Segment> segments)
    {
        var owner = new Dictionary<int, int>();
        for (var index = 0; index < patches.Count; index++)
        {
            foreach (var segment in patches[index])
            {
                foreach (var word in segment.Words)
                {
                    // A word in more than one patch ends up owned by the last of them.
                    owner[word] = index;
                }
            }
        }

        var ordered = new List<Segment>();
        var placed = new HashSet<int>();
        foreach (var segment in segments.OrderBy(s => s.Key))
        {
            if (!owner.TryGetValue(segment.Key, out var patch))
            {
                ordered.Add(segment);
            }
            else if (placed.Add(patch))
            {
                ordered.AddRange(patches[patch]);
            }
        }

        return ordered;
    }

    /// <summary>
    /// Accepts the existing key order only when each column holds one unbroken run of keys, and
    /// returns the columns in the order their runs appear. Example: keys 1 and 2 in column 0 and 3
    /// and 4 in column 1 give runs 0, 1 and both columns; keys 1 and 3 in column 1 with 2 in column
    /// 0 give runs 1, 0, 1 and null.
    /// </summary>
    private static List<List<Segment>>? EngineOrder(List<List<Segment>> groups)
    {
        var owner = new Dictionary<int, int>();
        for (var index = 0; index < groups.Count; index++)
        {
            foreach (var segment in groups[index])
            {
                // A key shared by segments in several columns counts only for the last of those
                // columns.
                owner[segment.Key] = index;
            }
        }

        var sections = new List<int>();
        foreach (var word in owner.Keys.Order())
        {
            if (sections.Count == 0 || sections[^1] != owner[word])
            {
                sections.Add(owner[word]);
            }
        }

        return sections.Count == groups.Count ? sections.Select(index => groups[index]).ToList() : null;
    }

    // Right-to-left scripts come out reversed when dealt left to right, so the groups are walked
    // from the right instead.
    private static bool RightToLeft(List<Segment> segments)
    {
        var right = 0;
        var left = 0;
        foreach (var segment in segments)
        {
            // Scalars in the listed right-to-left blocks count one way; other scalars count only
            // when ExportText.IsLetter accepts them.
            foreach (var scalar in segment.Words.SelectMany(w => ExportText.Scalars(segment.Page.Texts[w])))
            {
                if (scalar is (>= 0x590 and <= 0x8FF) or (>= 0xFB1D and <= 0xFDFF) or (>= 0xFE70 and <= 0xFEFF))
                {
                    right++;
                }
                else if (ExportText.IsLetter(scalar))
                {
                    left++;
                }
            }
        }

        // A tie reads left to right.
        return right > left;
    }

    /// <summary>
    /// Returns null unless every column passes IsTextColumn, or when a segment straddles a gutter
    /// that it can neither be split at nor moved above or below.
    /// </summary>
    private Columns? ColumnsOf(List<Segment> segments)
    {
        // Segments wider than two units lose half a unit at each side so slight overlaps do not
        // close a gutter; with unit 10, a segment from 0 to 100 spans 5 to 95, while one from 0 to
        // 15 stays whole.
        var shrink = unit / 2;
        var spans = segments.Select(s => s.Rect.Width > 4 * shrink
            ? (s.Rect.X0 + shrink, s.Rect.X1 - shrink) : (s.Rect.X0, s.Rect.X1)).ToList();

        // Gaps that no trimmed span touches come first; gutters crossed by a few segments are
        // tried only if there are none.
        var gutters = Gaps(spans, 0.3 * unit);
        if (gutters.Count == 0)
        {
            gutters = SoftGutters(segments, spans);
        }
        if (gutters.Count == 0)
        {
            return null;
        }

        var columns = new Columns(gutters.Count + 1);
        for (var position = 0; position < segments.Count; position++)
        {
            var segment = segments[position];
            var pending = new List<(Segment Segment, (double Left, double Right) Span)>
            {
                (segment, spans[position]),
            };
            var accepted = false;
            // Gutters come sorted left to right, so each later gutter sees the pieces left by
            // earlier cuts.
            foreach (var (left, right) in gutters)
            {
                var center = (left + right) / 2;
                var next = new List<(Segment Segment, (double Left, double Right) Span)>();
                foreach (var (piece, span) in pending)
                {
                    if (!(span.Left < center && center < span.Right))
                    {
                        next.Add((piece, span));
                        continue;
                    }

                    // A piece crossing a gutter's center is cut there, and the pieces take their
                    // own untrimmed rectangles as spans.
                    var halves = piece.Split(center, unit / 2);
                    if (halves != null)
                    {
                        next.Add((halves.Value.Item1, (halves.Value.Item1.Rect.X0, halves.Value.Item1.Rect.X1)));
                        next.Add((halves.Value.Item2, (halves.Value.Item2.Rect.X0, halves.Value.Item2.Rect.X1)));
                        continue;
                    }

                    // If it cannot be cut, the whole original segment goes before or after the
                    // columns by its Edge against all other segments, and any pieces already cut
                    // from it are dropped.
                    var rest = segments.ToList();
                    rest.RemoveAt(position);
                    var side = segment.Edge(rest);
                    switch (side)
                    {
                        case -1:
                            columns.Head.Add(segment);
                            break;
                        case 1:
                            columns.Tail.Add(segment);
                            break;
                        default:
                            // A straddler that belongs neither above nor below means the segments
                            // have no columns.
                            return null;
                    }

                    accepted = true;
                    break;
                }

                if (accepted)
                {
                    break;
                }

                pending = next;
            }

            if (!accepted)
            {
                foreach (var (piece, _) in pending)
                {
                    // The column index is the number of gutter centers left of the piece's
                    // midpoint.
                    columns.Groups[gutters.Count(g => piece.Rect.MidX > (g.Left + g.Right) / 2)].Add(piece);
                }
            }
        }

        return columns.Groups.All(IsTextColumn) ? columns : null;
    }

    /// <summary>
    /// A column needs at least two segments, a median width of three units and a median of 20
    /// non-space scalars per segment.
    /// </summary>
    private bool IsTextColumn(List<Segment> group) =>
        group.Count >= 2
        && ExportLayout.Median(group.Select(s => s.Rect.Width).ToList()) >= 3 * unit
        && Characters(group) >= 20;

    /// <summary>
    /// Median over segments of each one's non-space scalar count, summed across its words.
    /// </summary>
    private static double Characters(List<Segment> group) =>
        ExportLayout.Median(group.Select(s => (double)s.Words.Sum(w => ExportText.Scalars(s.Page.Texts[w]).Count(scalar => scalar != 32))).ToList());

    /// <summary>
    /// Columns that both reach a median of 20 characters are never rows. Otherwise it holds when
    /// 90% of the lines in the group with fewer lines have a partner that overlaps vertically by
    /// 70% of the shorter height and starts within 25% of it; for heights 10 and 12 that means 7 of
    /// overlap and tops at most 2.5 apart.
    /// </summary>
    private static bool RowsAcross(List<Segment> a, List<Segment> b)
    {
        if (Math.Min(Characters(a), Characters(b)) >= 20)
        {
            return false;
        }

        var (smaller, other) = a.Count > b.Count ? (b, a) : (a, b);
        return smaller.Count(line => other.Any(o =>
            Math.Min(line.Rect.Y1, o.Rect.Y1) - Math.Max(line.Rect.Y0, o.Rect.Y0)
                >= 0.7 * Math.Min(line.Rect.Height, o.Rect.Height)
            && Math.Abs(line.Rect.Y0 - o.Rect.Y0) <= 0.25 * Math.Min(line.Rect.Height, o.Rect.Height)))
            >= 0.9 * smaller.Count;
    }

    // Gaps that a few pieces cross may still be real gutters, as long as each crossing piece can be
    // split at the gap or set above or below the columns.
    private List<(double Left, double Right)> SoftGutters(List<Segment> segments, List<(double Left, double Right)> spans)
    {
        // One crossing segment is allowed per 20 segments, with at least one: 45 segments allow 2.
        var allowed = Math.Max(1, segments.Count / 20);
        // Candidates are the intervals between consecutive distinct span edges.
        var edges = spans.SelectMany(s => new[] { s.Left, s.Right }).Order().ToArray();
        var bounds = new List<double>();
        foreach (var edge in edges)
        {
            if (bounds.Count == 0 || bounds[^1] != edge)
            {
                bounds.Add(edge);
            }
        }

        var gutters = new List<(double Left, double Right)>();
        for (var index = 0; index + 1 < bounds.Count; index++)
        {
            var left = bounds[index];
            var right = bounds[index + 1];
            if (right - left < 0.3 * unit)
            {
                continue;
            }

            var middle = (left + right) / 2;
            var crossing = Enumerable.Range(0, segments.Count)
                .Where(k => spans[k].Left < middle && middle < spans[k].Right).ToList();
            // A candidate needs between one and the allowed number of crossing segments.
            if (crossing.Count == 0 || crossing.Count > allowed)
            {
                continue;
            }

            var rest = Enumerable.Range(0, segments.Count)
                .Where(k => !crossing.Contains(k)).Select(k => segments[k]).ToList();
            // Each crossing segment must split at the middle or have a nonzero Edge against the
            // segments that do not cross.
            if (!crossing.All(k => segments[k].Split(middle, unit / 2) != null || segments[k].Edge(rest) != 0))
            {
                continue;
            }

            // Requiring spans on either side keeps the page edge from being taken for a gutter.
            if (spans.Count(s => s.Right <= left) >= 2 && spans.Count(s => s.Left >= right) >= 2)
            {
                gutters.Add((left, right));
            }
        }

        return gutters;
    }

    /// <summary>
    /// Cuts at every vertical gap between y spans, then merges each band into the previous one
    /// while the joined set still yields columns, so a column layout cut by a blank line stays
    /// together.
    /// </summary>
    private List<List<Segment>> Bands(List<Segment> segments)
    {
        // A minimum of zero lets spans that merely touch count as a gap of zero height.
        var gaps = Gaps(segments.Select(s => (s.Rect.Y0, s.Rect.Y1)).ToList(), 0);
        var groups = Enumerable.Range(0, gaps.Count + 1).Select(_ => new List<Segment>()).ToList();
        foreach (var segment in segments)
        {
            // The band index is the number of gap centers above the segment's middle.
            groups[gaps.Count(g => segment.Rect.MidY > (g.Item1 + g.Item2) / 2)].Add(segment);
        }

        var merged = new List<List<Segment>> { groups[0] };
        foreach (var group in groups.Skip(1))
        {
            var joined = merged[^1].Concat(group).ToList();
            if (ColumnsOf(joined) != null)
            {
                merged[^1] = joined;
            }
            else
            {
                merged.Add(group);
            }
        }

        return merged;
    }

    /// <summary>
    /// Sweeps spans by left edge, tracking the farthest right edge so far, and records each stretch
    /// up to the next left edge that is at least minimum wide. Example: (0,10), (5,20), (26,30)
    /// with minimum 3 give the one gap (20,26). The list must not be empty.
    /// </summary>
    private static List<(double Left, double Right)> Gaps(List<(double Left, double Right)> spans, double minimum)
    {
        var ordered = spans.OrderBy(s => s.Left).ThenBy(s => s.Right).ToList();
        var gutters = new List<(double Left, double Right)>();
        var right = ordered[0].Right;
        foreach (var span in ordered.Skip(1))
        {
            if (span.Left - right >= minimum)
            {
                gutters.Add((right, span.Left));
            }

            right = Math.Max(right, span.Right);
        }

        return gutters;
    }

    /// <summary>
    /// Result of ColumnsOf: one list per column from left to right, plus segments set before (Head)
    /// and after (Tail) all columns.
    /// </summary>
    private sealed class Columns
    {
        public Columns(int groupCount)
        {
            Groups = Enumerable.Range(0, groupCount).Select(_ => new List<Segment>()).ToList();
            Head = [];
            Tail = [];
        }

        public List<List<Segment>> Groups { get; }

        public List<Segment> Head { get; }

        public List<Segment> Tail { get; }
    }
}
