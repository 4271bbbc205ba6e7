using System.Collections.Immutable;

namespace FastOCR.DocumentExport;

/// <summary>
/// Coarse "reconstructable" element classes for <see cref="ComposedDocument"/>.
/// Each variant carries whatever is required for faithful-enough reproduction,
/// independent of any single output format's idea of inline vs block, visible
/// vs hidden, etc.
/// </summary>
internal abstract record ComposedItem
{
    public sealed record Heading(int Level, string Text) : ComposedItem;
    public sealed record Paragraph(string Text, bool Flowing) : ComposedItem;
    public sealed record Caption(string Text) : ComposedItem;
    public sealed record Footnote(string Text) : ComposedItem;
    /// <summary>
    /// Header distinguishes page headers from page footers; Group is carried along with the text,
    /// so items sharing a value can be treated together on export.
    /// </summary>
    public sealed record Furniture(bool Header, int Group, string Text) : ComposedItem;
    public sealed record Image(ComposedImage Value, int Page, string Kind) : ComposedItem;
    /// <summary>
    /// Carries only an index, so the table content itself must be looked up elsewhere by that
    /// position.
    /// </summary>
    public sealed record Table(int Index) : ComposedItem;
    /// <summary>
    /// Like Table, this holds only an index into figure data kept outside the item.
    /// </summary>
    public sealed record Figure(int Index) : ComposedItem;
}
