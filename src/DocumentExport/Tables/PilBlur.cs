using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace FastOCR.DocumentExport.Tables;

/// <summary>
/// A Gaussian blur made of repeated single-axis running-sum box blurs with a
/// fractional radius and fixed-point edge weights.
/// </summary>
internal static class PilBlur
{
    /// <summary>
    /// The fractional box radius whose <paramref name="passes"/> box blurs
    /// approximate a Gaussian of <paramref name="sigma"/>.
    /// </summary>
    public static float BoxRadius(float sigma, int passes)
    {
        var sigmaSquared = sigma * sigma / passes;
        // The whole-pixel radius comes from the variance a box of width 2r + 1 adds, sigma² /
        // passes per pass.
        float whole = (float)Math.Floor(((float)Math.Sqrt(12d * sigmaSquared + 1d) - 1d) / 2d);
        float a = (2 * whole + 1) * (whole * (whole + 1) - 3 * sigmaSquared);
        // The fraction added to the whole radius makes the passes' total variance match sigma²
        // exactly.
        a /= 6 * (sigmaSquared - (whole + 1) * (whole + 1));
        return whole + a;
    }

    /// <summary>
    /// One box-blur step: the running sum moves on by one pixel and the two
    /// edge pixels are weighted by the fractional part, in 24-bit fixed point.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void Step(
        ref uint acc, ReadOnlySpan<byte> input, Span<byte> output, int x,
        int subtract, int add, int left, int right,
        uint ww, uint fw)
    {
        // The running sum swaps the pixel leaving the box for the one entering, so each output
        // costs the same whatever the radius.
        acc += (uint)input[add] - input[subtract];
        var sum = acc * ww + ((uint)input[left] + input[right]) * fw;
        // Adding half of 2^24 before the shift rounds to the nearest byte.
        output[x] = (byte)((sum + (1 << 23)) >> 24);
    }

    private static void Line(
        ReadOnlySpan<byte> input, Span<byte> output, int count, int radius,
        uint ww, uint fw)
    {
        int last = count - 1;
        // Pixels before b1 have the box cut off on the left and pixels from b2 on the right; past
        // an edge the edge pixel repeats.
        int b1 = Math.Min(radius + 1, count), b2 = Math.Max(count - radius - 1, 0);
        // The starting sum counts the first pixel radius + 1 times, as if the line went on with
        // that pixel to the left.
        uint acc = (uint)(input[0] * (radius + 1));
        for (int x = 0; x < b1 - 1; x++)
        {
            acc += input[x];
        }
        acc += (uint)(input[last] * (radius - b1 + 1));
        if (b1 <= b2)
        {
            for (int x = 0; x < b1; x++)
            {
                Step(ref acc, input, output, x, 0, x + radius, 0, x + radius + 1, ww, fw);
            }
            for (int x = b1; x < b2; x++)
            {
                Step(ref acc, input, output, x, x - radius - 1, x + radius, x - radius - 1, x + radius + 1, ww, fw);
            }
            for (int x = b2; x <= last; x++)
            {
                Step(ref acc, input, output, x, x - radius - 1, last, x - radius - 1, last, ww, fw);
            }
        }
        else
        {
            // When the line is shorter than the box, some pixels are clipped on both sides and
            // read the two edge pixels only.
            for (int x = 0; x < b2; x++)
            {
                Step(ref acc, input, output, x, 0, x + radius, 0, x + radius + 1, ww, fw);
            }
            for (int x = b2; x < b1; x++)
            {
                Step(ref acc, input, output, x, 0, last, 0, last, ww, fw);
            }
            for (int x = b1; x <= last; x++)
            {
                Step(ref acc, input, output, x, x - radius - 1, last, x - radius - 1, last, ww, fw);
            }
        }
    }

    private static byte[] Passes(byte[] data, int width, int height, float radius, int count)
    {
        var whole = (int)radius;
        // ww weights each whole pixel of the box and fw each of the two partial edge pixels, so
        // all weights together come to about 2^24.
        uint ww = (uint)((1 << 24) / (radius * 2 + 1));
        uint fw = (uint)((1 << 24) - (whole * 2 + 1) * (int)ww) / 2;
        var current = data;
        var spare = new byte[data.Length];
        for (int pass = 0; pass < count; pass++)
        {
            var source = current;
            var target = spare;
            // Rows are blurred independently, so they run in parallel; the two buffers swap roles
            // after every pass.
            Parallel.For(0, height, y => Line(source.AsSpan(y * width, width), target.AsSpan(y * width, width), width, whole, ww, fw));
            (spare, current) = (current, spare);
        }
        return current;
    }

    public static byte[] Gaussian(byte[] pixels, int width, int height, float sigma, int passes = 3)
    {
        float radius = BoxRadius(sigma, passes);
        // Blur along the rows, then along the rows of the transpose, and
        // transpose back.
        var work = Passes((byte[])pixels.Clone(), width, height, radius, passes);
        return TableRaster.Transposed(Passes(TableRaster.Transposed(work, width, height), height, width, radius, passes), height, width);
    }
}
