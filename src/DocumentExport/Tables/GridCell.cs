namespace FastOCR.DocumentExport.Tables;

/// <summary>One cell of a <see cref="GridTable"/>: where it starts, how far it spans, and the words placed in it.</summary>
internal sealed class GridCell
{
    public int Row { get; init; }
    public int Col { get; init; }
    public int Rowspan { get; init; }
    public int Colspan { get; init; }
    public List<int> WordIds { get; } = [];
}
