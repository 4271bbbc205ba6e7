namespace FastOCR.Processing;

/// <summary>
/// Orders words of mixed-direction language packs, where Windows reports every line as
/// left-to-right. One paragraph, direction chosen by majority script, embedded runs placed by
/// a simplified form of the bidirectional reordering algorithm.
/// </summary>
internal static class BidiWordOrder
{
    private enum Kind
    {
        Left,
        Right,
        Number,
        Neutral,
    }

    /// <summary>
    /// A permutation of <paramref name="words"/> and the direction the words are in after
    /// ordering. The paragraph direction follows the majority of letters (ties take the pack's
    /// direction); a word carrying both scripts is classified by its leading letter.
    /// </summary>
    public static (int[] Order, bool IsRightToLeft) Reorder(IReadOnlyList<string> words, bool packIsRightToLeft)
    {
        var count = words.Count;
        var identity = Enumerable.Range(0, count).ToArray();
        if (count == 0)
        {
            return (identity, packIsRightToLeft);
        }

        var rightToLeft = 0;
        var leftToRight = 0;
        foreach (var word in words)
        {
            foreach (var c in word)
            {
                if (!char.IsLetter(c))
                {
                    continue;
                }

                if (IsRightToLeftScript(c))
                {
                    rightToLeft++;
                }
                else
                {
                    leftToRight++;
                }
            }
        }

        var paragraph = rightToLeft > leftToRight || (rightToLeft == leftToRight && packIsRightToLeft) ? 1 : 0;
        // A page with no right-to-left letters in a left-to-right paragraph keeps its reported
        // order.
        if (rightToLeft == 0 && paragraph == 0)
        {
            return (identity, false);
        }

        // The words and the gaps between them form one sequence: each word at an even
        // position, a neutral gap between each pair of words.
        var kinds = new Kind[2 * count - 1];
        for (var i = 0; i < count; i++)
        {
            kinds[2 * i] = Classify(words[i]);
            if (i < count - 1)
            {
                kinds[2 * i + 1] = Kind.Neutral;
            }
        }

        var levels = ResolveLevels(kinds, paragraph);
        var moving = UndoReordering(levels);
        var order = new int[count];
        for (var i = 0; i < count; i++)
        {
            // Gaps sit between words, so after reordering only the even slots hold words.
            order[i] = moving[2 * i] / 2;
        }

        return (order, paragraph == 1);
    }

    /// <summary>
    /// The number pass, the level assignment and the N1/N2 neutral pass for one flat
    /// sequence. Levels only ever order the words; the caller discards them.
    /// </summary>
    private static int[] ResolveLevels(Kind[] kinds, int paragraph)
    {
        // true stands for left-to-right throughout, which is why sor and StrongIsLeft share a
        // bool.
        var sor = paragraph == 0; // sor = L when the paragraph level is 0, else R
        var types = (Kind[])kinds.Clone();

        // W7: a number following strong left-to-right text takes its direction (numbers
        // do not change the context).
        var strongContext = sor;
        for (var i = 0; i < types.Length; i++)
        {
            switch (types[i])
            {
                case Kind.Left:
                    strongContext = true;
                    break;
                case Kind.Right:
                    strongContext = false;
                    break;
                case Kind.Number:
                    if (strongContext)
                    {
                        types[i] = Kind.Left;
                    }

                    break;
            }
        }

        // I1/I2: base levels from the kinds.
        var levels = new int[types.Length];
        for (var i = 0; i < types.Length; i++)
        {
            levels[i] = types[i] switch
            {
                Kind.Left => paragraph == 0 ? 0 : 2, // L text in an R paragraph goes up to 2
                Kind.Right => 1,                     // RTL text takes 1
                Kind.Number => 2,                    // a remaining number takes 2
                _ => 0,                              // resolved below
            };
        }

        // N1/N2: each run of neutrals (the sequence ends count as strong text of the paragraph)
        // takes the direction of its strong neighbours when they agree, and of the paragraph
        // when they do not.
        var i0 = 0;
        while (i0 < types.Length)
        {
            if (types[i0] != Kind.Neutral)
            {
                i0++;
                continue;
            }

            var end = i0;
            while (end + 1 < types.Length && types[end + 1] == Kind.Neutral)
            {
                end++;
            }

            // At the sequence ends, sor stands in for the missing neighbour, so an edge neutral
            // run takes its other neighbour's direction only when that agrees with the paragraph.
            var before = i0 == 0 ? sor : StrongIsLeft(types[i0 - 1]);
            // A neighbouring number counts as right-to-left here, since StrongIsLeft is true only
            // for Left.
            var after = end == types.Length - 1 ? sor : StrongIsLeft(types[end + 1]);
            var level = (before == after ? before : sor) ? (paragraph == 0 ? 0 : 2) : 1;
            for (var i = i0; i <= end; i++)
            {
                levels[i] = level;
            }

            i0 = end + 1;
        }

        return levels;
    }

    private static bool StrongIsLeft(Kind kind) => kind == Kind.Left;

    /// <summary>
    /// For each level from the lowest odd level present up to the highest level, reverses
    /// every run of atoms at that level or above. Returns the atoms in their final order.
    /// </summary>
    private static int[] UndoReordering(int[] levels)
    {
        var order = Enumerable.Range(0, levels.Length).ToArray();
        var highest = levels.Max();
        // With no odd level present, lowestOdd is int.MaxValue and the loop does not run, so the
        // order stays unchanged.
        var lowestOdd = levels.Where(l => l % 2 == 1).DefaultIfEmpty(int.MaxValue).Min();
        for (var level = lowestOdd; level <= highest; level++)
        {
            var i = 0;
            while (i < order.Length)
            {
                if (levels[order[i]] < level)
                {
                    i++;
                    continue;
                }

                var end = i;
                while (end + 1 < order.Length && levels[order[end + 1]] >= level)
                {
                    end++;
                }

                // Runs are reversed from the lowest odd level upward, so deeper runs are flipped
                // again and read forward inside them.
                Array.Reverse(order, i, end - i + 1);
                i = end + 1;
            }
        }

        return order;
    }

    /// <summary>The first letter in the word decides its direction; digits otherwise make it a number.</summary>
    private static Kind Classify(string word)
    {
        var digits = false;
        foreach (var c in word)
        {
            if (char.IsLetter(c))
            {
                return IsRightToLeftScript(c) ? Kind.Right : Kind.Left;
            }

            digits |= char.IsDigit(c);
        }

        // A word with neither letters nor digits is neutral and is resolved with the gaps.
        return digits ? Kind.Number : Kind.Neutral;
    }

    /// <summary>
    /// True for characters in the Hebrew, Arabic, Syriac, Thaana, NKo, Samaritan and Mandaic
    /// blocks and the Hebrew and Arabic presentation forms.
    /// </summary>
    internal static bool IsRightToLeftScript(char c) =>
        (c >= '\u0590' && c <= '\u08FF') ||
        (c >= '\uFB1D' && c <= '\uFDFF') ||
        (c >= '\uFE70' && c <= '\uFEFF');
}
