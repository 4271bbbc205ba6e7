namespace FastOCR.Pdf;

/// <summary>
/// Maps boxes from PDF page space into the page's upright display space: origin at the top left
/// of the page as shown after its /Rotate, y growing downward, in points.
/// </summary>
public static class PageFrame
{
    /// <summary>
    /// Maps the page-space box (left, bottom, right, top) into upright display space.
    /// </summary>
    public static PdfBox Upright(PdfPageInfo info, double left, double bottom, double right, double top)
    {
        var (x0, y0) = Map(info, left, bottom);
        var (x1, y1) = Map(info, right, top);
        return new(Math.Min(x0, x1), Math.Min(y0, y1), Math.Max(x0, x1), Math.Max(y0, y1));
    }

    private static (double X, double Y) Map(PdfPageInfo info, double x, double y)
    {
        var box = info.Box;
        return info.Rotation switch
        {
            90 => (y - box.Bottom, x - box.Left),
            180 => (box.Right - x, y - box.Bottom),
            270 => (box.Top - y, box.Right - x),
            _ => (x - box.Left, box.Top - y),
        };
    }
}
