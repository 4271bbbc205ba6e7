/*
 * Checks whether a record's positioned words account for a page's stored text, and builds a
 * text-only record when they do not. Measure matches each non-whitespace rune of the text against
 * a pool of the words' runes, ignoring order and position. IsSufficient applies the 98% threshold,
 * and TextOnly lays out each nonempty line as one full-width word in stacked bands.
 */
using System.Text;

namespace FastOCR.DocumentExport;

internal static class NativeTextCoverage
{
    /// <summary>
    /// Of 500 stored characters, at least 490 must match; text with no countable characters always
    /// passes.
    /// </summary>
    public const double MinimumShare = .98;
    private const double LineHeight = 12;

    /// <summary>
    /// Each match uses up one pooled copy, so stored "aa" against words holding a single "a"
    /// measures 1 of 2.
    /// </summary>
    public static (int Measured, int Total) Measure(PageRecord record, string text)
    {
        var available = new Dictionary<int, int>();
        foreach (var word in record.AllWords)
            foreach (var rune in word.Text.EnumerateRunes())
                if (!Rune.IsWhiteSpace(rune)) available[rune.Value] = available.GetValueOrDefault(rune.Value) + 1;
        var measured = 0; var total = 0;
        foreach (var rune in text.EnumerateRunes())
        {
            if (Rune.IsWhiteSpace(rune)) continue;
            total++;
            if (available.GetValueOrDefault(rune.Value) <= 0) continue;
            available[rune.Value]--;
            measured++;
        }
        return (measured, total);
    }

    public static bool IsSufficient((int Measured, int Total) measured)
        => measured.Total == 0 || measured.Measured >= measured.Total * MinimumShare;

    public static PageRecord TextOnly(PageRecord like, string text, (int Measured, int Total) measured)
    {
        var lines = text.Split(['\n', '\r'], StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        // Bands are 12 high unless the page is too short for that: 100 lines on a 792-high page
        // get 7.92 each.
        var height = Math.Min(LineHeight, like.Height / Math.Max(lines.Count, 1));
        var records = new List<RecordLine>(lines.Count);
        for (var index = 0; index < lines.Count; index++)
        {
            double[] box = [0, PageRecord.Rounded(index * height), like.Width, PageRecord.Rounded((index + 1) * height)];
            records.Add(new(index, ExportText.Direction(lines[index]) == true,
                [new(index, lines[index], box, Whole: true)]));
        }
        // The invariant culture keeps the counts formatted the same under any locale.
        var note = string.Create(System.Globalization.CultureInfo.InvariantCulture,
                                 $"text-only: positioned words covered {measured.Measured} of {measured.Total} stored characters");
        return new(like.Page, like.Width, like.Height, RecordSource.Native, RecordEngine.Pdfium, records,
                   [], [], [note]);
    }
}
