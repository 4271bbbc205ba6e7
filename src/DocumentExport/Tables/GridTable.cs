namespace FastOCR.DocumentExport.Tables;

/// <summary>
/// A table grid in page units: the outer box, the column and row edges (with the row edges that
/// came from text rather than a drawn rule), and its cells in row then column order.
/// </summary>
internal sealed class GridTable
{
    public double[] Bbox { get; init; } = [];
    public List<double> Xs { get; init; } = [];
    public List<double> Ys { get; init; } = [];
    public List<double> VirtualYs { get; init; } = [];
    public int RowCount { get; init; }
    public int ColCount { get; init; }
    public List<GridCell> Cells { get; init; } = [];
}
