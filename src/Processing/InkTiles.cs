namespace FastOCR.Processing;

/// <summary>
/// The ink-tile count of a page image: how many squares of a fixed grid hold dark pixels. The
/// bad-result rules and the language probes compare the characters read with this count.
/// </summary>
internal static class InkTiles
{
    /// <summary>
    /// The side of one tile in pixels: at the 300 dpi pages are rendered at, about a line of body
    /// text high and a few characters wide.
    /// </summary>
    public const int TileSize = 64;

    /// <summary>Dark pixels a tile needs before it counts as inked, so lone specks do not.</summary>
    public const int MinDarkPixels = 8;

    /// <summary>Luminance (0 to 255) below which a pixel is dark.</summary>
    public const int DarkBelow = 128;

    /// <summary>Counts the inked tiles of a BGRA image; partial tiles at the edges count too.</summary>
    public static int Count(byte[] bgra, int width, int height, int stride)
    {
        int columns = (width + TileSize - 1) / TileSize, rows = (height + TileSize - 1) / TileSize;
        var dark = new int[columns];
        int inked = 0;
        for (int row = 0; row < rows; row++)
        {
            Array.Clear(dark);
            int bottom = Math.Min(height, (row + 1) * TileSize);
            for (int y = row * TileSize; y < bottom; y++)
            {
                int offset = y * stride;
                for (int x = 0; x < width; x++, offset += 4)
                {
                    // Rec. 601 luminance in integers: 0.299 R + 0.587 G + 0.114 B.
                    if ((bgra[offset + 2] * 299 + bgra[offset + 1] * 587 + bgra[offset] * 114) / 1000 < DarkBelow)
                        dark[x / TileSize]++;
                }
            }
            foreach (int count in dark)
                if (count >= MinDarkPixels)
                    inked++;
        }
        return inked;
    }
}
