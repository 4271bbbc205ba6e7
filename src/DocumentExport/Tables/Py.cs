namespace FastOCR.DocumentExport.Tables;

/// <summary>
/// The handful of Python-runtime behaviours whose every call site in the
/// ruled-table path is reachable with a real difference from .NET's:
/// round-half-to-even (<c>round()</c>), compensated <c>math.fsum</c> (the
/// per-iteration masks are dense enough for a naive sum to drift), the
/// sorted-order-average median, bisect over a pre-sorted list, clamped list
/// slices, and <c>str.split()</c>'s whitespace set.
/// </summary>
internal static class Py
{
    /// <summary>
    /// Python's round() sends halves to the even neighbour, so 2.5 gives 2 and 3.5 gives 4, where
    /// Math.Round with AwayFromZero would give 3 and 4.
    /// </summary>
    public static int Round(double x) => (int)Math.Round(x, MidpointRounding.ToEven);

    /// <summary>A compensated (Neumaier) sum standing in for <c>math.fsum</c>.</summary>
    public static double Sum(IEnumerable<double> values)
    {
        // c collects the low-order bits each addition loses; adding it once at the end keeps the
        // total close to exact.
        double s = 0.0, c = 0.0;
        foreach (var x in values)
        {
            var t = s + x;
            // The lost part is taken from whichever operand is larger in magnitude, which keeps
            // the correction exact when x dwarfs the running sum.
            c += Math.Abs(s) >= Math.Abs(x) ? (s - t) + x : (x - t) + s;
            s = t;
        }
        // A non-finite correction is dropped so an overflow in c cannot turn a finite sum into NaN
        // or infinity.
        return c != 0.0 && double.IsFinite(c) ? s + c : s;
    }

    public static double Median(IReadOnlyList<double> values)
    {
        if (values.Count == 0)
        {
            // An empty list throws rather than returning a value, as Python's statistics.median
            // raises on no data.
            throw new PyException();
        }
        var sorted = values.ToArray();
        Array.Sort(sorted);
        int n = sorted.Length;
        // With an even count the two middle values are averaged: {1, 2, 3, 4} gives 2.5.
        return n % 2 == 1 ? sorted[n / 2] : (sorted[n / 2 - 1] + sorted[n / 2]) / 2.0;
    }

    #region bisect

    /// <summary>
    /// Returns the first index whose value is not below x, so equal values put the index before
    /// them; values must already be sorted ascending.
    /// </summary>
    public static int BisectLeft(IReadOnlyList<double> values, double x)
    {
        int lo = 0, hi = values.Count;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (values[mid] < x)
            {
                lo = mid + 1;
            }
            else
            {
                hi = mid;
            }
        }
        return lo;
    }

    /// <summary>
    /// Returns the index after the last value equal to x: for {1, 2, 2, 3} and x = 2 it is 3, where
    /// BisectLeft gives 1.
    /// </summary>
    public static int BisectRight(IReadOnlyList<double> values, double x)
    {
        int lo = 0, hi = values.Count;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (x < values[mid])
            {
                hi = mid;
            }
            else
            {
                lo = mid + 1;
            }
        }
        return lo;
    }

    #endregion

    #region lists

    /// <summary>
    /// Python's slice with <c>t[a:b]</c> semantics (negative indices offset
    /// from the end, out-of-range clamps), returned as the resulting index
    /// range into a list of <paramref name="count"/> elements.
    /// </summary>
    public static (int start, int end) Slice(int start, int end, int count)
    {
        // A negative index counts from the end and anything outside 0..count is clamped: with
        // count 5, Slice(-2, 10) gives (3, 5).
        int Clamp(int i) => i >= 0 ? Math.Min(i, count) : Math.Max(0, i + count);
        // The end never falls below the start, so a reversed slice is empty instead of a negative
        // range.
        int s = Clamp(start), e = Math.Max(s, Clamp(end));
        return (s, e);
    }

    #endregion

    #region str.split

    /// <summary>
    /// Whether the code point is whitespace to Python's <c>str.split()</c>.
    /// </summary>
    public static bool IsSpace(int scalar) => scalar is (>= 9 and <= 13) or (>= 28 and <= 32)
        or 133 or 160 or 5760 or (>= 8192 and <= 8202) or 8232 or 8233 or 8239 or 8287 or 12288;

    /// <summary><c>text.strip()</c> with no argument: the text without leading or trailing whitespace.</summary>
    public static string Strip(string text)
    {
        int start = 0, end = text.Length;
        while (start < end && IsSpace(text[start])) start++;
        while (end > start && IsSpace(text[end - 1])) end--;
        return text[start..end];
    }

    #endregion
}

internal sealed class PyException : Exception;
