namespace FastOCR.DocumentExport.Tables;

/// One word's rectangle on the page.
internal sealed record TableUnit(
    int Id,
    int Paragraph,
    string Text,
    double X0, double Y0, double X1, double Y1,
    bool Whole = false)
{
    /// The word these are tiles of.
    public int SourceWord => Id;

    /// <summary>
    /// Axis 0 is horizontal and takes the X edges; any other value, not just 1, falls through to
    /// the Y edges.
    /// </summary>
    public double Low(int axis) => axis == 0 ? X0 : Y0;

    public double High(int axis) => axis == 0 ? X1 : Y1;

    public double Centre(int axis) => (Low(axis) + High(axis)) / 2;

    /// <summary>
    /// Y1 minus Y0, so positive only while Y1 lies below Y0 in page coordinates.
    /// </summary>
    public double Height => Y1 - Y0;
}
