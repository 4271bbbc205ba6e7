/*
 * Turns zero-based page indexes into a sorted one-based description, merging consecutive pages.
 */
namespace FastOCR.UI;

public static class PageRanges
{
    public static string Describe(IEnumerable<int> pageIndexes)
    {
        var pages = pageIndexes.Distinct().Order().Select(p => p + 1).ToList();
        if (pages.Count == 0) return string.Empty;
        var parts = new List<string>();
        int start = pages[0], end = start;
        // The int.MaxValue sentinel flushes the last run, so {0,1,2,4,5,9} gives "pages 1–3, 5, 6,
        // 10".
        foreach (var page in pages.Skip(1).Append(int.MaxValue))
        {
            if (page == end + 1) { end = page; continue; }
            parts.Add(start == end ? $"{start}" : end == start + 1 ? $"{start}, {end}" : $"{start}–{end}");
            start = end = page;
        }
        return (pages.Count == 1 ? "page" : "pages") + " " + string.Join(", ", parts);
    }
}
