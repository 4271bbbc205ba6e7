namespace FastOCR.Processing;

/// <summary>The writing system of a code point, by Unicode block.</summary>
internal static class UnicodeScripts
{
    // Inclusive block ranges, sorted by start.
    private static readonly (int First, int Last, UnicodeScript Script)[] Blocks =
    [
        (0x0000, 0x02AF, UnicodeScript.Latn), // Basic Latin to IPA Extensions
        (0x0370, 0x03FF, UnicodeScript.Grek),
        (0x0400, 0x052F, UnicodeScript.Cyrl), // Cyrillic and its Supplement
        (0x0590, 0x05FF, UnicodeScript.Hebr),
        (0x0600, 0x06FF, UnicodeScript.Arab),
        (0x0750, 0x077F, UnicodeScript.Arab), // Arabic Supplement
        (0x0870, 0x08FF, UnicodeScript.Arab), // Arabic Extended-B and -A
        (0x0900, 0x097F, UnicodeScript.Deva),
        (0x0E00, 0x0E7F, UnicodeScript.Thai),
        (0x1100, 0x11FF, UnicodeScript.Hang), // Hangul Jamo
        (0x1C80, 0x1C8F, UnicodeScript.Cyrl), // Cyrillic Extended-C
        (0x1D00, 0x1DBF, UnicodeScript.Latn), // Phonetic Extensions
        (0x1E00, 0x1EFF, UnicodeScript.Latn), // Latin Extended Additional
        (0x1F00, 0x1FFF, UnicodeScript.Grek), // Greek Extended
        (0x2C60, 0x2C7F, UnicodeScript.Latn), // Latin Extended-C
        (0x2DE0, 0x2DFF, UnicodeScript.Cyrl), // Cyrillic Extended-A
        (0x2E80, 0x2FDF, UnicodeScript.Hani), // CJK and Kangxi radicals
        (0x3005, 0x3007, UnicodeScript.Hani), // iteration mark, closing mark, number zero
        (0x3040, 0x30FF, UnicodeScript.Kana), // Hiragana and Katakana
        (0x3130, 0x318F, UnicodeScript.Hang), // Hangul Compatibility Jamo
        (0x31F0, 0x31FF, UnicodeScript.Kana), // Katakana Phonetic Extensions
        (0x3400, 0x4DBF, UnicodeScript.Hani), // CJK Extension A
        (0x4E00, 0x9FFF, UnicodeScript.Hani), // CJK Unified Ideographs
        (0xA640, 0xA69F, UnicodeScript.Cyrl), // Cyrillic Extended-B
        (0xA720, 0xA7FF, UnicodeScript.Latn), // Latin Extended-D
        (0xA8E0, 0xA8FF, UnicodeScript.Deva), // Devanagari Extended
        (0xA960, 0xA97F, UnicodeScript.Hang), // Hangul Jamo Extended-A
        (0xAB30, 0xAB6F, UnicodeScript.Latn), // Latin Extended-E
        (0xAC00, 0xD7FF, UnicodeScript.Hang), // Hangul Syllables and Jamo Extended-B
        (0xF900, 0xFAFF, UnicodeScript.Hani), // CJK Compatibility Ideographs
        (0xFB00, 0xFB06, UnicodeScript.Latn), // Latin ligatures
        (0xFB1D, 0xFB4F, UnicodeScript.Hebr), // Hebrew presentation forms
        (0xFB50, 0xFDFF, UnicodeScript.Arab), // Arabic Presentation Forms-A
        (0xFE70, 0xFEFF, UnicodeScript.Arab), // Arabic Presentation Forms-B
        (0xFF21, 0xFF5A, UnicodeScript.Latn), // fullwidth Latin letters
        (0xFF66, 0xFF9F, UnicodeScript.Kana), // halfwidth Katakana
        (0xFFA0, 0xFFDC, UnicodeScript.Hang), // halfwidth Hangul
        (0x1B000, 0x1B16F, UnicodeScript.Kana), // Kana Supplement and Extended-A
        (0x20000, 0x323AF, UnicodeScript.Hani), // CJK Extensions B to H and compatibility supplement
    ];

    /// <summary>The script of <paramref name="cp"/>, <see cref="UnicodeScript.Other"/> outside the listed blocks.</summary>
    public static UnicodeScript Of(int cp)
    {
        int lo = 0, hi = Blocks.Length - 1;
        while (lo <= hi)
        {
            var mid = (lo + hi) / 2;
            if (cp < Blocks[mid].First) hi = mid - 1;
            else if (cp > Blocks[mid].Last) lo = mid + 1;
            else return Blocks[mid].Script;
        }

        return UnicodeScript.Other;
    }
}
