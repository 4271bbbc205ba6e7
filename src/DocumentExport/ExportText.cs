using System.Globalization;
using System.Text;

namespace FastOCR.DocumentExport;

/// <summary>Unicode scalar handling shared by the text and DOCX exports.</summary>
internal static class ExportText
{
    /// <summary>Hyphen characters, including the soft hyphen.</summary>
    public static readonly HashSet<int> Hyphens = [0x2D, 0x2010, 0x2011, 0x00AD];

    /// <summary>Sentence-ending punctuation across the supported scripts.</summary>
    public static readonly HashSet<int> SentenceMarks =
    [
        0x2E, 0x21, 0x3F, 0x3002, 0xFF01, 0xFF1F, 0x061F, 0x06D4, 0x0964, 0x0965,
    ];

    /// <summary>Sentence marks plus clause-ending marks for the verse test.</summary>
    public static readonly HashSet<int> ClauseMarks = [.. SentenceMarks,
        0x2C, 0x3B, 0x3A,                       // , ; :
        0x060C, 0x061B,                         // Arabic comma, semicolon
        0xFF0C, 0xFF1B, 0xFF1A,                 // fullwidth , ; :
    ];

    /// <summary>Closing brackets and quotes.</summary>
    private static readonly HashSet<int> Closers =
    [
        0x22, 0x27, 0x201D, 0x2019, 0x00BB, 0x29, 0x5D, 0x7D, 0x300D, 0x300F,
        0xFF09, 0x3011, 0x203A,
    ];

    /// <summary>Splits text into Unicode scalar values.</summary>
    public static int[] Scalars(string text)
    {
        var result = new List<int>(text.Length);
        foreach (var rune in text.EnumerateRunes()) result.Add(rune.Value);
        return [.. result];
    }

    public static string FromScalars(IEnumerable<int> scalars)
    {
        var builder = new StringBuilder();
        // Scalars taken from runes are never surrogates, so ConvertFromUtf32 accepts them.
        foreach (int scalar in scalars) builder.Append(char.ConvertFromUtf32(scalar));
        return builder.ToString();
    }

    /// <summary>
    /// Covers tab through carriage return, NEL, and the Unicode space separators. The zero-width
    /// space 0x200B is outside the 0x2000–0x200A range.
    /// </summary>
    public static bool IsWhitespace(int scalar) => scalar is
        0xA0 or 0x1680 or (>= 0x2000 and <= 0x200A) or 0x2028 or 0x2029 or 0x202F or 0x205F
        or 0x3000 || (scalar is >= 0x09 and <= 0x0D or 0x20 or 0x85);

    /// <summary>Whether a word of this script is delimited by itself rather than
    /// by spaces (Thai, Lao, Myanmar, Khmer, and the CJK blocks). Joining two such
    /// words with a space would manufacture a space where none appears in the text.</summary>
    public static bool IsNoSpace(int scalar) => scalar is
        (>= 0x0E00 and <= 0x0E7F) or (>= 0x0E80 and <= 0x0EFF)
        or (>= 0x1780 and <= 0x17FF) or (>= 0x1000 and <= 0x109F)
        or (>= 0x2E80 and <= 0x9FFF)
        or (>= 0xF900 and <= 0xFAFF) or (>= 0xFF00 and <= 0xFFEF)
        or (>= 0x20000 and <= 0x2FFFF);

    /// <summary>Whether a scalar belongs to a right-to-left script (Hebrew, Arabic,
    /// and their presentation forms); Arabic-Indic digits are not counted.</summary>
    public static bool IsRtl(int scalar) => scalar is
        (>= 0x0590 and <= 0x065F) or (>= 0x066D and <= 0x06EF) or (>= 0x06FA and <= 0x06FF)
        or (>= 0x0750 and <= 0x077F) or (>= 0x08A0 and <= 0x08FF)
        or (>= 0xFB1D and <= 0xFDFF) or (>= 0xFE70 and <= 0xFEFF);

    public static bool IsHebrew(int scalar) =>
        scalar is (>= 0x0590 and <= 0x05FF) or (>= 0xFB1D and <= 0xFB4F);

    public static UnicodeCategory Category(int scalar) =>
        CharUnicodeInfo.GetUnicodeCategory(scalar);

    /// <summary>
    /// The letter categories come first in UnicodeCategory, so this matches Lu, Ll, Lt, Lm and Lo.
    /// </summary>
    public static bool IsLetter(int scalar) => Category(scalar) is <= UnicodeCategory.OtherLetter;

    public static bool IsAlphanumeric(int scalar) =>
        IsLetter(scalar) || Category(scalar) is >= UnicodeCategory.DecimalDigitNumber
            and <= UnicodeCategory.OtherNumber;

    /// <summary>Direction of a run of lines: right-to-left when right-to-left
    /// letters outnumber left-to-right ones. Null when there are no letters.</summary>
    public static bool? Direction(IEnumerable<string> texts)
    {
        int right = 0, left = 0;
        foreach (string text in texts)
            foreach (int scalar in Scalars(text))
            {
                // Scalars in the right-to-left ranges count even when they are not letters, such
                // as marks. A tie gives left-to-right.
                if (!IsLetter(scalar) && !IsRtl(scalar)) continue;
                if (IsRtl(scalar)) right++; else left++;
            }
        return right + left > 0 ? right > left : null;
    }

    /// <summary>Direction of one text; see <see cref="Direction(IEnumerable{string})"/>.</summary>
    public static bool? Direction(string text) => Direction([text]);

    /// <summary>Joins recognized words, inserting a space between them unless both
    /// neighbouring words are written without spaces.</summary>
    public static string JoinWords(IEnumerable<string> words)
    {
        var builder = new StringBuilder();
        int? previous = null;
        foreach (string word in words)
        {
            // Skipping empty words guarantees that scalars[0] and scalars[^1] exist.
            if (word.Length == 0) continue;
            int[] scalars = Scalars(word);
            // A space is dropped only when both the previous word's last scalar and this word's
            // first scalar are in no-space scripts. A CJK word after a Latin word still gets a
            // space.
            if (previous is { } last && (!IsNoSpace(last) || !IsNoSpace(scalars[0])))
                builder.Append(' ');
            builder.Append(word);
            previous = scalars[^1];
        }
        return builder.ToString();
    }

    public static bool StartsLower(string text)
    {
        return FirstLetter(text) is { } letter
            && Category(letter) == UnicodeCategory.LowercaseLetter;
    }

    /// <summary>Whether the first letter is uppercase or title case.</summary>
    public static bool StartsUpper(string text)
    {
        return FirstLetter(text) is { } letter
            && Category(letter) is UnicodeCategory.UppercaseLetter
                or UnicodeCategory.TitlecaseLetter;
    }

    private static int? FirstLetter(string text)
    {
        foreach (int scalar in Scalars(text))
            if (IsLetter(scalar)) return scalar;
        return null;
    }

    /// <summary>Whether text ends a sentence: trailing punctuation (closing quotes
    /// and brackets skipped first) matches a marks set. Callers may pass another
    /// set, such as the clause marks.</summary>
    public static bool EndsSentence(string text, HashSet<int> marks = null)
    {
        var scalars = Scalars(text).ToList();
        while (scalars.Count > 0 && IsWhitespace(scalars[^1])) scalars.RemoveAt(scalars.Count - 1);
        while (scalars.Count > 0 && Closers.Contains(scalars[^1])) scalars.RemoveAt(scalars.Count - 1);
        return scalars.Count > 0 && (marks ?? SentenceMarks).Contains(scalars[^1]);
    }

    public static int? LastNonWhitespace(string text)
    {
        var scalars = Scalars(text);
        for (int index = scalars.Length - 1; index >= 0; index--)
            if (!IsWhitespace(scalars[index])) return scalars[index];
        return null;
    }

    /// <summary>Decides whether two texts read as one word joined without a space:
    /// a hyphen preceded by a letter or digit and followed by a letter or digit,
    /// or two neighbouring scalars of scripts written without spaces.</summary>
    public static bool TightJoin(string left, string right)
    {
        var leftScalars = Scalars(left).ToList();
        while (leftScalars.Count > 0 && IsWhitespace(leftScalars[^1]))
            leftScalars.RemoveAt(leftScalars.Count - 1);
        int? rightFirst = null;
        foreach (int scalar in Scalars(right))
            if (!IsWhitespace(scalar)) { rightFirst = scalar; break; }

        if (leftScalars.Count == 0 || rightFirst is not { } next) return false;
        int last = leftScalars[^1];
        // A trailing hyphen joins tightly only between alphanumerics, e.g. "well-" + "known". A
        // lone "-" never joins, even between no-space scripts.
        if (Hyphens.Contains(last))
            return leftScalars.Count >= 2 && IsAlphanumeric(leftScalars[^2])
                && IsAlphanumeric(next);
        // Two neighbouring no-space scalars, such as the last and first CJK characters, join
        // without a space.
        return IsNoSpace(last) && IsNoSpace(next);
    }

    /// <summary>Replaces line breaks, vertical tab and form feed with single spaces
    /// and drops other control characters and noncharacters.</summary>
    public static string Sanitize(string text)
    {
        var builder = new StringBuilder(text.Length);
        bool previousCarriageReturn = false;
        foreach (int scalar in Scalars(text))
        {
            if (scalar is 0x0A or 0x0B or 0x0C or 0x0D or 0x85 or 0x2028 or 0x2029)
            {
                // LF right after CR adds no second space.
                if (!previousCarriageReturn || scalar != 0x0A) builder.Append(' ');
                previousCarriageReturn = scalar == 0x0D;
            }
            else
            {
                previousCarriageReturn = false;
                // C0 controls and noncharacters must not reach the text file.
                if (!(scalar is >= 0x00 and <= 0x08 or >= 0x0E and <= 0x1F
                    or 0xFFFE or 0xFFFF))
                    builder.Append(char.ConvertFromUtf32(scalar));
            }
        }
        return builder.ToString();
    }

    /// <summary>Removes every whitespace scalar; used to key cells by their words.</summary>
    public static string WithoutWhitespace(string text)
    {
        var builder = new StringBuilder(text.Length);
        foreach (int scalar in Scalars(text))
            if (!IsWhitespace(scalar)) builder.Append(char.ConvertFromUtf32(scalar));
        return builder.ToString();
    }
}

/// <summary>Reference text of exported pages, with the page header and footer,
/// built from the sidecar record of each page.</summary>
internal sealed class ExportReference
{
    private readonly System.Text.StringBuilder text = new();
    private readonly System.Text.StringBuilder header = new();
    private readonly System.Text.StringBuilder footer = new();
    /// <summary>
    /// Shared across all added pages and passed to every composed reference call, so group state
    /// carries from page to page.
    /// </summary>
    private readonly HashSet<string> writtenGroups = [];

    public string Text => text.ToString();

    /// <summary>The written page header.</summary>
    public string Header => header.ToString();

    /// <summary>The written page footer.</summary>
    public string Footer => footer.ToString();

    /// <summary>Appends one page. When a composed page yields a reference, its
    /// text, header and footer are taken; otherwise the record's words of each
    /// paragraph and table of <paramref name="layout"/> are appended in layout
    /// order (table cells by row, then column) with whitespace removed.</summary>
    public void Add(
        PageRecord record,
        PageLayout layout,
        FastOCR.Layout.ComposedPage composed = null,
        ComposedAssets assets = null
    )
    {
        // The composed reference takes precedence. The record words are used only when no composed
        // page is given or it yields no result.
        if (composed != null
            && ComposedRender.Reference(record, layout, composed, assets ?? ComposedAssets.None,
                writtenGroups) is var (written, pageHeader, pageFooter))
        {
            text.Append(written);
            header.Append(pageHeader);
            footer.Append(pageFooter);
            return;
        }
        var index = new RecordIndex(record);
        foreach (var element in layout.Elements)
        {
            switch (element)
            {
                case LayoutElement.Paragraph paragraph:
                    foreach (int word in paragraph.Value.Lines.SelectMany(line => line))
                        Append(index, word);
                    break;
                case LayoutElement.Table table:
                    // Cells are ordered by row, then column, whatever order the record stores them
                    // in.
                    foreach (var cell in record.Tables[table.Index].Cells
                        .OrderBy(c => c.R).ThenBy(c => c.C))
                        foreach (int word in cell.Words) Append(index, word);
                    break;
            }
        }
    }

    private void Append(RecordIndex index, int id)
    {
        // Word ids missing from the record are skipped without error.
        if (index.Words.TryGetValue(id, out var word))
            text.Append(ExportText.WithoutWhitespace(ExportText.Sanitize(word.Text)));
    }
}
