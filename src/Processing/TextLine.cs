/*
 * Immutable record pairing a line's words with its text and right-to-left flag.
 */
using System.Collections.Generic;

namespace FastOCR.Processing;

public sealed record TextLine(
    IReadOnlyList<OcrWord> Words,
    string Text,
    bool IsRightToLeft);
