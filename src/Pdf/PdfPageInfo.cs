namespace FastOCR.Pdf;

/// <summary>
/// A page's bounding box in PDF points and its /Rotate in degrees (0, 90, 180 or 270).
/// </summary>
public sealed record PdfPageInfo(int PageIndex, PdfBox Box, int Rotation)
{
    private bool Turned => Rotation is 90 or 270;

    /// <summary>The width as the page is shown, after its rotation.</summary>
    public double DisplayWidthPoints => Turned ? Box.Height : Box.Width;

    /// <summary>The height as the page is shown, after its rotation.</summary>
    public double DisplayHeightPoints => Turned ? Box.Width : Box.Height;
}
