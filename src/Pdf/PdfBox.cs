namespace FastOCR.Pdf;

/// <summary>
/// A rectangle in points. In PDF page space Bottom is below Top; in the upright display space of
/// <see cref="PageFrame.Upright"/> y grows downward, so Bottom is the smaller y there.
/// </summary>
public sealed record PdfBox(double Left, double Bottom, double Right, double Top)
{
    public double Width => Right - Left;
    public double Height => Top - Bottom;
}
