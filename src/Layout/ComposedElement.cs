using System.Collections.Generic;

namespace FastOCR.Layout;

/// <summary>Layout-composition elements, in reading order. Lines are indices into a block's
/// lines. Picture and Formula refer to a region; Table and Figure refer to a block.</summary>
public abstract record ComposedElement
{
    /// <summary>A heading at the given level. Lines in reading order.</summary>
    public sealed record Heading(int Level, IReadOnlyList<int> Lines) : ComposedElement;

    /// <summary>
    /// Lines in reading order, as indices into the block's lines.
    /// </summary>
    public sealed record Paragraph(IReadOnlyList<int> Lines) : ComposedElement;

    public sealed record Caption(IReadOnlyList<int> Lines) : ComposedElement;

    public sealed record Footnote(IReadOnlyList<int> Lines) : ComposedElement;

    /// <summary>
    /// Lines are the text recognized inside the picture region, kept alongside the image asset
    /// rather than replaced by it.
    /// </summary>
    public sealed record Picture(int Region, string Asset, IReadOnlyList<int> Lines) : ComposedElement;

    /// <summary>Rendered math that stands in for the lines listed in <c>ReplacesLines</c>.</summary>
    public sealed record Formula(int Region, string Asset, IReadOnlyList<int> ReplacesLines) : ComposedElement;

    /// <summary>Running page-header furniture. <c>RepeatGroup</c> identifies the group of
    /// repeating blocks it belongs to.</summary>
    public sealed record PageHeader(IReadOnlyList<int> Lines, int RepeatGroup) : ComposedElement;

    /// <summary>
    /// RepeatGroup ties this footer to the same group of repeating blocks across pages, as with
    /// PageHeader.
    /// </summary>
    public sealed record PageFooter(IReadOnlyList<int> Lines, int RepeatGroup) : ComposedElement;

    /// <summary>
    /// A Table holds no lines of its own; its content comes from the referenced block.
    /// </summary>
    public sealed record Table(int Block) : ComposedElement;

    public sealed record Figure(int Block) : ComposedElement;
}
