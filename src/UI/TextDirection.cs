using System.Text;

namespace FastOCR.UI;

/// <summary>WordPad-style paragraph direction: a paragraph is right-to-left when its
/// first real letter is from a right-to-left script.</summary>
public static class TextDirection
{
    public static bool StartsRightToLeft(string paragraph)
    {
        var seen = 0;
        foreach (var rune in paragraph.EnumerateRunes())
        {
            // Stops after 2000 runes and counts the paragraph as left-to-right.
            if (++seen > 2000) break;
            var v = rune.Value;
            // These are Hebrew, Arabic and related blocks plus their presentation forms; a match
            // decides right-to-left even before any other letter.
            if ((v >= 0x0590 && v <= 0x08FF) || (v >= 0xFB1D && v <= 0xFDFF) || (v >= 0xFE70 && v <= 0xFEFF))
                return true;
            // Digits, punctuation and spaces are skipped; the first other letter decides
            // left-to-right.
            if (Rune.IsLetter(rune))
                return false;
        }
        return false;
    }

    public static IReadOnlyList<(string Paragraph, bool Rtl)> Paragraphs(string text) =>
        text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Select(p => (p, StartsRightToLeft(p))).ToList();
}
