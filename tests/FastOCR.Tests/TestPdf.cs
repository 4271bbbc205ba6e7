using System.Globalization;
using System.Text;

namespace FastOCR.Tests;

/// <summary>
/// Writes small PDFs by hand for the tests: pages of Helvetica text (WinAnsi, so Latin-1
/// letters such as German umlauts work) at given places, with an optional /Rotate.
/// </summary>
internal static class TestPdf
{
    /// <summary>One line of text; X and Y are the baseline start in PDF points from the lower left.</summary>
    public sealed record Line(string Text, double X, double Y, double Size = 24);

    public sealed record Page(IReadOnlyList<Line> Lines, double Width = 612, double Height = 792, int Rotate = 0);

    public static byte[] Build(params Page[] pages)
    {
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
        };
        var kids = new List<string>();
        foreach (var page in pages)
        {
            var content = new StringBuilder();
            foreach (var line in page.Lines)
                content.Append(Invariant($"BT /F1 {line.Size} Tf {line.X} {line.Y} Td ({Escape(line.Text)}) Tj ET\n"));
            var stream = content.ToString();
            objects.Add($"<< /Length {Latin1.GetByteCount(stream)} >>\nstream\n{stream}endstream");
            var contentId = objects.Count;
            objects.Add(Invariant($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {page.Width} {page.Height}] /Rotate {page.Rotate} ") +
                $"/Resources << /Font << /F1 3 0 R >> >> /Contents {contentId} 0 R >>");
            kids.Add($"{objects.Count} 0 R");
        }
        objects[1] = $"<< /Type /Pages /Kids [{string.Join(' ', kids)}] /Count {kids.Count} >>";

        var output = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Count; i++)
        {
            offsets.Add(Latin1.GetByteCount(output.ToString()));
            output.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = Latin1.GetByteCount(output.ToString());
        output.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets)
            output.Append($"{offset:D10} 00000 n \n");
        output.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Latin1.GetBytes(output.ToString());
    }

    /// <summary>Writes the PDF to a file in <paramref name="directory"/> and returns its path.</summary>
    public static string Write(string directory, string name, params Page[] pages)
    {
        var path = Path.Combine(directory, name);
        File.WriteAllBytes(path, Build(pages));
        return path;
    }

    private static readonly Encoding Latin1 = Encoding.Latin1;

    private static string Escape(string text) =>
        text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");

    private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
}
