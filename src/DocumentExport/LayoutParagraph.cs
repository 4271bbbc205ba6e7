/*
 * Record grouping lines of integer lists, a Breaks string and an Rtl flag.
 */
namespace FastOCR.DocumentExport;

public sealed record LayoutParagraph(
    List<List<int>> Lines,
    string Breaks,
    bool Rtl);
