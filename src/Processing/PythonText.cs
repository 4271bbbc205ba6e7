/*
 * Provides Unicode character tests and word folding that follow Python's string methods, working
 * on arrays of code points rather than UTF-16 chars. Text is split into code points with
 * ToCodePoints and rebuilt with FromCodePoints. Most tests start from the .NET UnicodeCategory of
 * a code point, and some also check a static table of sorted inclusive ranges, which InRanges
 * searches. Fold lowercases a word, using IsFinalSigma, IsCased and IsCaseIgnorable to choose the
 * sigma form, then applies NFKD and removes marks found by IsCombining. The class holds no mutable
 * state; the range tables are static readonly arrays.
 */
using System.Globalization;
using System.Text;

namespace FastOCR.Processing;

/// <summary>Unicode helpers that follow the semantics of Python's string methods.</summary>
internal static class PythonText
{
    /// <summary>One <c>int</c> per code point.</summary>
    public static int[] ToCodePoints(string text)
    {
        // The capacity is an upper bound, because a surrogate pair takes two chars but yields one
        // code point.
        var result = new List<int>(text.Length);
        // EnumerateRunes turns an unpaired surrogate into U+FFFD, so the result never holds a lone
        // surrogate value.
        foreach (var rune in text.EnumerateRunes())
        {
            result.Add(rune.Value);
        }
        return result.ToArray();
    }

    /// <summary>
    /// Inverse of ToCodePoints. ConvertFromUtf32 throws for values above 0x10FFFF or in the
    /// surrogate range, so callers must pass real scalar values.
    /// </summary>
    public static string FromCodePoints(ReadOnlySpan<int> codePoints)
    {
        // The capacity is a lower bound, since each supplementary code point adds two chars.
        var builder = new StringBuilder(codePoints.Length);
        foreach (var cp in codePoints)
        {
            builder.Append(char.ConvertFromUtf32(cp));
        }
        return builder.ToString();
    }

    /// <summary><c>str.isspace()</c> for one code point.</summary>
    public static bool IsSpace(int cp)
    {
        // The accepted values are tab through carriage return, the four separators 0x1C to 0x1F,
        // space, NEL, no-break space, and the listed Unicode space and separator points. Anything
        // else, including zero-width characters, is not space.
        return cp switch
        {
            >= 0x09 and <= 0x0D => true,
            0x1C or 0x1D or 0x1E or 0x1F => true,
            0x20 => true,
            0x85 => true,
            0xA0 => true,
            0x1680 => true,
            >= 0x2000 and <= 0x200A => true,
            0x2028 or 0x2029 => true,
            0x202F or 0x205F => true,
            0x3000 => true,
            _ => false,
        };
    }

    /// <summary>True for a code point that <c>isalpha()</c> accepts (category L only, no
    /// numeric letters, which is what Python does).</summary>
    public static bool IsAlpha(int cp) =>
        CharUnicodeInfo.GetUnicodeCategory(cp) is
            UnicodeCategory.UppercaseLetter or UnicodeCategory.LowercaseLetter
                or UnicodeCategory.TitlecaseLetter or UnicodeCategory.ModifierLetter
                or UnicodeCategory.OtherLetter;

    /// <summary>True for a digit as <c>isdigit()</c> sees it: decimal digit numbers plus
    /// further digits such as superscripts and circled digits.</summary>
    public static bool IsDigit(int cp)
    {
        // Category Nd alone would reject superscripts and circled digits, so the NonDecimalDigits
        // range table adds them.
        return CharUnicodeInfo.GetUnicodeCategory(cp) == UnicodeCategory.DecimalDigitNumber
            || InRanges(NonDecimalDigits, cp);
    }

    public static bool IsLower(int cp)
    {
        // Category Ll plus ExtraLower, which adds letters and symbols that count as lowercase but
        // sit in other categories. IsCased relies on this wider set.
        return CharUnicodeInfo.GetUnicodeCategory(cp) == UnicodeCategory.LowercaseLetter
            || InRanges(ExtraLower, cp);
    }

    public static bool IsUpper(int cp)
    {
        // Category Lu plus the ExtraUpper ranges, for the same reason as IsLower.
        return CharUnicodeInfo.GetUnicodeCategory(cp) == UnicodeCategory.UppercaseLetter
            || InRanges(ExtraUpper, cp);
    }

    /// <summary>Combining marks, which <see cref="Fold"/> strips after NFKD.</summary>
    public static bool IsCombining(int cp)
    {
        // Quick reject before the binary search, because the Combining table starts at 0x300.
        return cp >= 0x300 && InRanges(Combining, cp);
    }

    /// <summary>The word-part test: letters, numbers and marks.</summary>
    public static bool IsWordPart(int cp)
    {
        // Differs from IsLetterOrNumber only by also accepting the three mark categories, so a
        // base letter and its accents stay in one word.
        return CharUnicodeInfo.GetUnicodeCategory(cp) is
            UnicodeCategory.UppercaseLetter or UnicodeCategory.LowercaseLetter
                or UnicodeCategory.TitlecaseLetter or UnicodeCategory.ModifierLetter
                or UnicodeCategory.OtherLetter or UnicodeCategory.DecimalDigitNumber
                or UnicodeCategory.LetterNumber or UnicodeCategory.OtherNumber
                or UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark
                or UnicodeCategory.EnclosingMark;
    }

    public static bool IsLetterOrNumber(int cp)
    {
        var category = CharUnicodeInfo.GetUnicodeCategory(cp);
        // The same letter and number categories as IsWordPart, but without marks, so a lone
        // combining accent returns false here.
        return category is
            UnicodeCategory.UppercaseLetter or UnicodeCategory.LowercaseLetter
                or UnicodeCategory.TitlecaseLetter or UnicodeCategory.ModifierLetter
                or UnicodeCategory.OtherLetter or UnicodeCategory.DecimalDigitNumber
                or UnicodeCategory.LetterNumber or UnicodeCategory.OtherNumber;
    }

    /// <summary>
    /// Counts code points, not chars, that IsSpace rejects. For example, "a b" gives 2, and an
    /// emoji counts once even though it is two chars.
    /// </summary>
    public static int NonSpaceLength(string text)
    {
        int length = 0;
        foreach (var rune in text.EnumerateRunes())
        {
            if (!IsSpace(rune.Value))
            {
                length++;
            }
        }
        return length;
    }

    /// <summary>Lowercases the word, then applies <c>unicodedata.normalize("NFKD", ...)</c>
    /// and drops combining marks. A pure ASCII word is only lowercased.</summary>
    public static string Fold(ReadOnlySpan<int> word)
    {
        // Scan the whole word before lowering anything, because this flag chooses between two
        // paths for every code point.
        bool allAscii = true;
        foreach (var cp in word)
        {
            if (cp >= 0x80) { allAscii = false; break; }
        }

        var lowered = new StringBuilder(word.Length);
        for (int i = 0; i < word.Length; i++)
        {
            int cp = word[i];
            // The ASCII path shifts A to Z by 32 and skips normalization entirely. For example,
            // "ABC" becomes "abc".
            if (allAscii)
            {
                // "İ" is non-ASCII, so only A–Z reach this branch.
                lowered.Append(cp is >= 'A' and <= 'Z' ? (char)(cp + 32) : (char)cp);
                continue;
            }
            // Capital sigma lowercases differently depending on context. The check looks at the
            // original word, not at the partly lowered output.
            if (cp == 0x03A3)
            {
                lowered.Append(IsFinalSigma(word, i) ? '\u03C2' : '\u03C3');
            }
            else if (cp == 0x0130)
            {
                // İ, which .NET ToLowerInvariant leaves alone but Python expands to
                // i followed by combining dot above (0x307).
                lowered.Append("i\u0307");
            }
            else
            {
                // Rune.ToLowerInvariant maps one code point to one code point, which is why the
                // cases that need a different mapping are handled above.
                lowered.Append(char.ConvertFromUtf32(Rune.ToLowerInvariant(new Rune(cp)).Value));
            }
        }
        if (allAscii)
        {
            return lowered.ToString();
        }

        // NFKD runs on the whole lowered string at once so that decomposition sees complete
        // sequences. For example, "ÉCOLE" lowers to "école", NFKD splits é into e and 0x301, and
        // dropping 0x301 leaves "ecole".
        var builder = new StringBuilder(lowered.Length);
        foreach (var rune in lowered.ToString().Normalize(NormalizationForm.FormKD).EnumerateRunes())
        {
            // Only marks listed in the Combining table are removed. Other code points that NFKD
            // produces stay.
            if (IsCombining(rune.Value))
            {
                continue;
            }
            builder.Append(rune.Value == 'ё' ? "е" : rune.ToString());
        }
        return builder.ToString();
    }

    /// <summary>Final_Sigma: back over case-ignorables, then require a cased letter; then
    /// forward over case-ignorables, rejecting on a cased letter.</summary>
    private static bool IsFinalSigma(ReadOnlySpan<int> word, int index)
    {
        // Walk left past case-ignorable code points. If no cased letter is found, as for a lone
        // "Σ", the result is false and σ is chosen.
        int p = index - 1;
        while (p >= 0 && IsCaseIgnorable(word[p])) p--;
        if (p < 0 || !IsCased(word[p])) return false;
        // Walk right the same way. Either the end of the word or a non-cased code point makes this
        // a final sigma. For "ΟΔΟΣ", the left neighbour Ο is cased and the right walk reaches the
        // end, so ς is chosen.
        int n = index + 1;
        while (n < word.Length && IsCaseIgnorable(word[n])) n++;
        return n >= word.Length || !IsCased(word[n]);
    }

    /// <summary>
    /// A code point is cased if it is lowercase or uppercase by the widened tests above, or if it
    /// is titlecase.
    /// </summary>
    private static bool IsCased(int cp) =>
        IsLower(cp) || IsUpper(cp)
            || CharUnicodeInfo.GetUnicodeCategory(cp) == UnicodeCategory.TitlecaseLetter;

    private static bool IsCaseIgnorable(int cp)
    {
        // Explicit apostrophes, dots, colons and middle dots that are case-ignorable even though
        // their categories are punctuation. Thanks to this list, the apostrophe in "Σ'" is stepped
        // over.
        bool listed = cp switch
        {
            0x27 or 0x2E or 0x3A or 0xB7 or 0x2018 or 0x2019 or 0x2024 or 0x2027
                or 0xFE13 or 0xFE52 or 0xFE55 or 0xFF07 or 0xFF0E or 0xFF1A => true,
            _ => false,
        };
        if (listed)
        {
            return true;
        }
        // Apart from the listed code points, ignorability comes from these five categories:
        // modifier letters, non-spacing and enclosing marks, format characters and modifier
        // symbols.
        return CharUnicodeInfo.GetUnicodeCategory(cp) is
            UnicodeCategory.ModifierLetter or UnicodeCategory.NonSpacingMark
                or UnicodeCategory.EnclosingMark or UnicodeCategory.Format
                or UnicodeCategory.ModifierSymbol;
    }

    /// <summary>
    /// Expects an even-length array of sorted, non-overlapping inclusive start and end pairs. The
    /// binary search runs over pair indexes, so an out-of-order table gives wrong answers without
    /// any error.
    /// </summary>
    private static bool InRanges(int[] pairs, int cp)
    {
        // hi is the index of the last pair, not of the last array slot. For the 40 values in
        // NonDecimalDigits, hi starts at 19.
        int lo = 0, hi = pairs.Length / 2 - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            // Tracing 0xB9 through NonDecimalDigits: mid 9 starts at 0x2488, so hi becomes 8. Mid
            // 4 starts at 0x2070, so hi becomes 3. Mid 1 spans 0xB9 to 0xB9, so the result is
            // true.
            if (cp < pairs[mid * 2]) hi = mid - 1;
            else if (cp > pairs[mid * 2 + 1]) lo = mid + 1;
            else return true;
        }
        // Reached when the search window is empty, meaning cp falls in a gap between pairs or
        // outside all of them.
        return false;
    }

    // Digits that isdigit() accepts beyond category Nd, as inclusive ranges.
    private static readonly int[] NonDecimalDigits =
    [
        0xB2, 0xB3, 0xB9, 0xB9, 0x1369, 0x1371, 0x19DA, 0x19DA, 0x2070, 0x2070,
        0x2074, 0x2079, 0x2080, 0x2089, 0x2460, 0x2468, 0x2474, 0x247C, 0x2488, 0x2490,
        0x24EA, 0x24EA, 0x24F5, 0x24FD, 0x24FF, 0x24FF, 0x2776, 0x277E, 0x2780, 0x2788,
        0x278A, 0x2792, 0x10A40, 0x10A43, 0x10E60, 0x10E68, 0x11052, 0x1105A, 0x1F100, 0x1F10A,
    ];

    // Lowercase code points outside category Ll.
    private static readonly int[] ExtraLower =
    [
        0xAA, 0xAA, 0xBA, 0xBA, 0x2B0, 0x2B8, 0x2C0, 0x2C1, 0x2E0, 0x2E4, 0x345, 0x345,
        0x37A, 0x37A, 0x10FC, 0x10FC, 0x1D2C, 0x1D6A, 0x1D78, 0x1D78, 0x1D9B, 0x1DBF,
        0x2071, 0x2071, 0x207F, 0x207F, 0x2090, 0x209C, 0x2170, 0x217F, 0x24D0, 0x24E9,
        0x2C7C, 0x2C7D, 0xA69C, 0xA69D, 0xA770, 0xA770, 0xA7F2, 0xA7F4, 0xA7F8, 0xA7F9,
        0xAB5C, 0xAB5F, 0xAB69, 0xAB69, 0x10780, 0x10780, 0x10783, 0x10785, 0x10787, 0x107B0,
        0x107B2, 0x107BA, 0x1E030, 0x1E06D,
    ];

    // Uppercase code points outside category Lu.
    private static readonly int[] ExtraUpper =
    [
        0x2160, 0x216F, 0x24B6, 0x24CF, 0x1F130, 0x1F149, 0x1F150, 0x1F169, 0x1F170, 0x1F189,
    ];

    // Combining marks dropped after NFKD, as inclusive ranges.
    private static readonly int[] Combining =
    [
        0x300, 0x34E, 0x350, 0x36F, 0x483, 0x487, 0x591, 0x5BD, 0x5BF, 0x5BF, 0x5C1, 0x5C2,
        0x5C4, 0x5C5, 0x5C7, 0x5C7, 0x610, 0x61A, 0x64B, 0x65F, 0x670, 0x670, 0x6D6, 0x6DC,
        0x6DF, 0x6E4, 0x6E7, 0x6E8, 0x6EA, 0x6ED, 0x711, 0x711, 0x730, 0x74A, 0x7EB, 0x7F3,
        0x7FD, 0x7FD, 0x816, 0x819, 0x81B, 0x823, 0x825, 0x827, 0x829, 0x82D, 0x859, 0x85B,
        0x898, 0x89F, 0x8CA, 0x8E1, 0x8E3, 0x8FF, 0x93C, 0x93C, 0x94D, 0x94D, 0x951, 0x954,
        0x9BC, 0x9BC, 0x9CD, 0x9CD, 0x9FE, 0x9FE, 0xA3C, 0xA3C, 0xA4D, 0xA4D, 0xABC, 0xABC,
        0xACD, 0xACD, 0xB3C, 0xB3C, 0xB4D, 0xB4D, 0xBCD, 0xBCD, 0xC3C, 0xC3C, 0xC4D, 0xC4D,
        0xC55, 0xC56, 0xCBC, 0xCBC, 0xCCD, 0xCCD, 0xD3B, 0xD3C, 0xD4D, 0xD4D, 0xDCA, 0xDCA,
        0xE38, 0xE3A, 0xE48, 0xE4B, 0xEB8, 0xEBA, 0xEC8, 0xECB, 0xF18, 0xF19, 0xF35, 0xF35,
        0xF37, 0xF37, 0xF39, 0xF39, 0xF71, 0xF72, 0xF74, 0xF74, 0xF7A, 0xF7D, 0xF80, 0xF80,
        0xF82, 0xF84, 0xF86, 0xF87, 0xFC6, 0xFC6, 0x1037, 0x1037, 0x1039, 0x103A, 0x108D, 0x108D,
        0x135D, 0x135F, 0x1714, 0x1715, 0x1734, 0x1734, 0x17D2, 0x17D2, 0x17DD, 0x17DD, 0x18A9, 0x18A9,
        0x1939, 0x193B, 0x1A17, 0x1A18, 0x1A60, 0x1A60, 0x1A75, 0x1A7C, 0x1A7F, 0x1A7F, 0x1AB0, 0x1ABD,
        0x1ABF, 0x1ACE, 0x1B34, 0x1B34, 0x1B44, 0x1B44, 0x1B6B, 0x1B73, 0x1BAA, 0x1BAB, 0x1BE6, 0x1BE6,
        0x1BF2, 0x1BF3, 0x1C37, 0x1C37, 0x1CD0, 0x1CD2, 0x1CD4, 0x1CE0, 0x1CE2, 0x1CE8, 0x1CED, 0x1CED,
        0x1CF4, 0x1CF4, 0x1CF8, 0x1CF9, 0x1DC0, 0x1DFF, 0x20D0, 0x20DC, 0x20E1, 0x20E1, 0x20E5, 0x20F0,
        0x2CEF, 0x2CF1, 0x2D7F, 0x2D7F, 0x2DE0, 0x2DFF, 0x302A, 0x302F, 0x3099, 0x309A, 0xA66F, 0xA66F,
        0xA674, 0xA67D, 0xA69E, 0xA69F, 0xA6F0, 0xA6F1, 0xA806, 0xA806, 0xA82C, 0xA82C, 0xA8C4, 0xA8C4,
        0xA8E0, 0xA8F1, 0xA92B, 0xA92D, 0xA953, 0xA953, 0xA9B3, 0xA9B3, 0xA9C0, 0xA9C0, 0xAAB0, 0xAAB0,
        0xAAB2, 0xAAB4, 0xAAB7, 0xAAB8, 0xAABE, 0xAABF, 0xAAC1, 0xAAC1, 0xAAF6, 0xAAF6, 0xABED, 0xABED,
        0xFB1E, 0xFB1E, 0xFE20, 0xFE2F, 0x101FD, 0x101FD, 0x102E0, 0x102E0, 0x10376, 0x1037A, 0x10A0D, 0x10A0D,
        0x10A0F, 0x10A0F, 0x10A38, 0x10A3A, 0x10A3F, 0x10A3F, 0x10AE5, 0x10AE6, 0x10D24, 0x10D27, 0x10EAB, 0x10EAC,
        0x10EFD, 0x10EFF, 0x10F46, 0x10F50, 0x10F82, 0x10F85, 0x11046, 0x11046, 0x11070, 0x11070, 0x1107F, 0x1107F,
        0x110B9, 0x110BA, 0x11100, 0x11102, 0x11133, 0x11134, 0x11173, 0x11173, 0x111C0, 0x111C0, 0x111CA, 0x111CA,
        0x11235, 0x11236, 0x112E9, 0x112EA, 0x1133B, 0x1133C, 0x1134D, 0x1134D, 0x11366, 0x1136C, 0x11370, 0x11374,
        0x11442, 0x11442, 0x11446, 0x11446, 0x1145E, 0x1145E, 0x114C2, 0x114C3, 0x115BF, 0x115C0, 0x1163F, 0x1163F,
        0x116B6, 0x116B7, 0x1172B, 0x1172B, 0x11839, 0x1183A, 0x1193D, 0x1193E, 0x11943, 0x11943, 0x119E0, 0x119E0,
        0x11A34, 0x11A34, 0x11A47, 0x11A47, 0x11A99, 0x11A99, 0x11C3F, 0x11C3F, 0x11D42, 0x11D42, 0x11D44, 0x11D45,
        0x11D97, 0x11D97, 0x11F41, 0x11F42, 0x16AF0, 0x16AF4, 0x16B30, 0x16B36, 0x16FF0, 0x16FF1, 0x1BC9E, 0x1BC9E,
        0x1D165, 0x1D169, 0x1D16D, 0x1D172, 0x1D17B, 0x1D182, 0x1D185, 0x1D18B, 0x1D1AA, 0x1D1AD, 0x1D242, 0x1D244,
        0x1E000, 0x1E006, 0x1E008, 0x1E018, 0x1E01B, 0x1E021, 0x1E023, 0x1E024, 0x1E026, 0x1E02A, 0x1E08F, 0x1E08F,
        0x1E130, 0x1E136, 0x1E2AE, 0x1E2AE, 0x1E2EC, 0x1E2EF, 0x1E4EC, 0x1E4EF, 0x1E8D0, 0x1E8D6, 0x1E944, 0x1E94A,
    ];
}
