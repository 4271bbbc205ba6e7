using System.Globalization;
using System.IO;
using System.IO.Compression;

using FastOCR.Pdf;

namespace FastOCR.DocumentExport;

/// <summary>Extracts the figures placed on a PDF page as rendered PNG files.</summary>
public static class PdfFigures
{
    /// <summary>The resolution figures are rendered at, about 150 DPI.</summary>
    public const double PixelsPerPoint = 2.0833;

    /// <summary>Caps any single figure's long side, bounding memory and extraction time.</summary>
    public const double MaximumLongSide = 2400;

    /// <summary>A placement covering less than this fraction of the page is dropped.</summary>
    public const double MinimumAreaFraction = 0.015;

    /// <summary>
    /// At or above this fraction of the page, a placement is taken for a full-page scan or
    /// background and is dropped.
    /// </summary>
    public const double MaximumAreaFraction = 0.85;

    /// <summary>A placement under this many points either way is a rule or a speck.</summary>
    public const double MinimumSide = 36;

    /// <summary>How deep into nested Form XObjects the scan may descend.</summary>
    private const int MaximumDepth = 32;

    /// <summary>Caps the number of page objects the scan visits.</summary>
    private const int MaximumObjects = 250_000;

    /// <summary>The scan stops once this many placements are kept.</summary>
    private const int MaximumCandidates = 256;

    /// <summary>
    /// Renders each region where an image is placed on the page into a PNG in the assets
    /// directory and returns their records. Overlapping placements merge before drawing.
    /// </summary>
    public static IReadOnlyList<FigureRecord> Extract(
        NativePdf pdf,
        int pageIndex,
        string assetsDirectory,
        CancellationToken cancellationToken)
    {
        PdfPageInfo info = pdf.Pdfium.GetPageInfo(pageIndex);
        double width = info.DisplayWidthPoints;
        double height = info.DisplayHeightPoints;
        // Non-finite or non-positive page sizes would make the area fractions and clipping
        // meaningless, so such a page yields no figures.
        if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0)
        {
            return [];
        }

        List<Rect> placements = Placements(pdf.Pdfium.Native, pageIndex, info, width, height, cancellationToken);
        List<FigureRecord> figures = [];

        // Ids are numbered after merging, so they follow the merged, sorted order. File names use
        // id + 1 and a four-digit, one-based page number.
        int id = 0;
        foreach (Rect region in Merge(placements))
        {
            cancellationToken.ThrowIfCancellationRequested();

            double[] box =
            [
                PageRecord.Rounded(region.X0),
                PageRecord.Rounded(region.Y0),
                PageRecord.Rounded(region.X1),
                PageRecord.Rounded(region.Y1)
            ];

            // InvariantCulture keeps the digits in the file name independent of the current
            // culture.
            string file = string.Create(
                CultureInfo.InvariantCulture,
                $"page-{pageIndex + 1:D4}-figure-{id + 1}.png");

            (int renderedWidth, int renderedHeight) = Render(
                pdf.Pdfium,
                pageIndex,
                width,
                height,
                box,
                Path.Combine(assetsDirectory, file),
                PixelsPerPoint);

            figures.Add(new FigureRecord(id, box, $"assets/{file}", renderedWidth, renderedHeight));
            id++;
        }

        return figures;
    }

    /// <summary>
    /// Joins overlapping placements until none overlap, then orders the survivors top to
    /// bottom and left to right.
    /// </summary>
    internal static List<Rect> Merge(List<Rect> input)
    {
        // The loop works on a copy, so the caller's list is left unchanged.
        List<Rect> merged = [.. input];
        bool joined = true;
        while (joined)
        {
            joined = false;
            // After each join the scan starts over. The grown rectangle can now overlap others it
            // missed before, so the loop only ends after a full pass with no join.
            for (int i = 0; i < merged.Count && !joined; i++)
            {
                for (int j = i + 1; j < merged.Count; j++)
                {
                    if (!Overlaps(merged[i], merged[j]))
                    {
                        continue;
                    }

                    merged[i] = new Rect(
                        Math.Min(merged[i].X0, merged[j].X0),
                        Math.Min(merged[i].Y0, merged[j].Y0),
                        Math.Max(merged[i].X1, merged[j].X1),
                        Math.Max(merged[i].Y1, merged[j].Y1));
                    // Removing j keeps i valid because j is always greater than i.
                    merged.RemoveAt(j);
                    joined = true;
                    break;
                }
            }
        }

        // Ordering here fixes the figure numbering in file names: top to bottom, then left to
        // right.
        return [.. merged.OrderBy(b => b.Y0).ThenBy(b => b.X0)];
    }

    // Strict: placements that only touch along a shared edge do not overlap.
    private static bool Overlaps(Rect a, Rect b) =>
        Math.Min(a.X1, b.X1) - Math.Max(a.X0, b.X0) > 0 && Math.Min(a.Y1, b.Y1) - Math.Max(a.Y0, b.Y0) > 0;

    /// <summary>
    /// Every kept image placement: bounded, on the page, larger than a rule, and smaller than
    /// a background.
    /// </summary>
    private static List<Rect> Placements(
        PdfiumDocument document,
        int pageIndex,
        PdfPageInfo info,
        double width,
        double height,
        CancellationToken cancellationToken)
    {
        Scan scan = new(info, width, height, cancellationToken);

        document.WithPage(
            pageIndex,
            page =>
            {
                int count = PdfiumNative.FPDFPage_CountObjects(page);
                for (int i = 0; i < count && !scan.Exhausted; i++)
                {
                    Visit(PdfiumNative.FPDFPage_GetObject(page, i), Affine.Identity, 0, scan);
                }

                return 0;
            });

        return scan.Candidates;
    }

    private static unsafe void Visit(nint pageObject, Affine transform, int depth, Scan scan)
    {
        // Every visit counts toward the object cap, including null objects and forms, so deeply
        // nested content is bounded too.
        scan.Visited++;
        scan.Check();
        if (pageObject == 0 || scan.Exhausted)
        {
            return;
        }

        int type = PdfiumNative.FPDFPageObj_GetType(pageObject);

        // An image.
        if (type == 3)
        {
            float left, bottom, right, top;
            if (PdfiumNative.FPDFPageObj_GetBounds(pageObject, &left, &bottom, &right, &top))
            {
                scan.Record(left, bottom, right, top, transform);
            }

            return;
        }

        // Only a form is descended into.
        if (type != 5 || depth >= MaximumDepth)
        {
            return;
        }

        // The identity is preset so the matrix stays neutral if PDFium leaves it untouched.
        PdfiumNative.Matrix matrix = new() { A = 1f, D = 1f };
        // The form's own matrix is applied before the parent's transform, so a nested image is
        // mapped through every enclosing form in turn.
        Affine child = PdfiumNative.FPDFPageObj_GetMatrix(pageObject, &matrix)
            ? new Affine(matrix.A, matrix.B, matrix.C, matrix.D, matrix.E, matrix.F).Then(transform)
            : transform;

        int count = PdfiumNative.FPDFFormObj_CountObjects(pageObject);
        for (int i = 0; i < count && !scan.Exhausted; i++)
        {
            Visit(PdfiumNative.FPDFFormObj_GetObject(pageObject, i), child, depth + 1, scan);
        }
    }

    /// <summary>A PDF affine matrix [a b c d e f]: x' = a x + c y + e, y' = b x + d y + f.</summary>
    private readonly record struct Affine(double A, double B, double C, double D, double E, double F)
    {
        public static readonly Affine Identity = new(1, 0, 0, 1, 0, 0);

        /// <summary>
        /// Composes this matrix followed by o, in the row-vector order that PDF uses for
        /// concatenation.
        /// </summary>
        public Affine Then(Affine o) => new(
            A * o.A + B * o.C,
            A * o.B + B * o.D,
            C * o.A + D * o.C,
            C * o.B + D * o.D,
            E * o.A + F * o.C + o.E,
            E * o.B + F * o.D + o.F);

        public (double X, double Y) Apply(double x, double y) => (A * x + C * y + E, B * x + D * y + F);
    }

    private sealed class Scan(PdfPageInfo info, double width, double height, CancellationToken cancellationToken)
    {
        public List<Rect> Candidates { get; } = [];
        public int Visited { get; set; }

        public bool Exhausted => Visited > MaximumObjects || Candidates.Count >= MaximumCandidates;

        /// <summary>
        /// Maps a placement's bounds into upright page points, clips them to the page and keeps
        /// them when they plausibly describe a figure. Every rejection is a silent skip.
        /// </summary>
        public void Record(double left, double bottom, double right, double top, Affine transform)
        {
            (double X, double Y)[] corners =
            [
                transform.Apply(left, bottom),
                transform.Apply(right, bottom),
                transform.Apply(right, top),
                transform.Apply(left, top)
            ];

            // All four corners are transformed because a rotated or skewed form turns the
            // rectangle. Their bounding box is then taken.
            if (corners.Any(c => !double.IsFinite(c.X) || !double.IsFinite(c.Y)))
            {
                return;
            }

            (double X0, double Y0, double X1, double Y1) = PageFrame.Upright(
                info,
                corners.Min(c => c.X),
                corners.Min(c => c.Y),
                corners.Max(c => c.X),
                corners.Max(c => c.Y));
            // Clipping to the page comes before the size tests, so only the visible part is
            // judged.
            double clippedX0 = Math.Max(X0, 0);
            double clippedY0 = Math.Max(Y0, 0);
            double clippedX1 = Math.Min(X1, width);
            double clippedY1 = Math.Min(Y1, height);
            double regionWidth = clippedX1 - clippedX0;
            double regionHeight = clippedY1 - clippedY0;

            if (regionWidth <= 0 || regionHeight <= 0)
            {
                return;
            }

            double area = regionWidth * regionHeight;
            double pageArea = width * height;
            // Placements at or above 85% of the page are dropped as full-page scans or
            // backgrounds. A figure filling most of a page is lost this way.
            if (regionWidth < MinimumSide
                || regionHeight < MinimumSide
                || area < pageArea * MinimumAreaFraction
                || area >= pageArea * MaximumAreaFraction)
            {
                return;
            }

            Candidates.Add(new Rect(clippedX0, clippedY0, clippedX1, clippedY1));
        }

        public void Check() => cancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>A region in display-space points, y down, matching the word IR's convention.</summary>
    internal readonly record struct Rect(double X0, double Y0, double X1, double Y1)
    {
        public double Width => X1 - X0;
        public double Height => Y1 - Y0;
    }

    /// <summary>
    /// Renders one region at the given resolution, capped so its long side never exceeds the
    /// limit, over a white background, and writes it as a PNG. Written through a sibling
    /// temporary file and replaced by rename, so a reader never observes a half-written image.
    /// </summary>
    /// <param name="rotation">Clockwise rotation in degrees: 0, 90, 180 or 270.</param>
    internal static (int Width, int Height) Render(
        PdfRasterizer pdf,
        int pageIndex,
        double pageWidth,
        double pageHeight,
        double[] box,
        string path,
        double pixelsPerPoint = PixelsPerPoint,
        int rotation = 0)
    {
        if (rotation != 0)
        {
            return RenderTurned(pdf, pageIndex, pageWidth, pageHeight, box, path, pixelsPerPoint, rotation);
        }

        (int width, int height, byte[] pixels) = RenderPixels(pdf, pageIndex, pageWidth, pageHeight, box, pixelsPerPoint);
        WritePng(path, width, height, pixels);
        return (width, height);
    }

    /// <summary>
    /// Renders a region of a turned page: the box is mapped back into the unturned page, that
    /// region is rendered, and the pixels are rotated afterwards.
    /// </summary>
    private static (int Width, int Height) RenderTurned(
        PdfRasterizer pdf,
        int pageIndex,
        double pageWidth,
        double pageHeight,
        double[] box,
        string path,
        double pixelsPerPoint,
        int rotation)
    {
        // A 90 or 270 turn swaps the page's width and height, so the box is mapped back into the
        // unturned page's dimensions before rendering.
        double inputWidth = rotation is 90 or 270 ? pageHeight : pageWidth;
        double inputHeight = rotation is 90 or 270 ? pageWidth : pageHeight;
        double[] mapped = rotation switch
        {
            90 => [box[1], inputHeight - box[2], box[3], inputHeight - box[0]],
            180 => [inputWidth - box[2], inputHeight - box[3], inputWidth - box[0], inputHeight - box[1]],
            270 => [inputWidth - box[3], box[0], inputWidth - box[1], box[2]],
            _ => throw new ArgumentOutOfRangeException(nameof(rotation), rotation, "Rotation must be 0, 90, 180 or 270.")
        };

        (int width, int height, byte[] pixels) = RenderPixels(pdf, pageIndex, inputWidth, inputHeight, mapped, pixelsPerPoint);
        (byte[] turned, int outWidth, int outHeight) = Processing.RotationRetry.Rotate(pixels, width, height, width * 4, rotation);
        WritePng(path, outWidth, outHeight, turned);
        return (outWidth, outHeight);
    }

    private static (int Width, int Height, byte[] Pixels) RenderPixels(
        PdfRasterizer pdf,
        int pageIndex,
        double pageWidth,
        double pageHeight,
        double[] box,
        double pixelsPerPoint)
    {
        double regionWidth = box[2] - box[0];
        double regionHeight = box[3] - box[1];
        // The scale is the smaller of the requested resolution and the one that fits the long side
        // into the cap. For example, a 1500 by 600 point region at 2.0833 would be 3125 pixels
        // wide, so the scale drops to 1.6 and the image comes out 2400 by 960.
        double scale = Math.Min(pixelsPerPoint, MaximumLongSide / Math.Max(regionWidth, regionHeight));

        // At least one pixel each way, so a degenerate region still produces a valid bitmap. The
        // cap again guards against Ceiling rounding past the limit.
        int width = (int)Math.Min(MaximumLongSide, Math.Max(1, Math.Ceiling(regionWidth * scale)));
        int height = (int)Math.Min(MaximumLongSide, Math.Max(1, Math.Ceiling(regionHeight * scale)));
        // Per-axis scales are recomputed from the integer pixel sizes so the page offset and size
        // below line up exactly with the bitmap.
        double scaleX = width / regionWidth;
        double scaleY = height / regionHeight;

        // checked turns an overflowing buffer size into an exception instead of a short
        // allocation.
        byte[] pixels = new byte[checked(width * 4 * height)];

        pdf.Native.WithPage(
            pageIndex,
            page =>
            {
                unsafe
                {
                    fixed (byte* buffer = pixels)
                    {
                        // The bitmap wraps the pinned managed buffer, so PDFium draws straight
                        // into pixels. It must be destroyed before the fixed block ends.
                        nint bitmap = PdfiumNative.FPDFBitmap_CreateEx(width, height, 4, buffer, width * 4);
                        if (bitmap == 0)
                        {
                            throw new InvalidOperationException("PDFium could not allocate the figure bitmap.");
                        }

                        try
                        {
                            // The background is filled opaque white first so transparent page
                            // areas come out white, not black.
                            PdfiumNative.FPDFBitmap_FillRect(bitmap, 0, 0, width, height, 0xFFFFFFFF);

                            // Flags 1: draw annotations too.
                            PdfiumNative.FPDF_RenderPageBitmap(
                                bitmap,
                                page,
                                (int)Math.Round(-box[0] * scaleX),
                                (int)Math.Round(-box[1] * scaleY),
                                (int)Math.Round(pageWidth * scaleX),
                                (int)Math.Round(pageHeight * scaleY),
                                0,
                                1);
                        }
                        finally
                        {
                            PdfiumNative.FPDFBitmap_Destroy(bitmap);
                        }
                    }
                }

                return 0;
            });

        return (width, height, pixels);
    }

    /// <summary>Writes BGRA pixels as an 8-bit RGB PNG.</summary>
    private static void WritePng(string path, int width, int height, byte[] bgra)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A unique temporary name with CreateNew means parallel writers never share a partial
        // file.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (FileStream output = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                output.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);

                byte[] ihdr = new byte[13];
                WriteInt(ihdr, 0, width);
                WriteInt(ihdr, 4, height);
                // Bit depth 8, colour type 2 (truecolour RGB). The remaining bytes stay zero for
                // the defaults: deflate, adaptive filtering, no interlace.
                ihdr[8] = 8;
                ihdr[9] = 2;
                WriteChunk(output, "IHDR", ihdr);

                using (MemoryStream idat = new())
                {
                    using (ZLibStream zlib = new(idat, CompressionLevel.Optimal, leaveOpen: true))
                    {
                        // Each row starts with filter byte 0 (None), which stays zero across
                        // iterations. The alpha channel is dropped.
                        byte[] row = new byte[1 + width * 3];
                        for (int y = 0; y < height; y++)
                        {
                            int source = y * width * 4;
                            for (int x = 0; x < width; x++)
                            {
                                // BGRA is reordered into RGB.
                                row[1 + x * 3] = bgra[source + x * 4 + 2];
                                row[2 + x * 3] = bgra[source + x * 4 + 1];
                                row[3 + x * 3] = bgra[source + x * 4];
                            }

                            zlib.Write(row);
                        }
                    }

                    WriteChunk(output, "IDAT", idat.ToArray());
                }

                WriteChunk(output, "IEND", []);
            }

            // Replaces any earlier file at this name only once the new one is complete.
            File.Move(temporary, path, overwrite: true);
        }
        catch
        {
            // The temporary file is removed on failure, including cancellation, so no stray
            // partial file remains. The exception is then rethrown.
            File.Delete(temporary);
            throw;
        }
    }

    private static void WriteInt(byte[] target, int offset, int value)
    {
        target[offset] = (byte)(value >> 24);
        target[offset + 1] = (byte)(value >> 16);
        target[offset + 2] = (byte)(value >> 8);
        target[offset + 3] = (byte)value;
    }

    private static void WriteChunk(Stream stream, string type, byte[] data)
    {
        byte[] length = new byte[4];
        WriteInt(length, 0, data.Length);
        stream.Write(length);

        // The chunk type and data are buffered together because the CRC covers both but not the
        // length.
        byte[] chunk = new byte[4 + data.Length];
        for (int i = 0; i < 4; i++)
        {
            chunk[i] = (byte)type[i];
        }

        data.CopyTo(chunk, 4);
        stream.Write(chunk);

        uint crc = 0xFFFFFFFFu;
        foreach (byte b in chunk)
        {
            crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        }

        byte[] crcBytes = new byte[4];
        WriteInt(crcBytes, 0, (int)(crc ^ 0xFFFFFFFFu));
        stream.Write(crcBytes);
    }

    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        uint c = (uint)n;
        for (int k = 0; k < 8; k++)
        {
            c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        }

        return c;
    }).ToArray();
}
