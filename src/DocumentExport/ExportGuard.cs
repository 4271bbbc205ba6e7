/*
 * Verifies an exported DOCX or Markdown output by reading it back and comparing its text to a
 * reference. A small ZIP reader finds the central directory, lists the entries and returns size-
 * and CRC-checked bytes for each one. CheckDocx takes text from the w:t elements of
 * word/document.xml, checks that picture relationships resolve, and checks the header and footer
 * parts. The Markdown checks decode the writer's line grammar (page markers, picture lines, tables
 * and backslash escapes) back to plain text. Both paths strip whitespace through ExportText before
 * comparing, and any damage they find is returned as a GuardResult with a reason.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace FastOCR.DocumentExport;

/// <summary>
/// Thrown by ZipReader for any structure outside the expected shape; the archive-reading Check
/// methods turn its message into a failed GuardResult.
/// </summary>
internal sealed class ZipFormatException : Exception
{
    public ZipFormatException(string reason) : base($"malformed archive: {reason}") {}
}

/// <summary>CRC-32, reflected, as used by ZIP archives.</summary>
internal static class Crc32
{
    /// <summary>
    /// A 256-entry lookup table built once, where entry i is i run through eight shift-and-xor
    /// rounds, so Checksum needs only one lookup per byte.
    /// </summary>
    private static readonly uint[] Table =
        Enumerable.Range(0, 256).Select(index =>
        {
            uint value = (uint)index;
            for (int bit = 0; bit < 8; bit++)
                value = (value & 1) == 1 ? 0xEDB88320 ^ (value >> 1) : value >> 1;
            return value;
        }).ToArray();

    /// <summary>
    /// Starts from all ones and inverts at the end, so an empty array yields ~0xFFFFFFFF = 0. Read
    /// compares this value against the CRC stored in the central directory.
    /// </summary>
    public static uint Checksum(byte[] data)
    {
        uint value = 0xFFFFFFFF;
        foreach (byte datum in data)
            value = Table[(int)((value ^ datum) & 0xFF)] ^ (value >> 8);
        return ~value;
    }
}

/// <summary>
/// A ZIP reader deliberately limited to what this writer produces: stored or
/// deflated entries, little-endian numbers, no ZIP64, no encryption, one
/// central directory. Anything outside that shape is treated as damage.
/// </summary>
internal sealed class ZipReader
{
    internal sealed record Entry(string Name, ushort Method, uint Crc, long CompressedSize,
                                 long Size, long LocalOffset);

    /// <summary>An uncompressed ceiling that turns inflation bombs into damage.</summary>
    private const long MaximumInflatedBytes = 1024L * 1024 * 1024;

    /// <summary>
    /// Holds the whole archive file in memory; every offset read in this class indexes into this
    /// array.
    /// </summary>
    private readonly byte[] data;

    /// <summary>
    /// Reads the whole file, finds the end-of-central-directory record, then walks the central
    /// directory to build Entries. A failed bound or signature check throws ZipFormatException, and
    /// file errors propagate unchanged.
    /// </summary>
    public ZipReader(string path)
    {
        data = File.ReadAllBytes(path);
        // An end-of-central-directory record with an empty comment is 22 bytes, which makes it the
        // smallest possible archive.
        if (data.Length < 22) throw new ZipFormatException("too short");

        int end = -1;
        // Scans backward from the last position where a 22-byte end record fits, across at most
        // 0xFFFF trailing comment bytes; the first signature found from the end wins.
        for (int offset = data.Length - 22;
             offset >= Math.Max(0, data.Length - 22 - 0xFFFF); offset--)
        {
            if (U32(offset) != 0x06054B50) continue;
            end = offset;
            break;
        }

        if (end < 0) throw new ZipFormatException("no end record");

        // Offset 10 of the end record holds the total entry count and offset 16 holds the start of
        // the central directory. Both are trusted only as far as the per-record checks below
        // allow.
        int count = U16(end + 10);
        long directory = U32(end + 16);
        var found = new List<Entry>();
        for (int index = 0; index < count; index++)
        {
            // Each central record has at least 46 fixed bytes and must begin with its signature,
            // so a wrong count or offset fails here instead of reading past the array.
            if (directory + 46 > data.Length || U32((int)directory) != 0x02014B50)
                throw new ZipFormatException("central directory");

            int record = (int)directory;
            int name = U16(record + 28);
            int extra = U16(record + 30);
            int comment = U16(record + 32);
            if (record + 46 + name > data.Length) throw new ZipFormatException("entry name");

            string entryName = Encoding.UTF8.GetString(data, record + 46, name);
            // The central record keeps the method at offset 10, the CRC at 16, the compressed size
            // at 20, the uncompressed size at 24 and the local header offset at 42. The name
            // starts right after the 46 fixed bytes.
            found.Add(new Entry(
                entryName,
                (ushort)U16(record + 10),
                U32(record + 16),
                U32(record + 20),
                U32(record + 24),
                U32(record + 42)));
            // Skips the variable-length name, extra field and comment to reach the next record; a
            // 17-byte name with no extra field or comment advances 63 bytes.
            directory += 46 + name + extra + comment;
        }

        Entries = found;
    }

    public IReadOnlyList<Entry> Entries { get; }

    /// <summary>
    /// Compares names exactly and ordinally. Duplicate names stay in Entries, and Read uses the
    /// first one.
    /// </summary>
    public bool Contains(string name) => Entries.Any(e => e.Name == name);

    /// <summary>
    /// Returns null only when no entry has that name; an entry that is present but damaged throws
    /// instead. The body offset is recomputed from the local header's own name and extra lengths at
    /// offsets 26 and 28, because these may differ from the central record's.
    /// </summary>
    public byte[]? Read(string name)
    {
        var entry = Entries.FirstOrDefault(e => e.Name == name);
        if (entry is null) return null;
        long offset = entry.LocalOffset;
        if (offset + 30 > data.Length || U32((int)offset) != 0x04034B50)
            throw new ZipFormatException("local header of " + name);

        long bodyAt = offset + 30 + U16((int)offset + 26) + U16((int)offset + 28);
        if (bodyAt + entry.CompressedSize > data.Length)
            throw new ZipFormatException("data of " + name);

        var body = new byte[entry.CompressedSize];
        Array.Copy(data, bodyAt, body, 0, entry.CompressedSize);

        // Method 0 means the body is stored and used as is, and method 8 means deflate; any other
        // method counts as damage.
        byte[]? output = entry.Method switch
        {
            0 => body,
            8 => Inflate(body, entry.Size),
            _ => throw new ZipFormatException($"method {entry.Method} of {name}"),
        };

        // A null from Inflate, a size other than the directory's uncompressed size, or a CRC
        // mismatch are all reported as a checksum failure.
        if (output is null || output.Length != entry.Size || Crc32.Checksum(output) != entry.Crc)
            throw new ZipFormatException("checksum of " + name);
        return output;
    }

    /// <summary>
    /// Returns null rather than throwing for an out-of-range size, a short stream, trailing data or
    /// invalid deflate data, so Read reports all of these the same way. The ceiling is checked
    /// before the output array is allocated at the claimed size.
    /// </summary>
    private static byte[]? Inflate(byte[] body, long expectedSize)
    {
        if (expectedSize < 0 || expectedSize > MaximumInflatedBytes)
            return null;

        try
        {
            using var input = new MemoryStream(body);
            using var inflate = new System.IO.Compression.DeflateStream(input, System.IO.Compression.CompressionMode.Decompress);
            var output = new byte[expectedSize];
            int filled = 0;
            while (filled < output.Length)
            {
                int read = inflate.Read(output, filled, output.Length - filled);
                if (read == 0) return null; // the archive carries fewer bytes than the directory claims
                filled += read;
            }
            // ...and no more than it claims either.
            return inflate.ReadByte() == -1 ? output : null;
        }
        catch (InvalidDataException) { return null; }
    }

    /// <summary>
    /// Little-endian readers; U32 joins two U16 halves, low half first.
    /// </summary>
    private int U16(int offset) => data[offset] | (data[offset + 1] << 8);
    private uint U32(int offset) => (uint)(U16(offset) | (U16(offset + 2) << 16));
}

/// <summary>
/// Reason is empty on success and otherwise carries the first failure found.
/// </summary>
internal readonly record struct GuardResult(bool Ok, string Reason)
{
    public static GuardResult Passed { get; } = new(true, "");
    public static GuardResult Failed(string reason) => new(false, reason);
}

/// <summary>
/// Decides whether an export still carries the document it was given.
///
/// The writer only ever emits its own cell grammar and its own picture
/// markers, so the reader is exactly as conservative: anything else around
/// unescaping text is rejected rather than guessed at. Whitespace is a rule
/// of presentation, not of meaning, so it is neither demanded nor checked here.
/// </summary>
internal static class ExportGuard
{
    /// <summary>
    /// Page marker lines are dropped entirely from the decoded text.
    /// </summary>
    private static readonly Regex Marker = new(
        @"^<!-- page [0-9]+ -->" + RegexText.EndOfLine,
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches ordinary picture lines; group 1 is the asset path, which must be an archive entry.
    /// The page number here has at least four digits.
    /// </summary>
    private static readonly Regex Picture = new(
        @"^!\[Picture on page [0-9]+\]\((assets/page-[0-9]{4,}-figure-[0-9]+\.png)\)" +
        RegexText.EndOfLine,
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches region picture lines, which are recognised only in composed mode; the page number
    /// here has exactly five digits.
    /// </summary>
    private static readonly Regex Region = new(
        @"^!\[(?:Picture|Formula) on page [0-9]+\]\((assets/page-[0-9]{5}-region-[0-9]+\.png)\)" +
        RegexText.EndOfLine,
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Grammar for a whole table: one tr per line, with an optional rowspan then colspan in that
    /// order, each valued 2 or more. Cell text may not contain raw angle brackets, ampersands or
    /// newlines, apart from the three entities and &lt;br&gt;.
    /// </summary>
    private static readonly Regex TableGrammar = new(
        @"^<table>\n(?:<tr>(?:<td(?: rowspan=""(?:[2-9]|[1-9][0-9]+)"")?(?: colspan=""(?:[2-9]|[1-9][0-9]+)"")?>" +
        @"(?:[^<>&\n]|&amp;|&lt;|&gt;|<br>)*</td>)*</tr>\n)*</table>" +
        RegexText.EndOfLine,
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Takes each cell's content lazily up to the first &lt;/td&gt;; TableGrammar has already
    /// checked the shape, so this regex only extracts.
    /// </summary>
    private static readonly Regex Cell = new(@"<td[^>]*>([^\n\u000B\u000C\r\u0085\u2028\u2029]*?)</td>",
        RegexOptions.CultureInvariant);

    /// <summary>Everything the writer may escape: the line break and the punctuation it guards.</summary>
    private static readonly HashSet<int> Escapable = new()
    {
        10, 96, 42, 95, 91, 60, 126, 92, 124, 62, 35, 45, 43, 46, 41, 61, 38, 58, 64,
    };

    /// <summary>
    /// Checks in this order: the archive, the document text and pictures, a whole-text comparison,
    /// then header and footer. It returns at the first failure. Header and footer are compared
    /// unchanged against stripped text, so callers must pass them without whitespace.
    /// </summary>
    public static GuardResult CheckDocx(string path, string reference, string header = "", string footer = "")
    {
        try
        {
            var zip = new ZipReader(path);
            byte[]? document = zip.Read("word/document.xml");
            if (document is null) return GuardResult.Failed("document.xml is missing");

            var read = new StringBuilder();
            var media = new List<string>();
            var referenced = new HashSet<string>();
            try
            {
                // Text from all w:t runs is joined with no separators. Picture relationship ids
                // and header or footer reference names are gathered in the same pass.
                CollectDocument(document, read, media, referenced);
            }
            catch (XmlException exception)
            {
                return GuardResult.Failed("document.xml is not well-formed XML: " + exception.Message);
            }

            // Relationships are read only when the document has a picture; each picture id must
            // map to a target that exists under word/.
            if (media.Count > 0)
            {
                byte[]? relationships = zip.Read("word/_rels/document.xml.rels");
                if (relationships is null) return GuardResult.Failed("document relationships are missing");

                Dictionary<string, string> targets;
                try
                {
                    targets = CollectRelationships(relationships);
                }
                catch (XmlException)
                {
                    return GuardResult.Failed("document relationships are not well-formed");
                }
                foreach (string identifier in media)
                {
                    if (!targets.TryGetValue(identifier, out string? target) ||
                        !zip.Contains("word/" + target))
                        return GuardResult.Failed("picture " + identifier + " has no media part");
                }
            }

            // The reference is compared unchanged, so it must already be in the form
            // WithoutWhitespace produces.
            string roundTripped = ExportText.WithoutWhitespace(read.ToString());
            if (roundTripped != reference)
                return GuardResult.Failed(Mismatch(roundTripped, reference));

            // Header and footer: the reference, the part and its text must all match what was given.
            foreach ((string part, string furniture, string referenceElement) in new[]
            {
                ("header", header, "w:headerReference"),
                ("footer", footer, "w:footerReference"),
            })
            {
                // Fails in both directions: a reference with no header text, or header text with
                // no reference. Only the parts named header1.xml and footer1.xml are examined.
                if (referenced.Contains(referenceElement) != furniture.Length > 0)
                    return GuardResult.Failed(part + " reference does not match the " + part + " text");
                byte[]? partData = zip.Read("word/" + part + "1.xml");
                if ((partData != null) != furniture.Length > 0)
                    return GuardResult.Failed(part + "1.xml does not match the " + part + " text");
                if (partData is not null)
                {
                    var text = new StringBuilder();
                    try
                    {
                        // Pictures and references inside header or footer parts are collected into
                        // throwaway collections and ignored.
                        CollectDocument(partData, text, new List<string>(), new HashSet<string>());
                    }
                    catch (XmlException)
                    {
                        return GuardResult.Failed(part + "1.xml is not well-formed XML");
                    }

                    string readFurniture = ExportText.WithoutWhitespace(text.ToString());
                    if (readFurniture != furniture)
                        return GuardResult.Failed(part + ": " + Mismatch(readFurniture, furniture));
                }
            }

            return GuardResult.Passed;
        }
        catch (Exception exception) when (exception is ZipFormatException or IOException)
        {
            return GuardResult.Failed(exception.Message);
        }
    }

    public static GuardResult CheckMarkdown(string markdown, string reference,
                                            ISet<string> assets, bool composed = false)
    {
        try
        {
            // A GuardException from Decode carries the grammar failure; any other exception
            // propagates.
            string roundTripped = ExportText.WithoutWhitespace(Decode(markdown, assets, composed));
            return roundTripped == reference
                ? GuardResult.Passed
                : GuardResult.Failed(Mismatch(roundTripped, reference));
        }
        catch (GuardException exception)
        {
            return GuardResult.Failed(exception.Message);
        }
    }

    public static GuardResult CheckMarkdownFile(string path, string reference, bool composed = false)
    {
        string markdown;
        try
        {
            // The strict decoder throws on invalid UTF-8, and file errors are reported under the
            // same message.
            markdown = new UTF8Encoding(false, true).GetString(File.ReadAllBytes(path));
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or DecoderFallbackException)
        {
            return GuardResult.Failed("markdown is not UTF-8");
        }

        // A loose file has no pictures to speak of; if the writer ever links one,
        // the assets check is where the archive gap becomes visible.
        return CheckMarkdown(markdown, reference, new HashSet<string>(), composed);
    }

    /// <summary>
    /// Reads a package back: the document text plus its pictures. A picture
    /// reference must resolve to a part of the archive; pictures without a
    /// reference are tolerated.
    /// </summary>
    public static GuardResult CheckMarkdownZip(string path, string reference, bool composed = false)
    {
        try
        {
            // The asset set holds every entry name in the archive, so a picture path must match an
            // entry name exactly, including case.
            var zip = new ZipReader(path);
            string? markdown = null;
            byte[]? body = zip.Read("document.md");
            if (body is not null)
            {
                try
                {
                    // Invalid UTF-8 leaves markdown null, which is then reported the same way as a
                    // missing entry.
                    markdown = new UTF8Encoding(false, true).GetString(body);
                }
                catch (DecoderFallbackException)
                {
                }
            }

            if (markdown is null)
                return GuardResult.Failed("document.md is missing or not UTF-8");
            return CheckMarkdown(markdown, reference,
                zip.Entries.Select(e => e.Name).ToHashSet(), composed);
        }
        catch (Exception exception) when (exception is ZipFormatException or IOException)
        {
            return GuardResult.Failed(exception.Message);
        }
    }

    /// <summary>
    /// Reports the index of the first differing Unicode scalar. For example, reading "abXd" against
    /// "abcd" gives "text differs at character 2 of 4 (read back 4)".
    /// </summary>
    private static string Mismatch(string actual, string expected)
    {
        int[] read = ExportText.Scalars(actual), written = ExportText.Scalars(expected);
        int divergence = 0;
        while (divergence < Math.Min(read.Length, written.Length) && read[divergence] == written[divergence])
            divergence++;
        return $"text differs at character {divergence} of {written.Length} (read back {read.Length})";
    }

    /// <summary>One composed-Markdown line back in its manuscript form.</summary>
    private static string Unmarked(string line)
    {
        // Removes a leading "## " or "# ", checking "## " first, or else removes one pair of
        // emphasis asterisks. For example, "*note*\" becomes "note\", which keeps the trailing
        // escape backslash for Unescape.
        foreach (string marker in new[] { "## ", "# " })
            if (line.StartsWith(marker, StringComparison.Ordinal)) return line[marker.Length..];
        if (!line.StartsWith('*')) return line;
        string inner = line[1..];
        if (inner.EndsWith(@"*\", StringComparison.Ordinal)) return inner[..^2] + @"\";
        return inner.EndsWith('*') ? inner[..^1] : inner;
    }

    /// <summary>
    /// Signals a grammar failure inside Decode and is caught only by CheckMarkdown.
    /// </summary>
    private sealed class GuardException : Exception
    {
        public GuardException(string reason) : base(reason) {}
    }

    /// <summary>
    /// Walks the lines in order. Tables, page markers, region pictures (composed mode only) and
    /// pictures are consumed directly. Other lines build up in pending, and Flush joins them with
    /// newlines and unescapes them together. Flushing before each table keeps the text in document
    /// order.
    /// </summary>
    private static string Decode(string markdown, ISet<string> assets, bool composed)
    {
        string[] lines = markdown.Split('\n');
        var output = new StringBuilder();
        var pending = new List<string>();

        void Flush()
        {
            output.Append(Unescape(string.Join("\n", pending)));
            pending.Clear();
        }

        int index = 0;
        while (index < lines.Length)
        {
            string line = lines[index];
            if (line == "<table>")
            {
                // Uses the first "</table>" line at or after this one, so tables cannot nest.
                int close = Array.IndexOf(lines, "</table>", index);
                if (close < 0) throw new GuardException("table is not closed");

                string table = string.Join("\n", lines[index..(close + 1)]);
                if (!TableGrammar.IsMatch(table))
                    throw new GuardException("table is not the writer's grammar");
                Flush();
                foreach (Match match in Cell.Matches(table))
                    foreach (string cellLine in match.Groups[1].Value.Split("<br>"))
                        output.Append(cellLine
                            .Replace("&lt;", "<")
                            .Replace("&gt;", ">")
                            .Replace("&amp;", "&"));
                index = close + 1;
                continue;
            }

            if (Marker.IsMatch(line)) { index++; continue; }

            if (composed)
            {
                Match region = Region.Match(line);
                if (region.Success)
                {
                    if (assets is not null && !assets.Contains(region.Groups[1].Value))
                        throw new GuardException("region picture file is missing from the archive");
                    index++;
                    continue;
                }
            }

            Match picture = Picture.Match(line);
            if (picture.Success)
            {
                if (assets is not null && !assets.Contains(picture.Groups[1].Value))
                    throw new GuardException("picture file is missing from the archive");
                index++;
                continue;
            }

            // In composed mode, heading and emphasis marks are removed before unescaping.
            pending.Add(composed ? Unmarked(line) : line);
            index++;
        }
        Flush();
        return output.ToString();
    }

    /// <summary>
    /// Works on Unicode scalars, so a backslash is never paired with half of a surrogate pair. Each
    /// backslash must be followed by an Escapable scalar, which is kept: "a\*b" becomes "a*b",
    /// while a backslash at the end of the text throws.
    /// </summary>
    private static string Unescape(string text)
    {
        int[] scalars = ExportText.Scalars(text);
        var output = new StringBuilder();
        int index = 0;
        while (index < scalars.Length)
        {
            if (scalars[index] != '\\')
            {
                output.Append(char.ConvertFromUtf32(scalars[index]));
                index++;
                continue;
            }
            if (index + 1 >= scalars.Length || !Escapable.Contains(scalars[index + 1]))
                throw new GuardException("stray backslash");
            output.Append(char.ConvertFromUtf32(scalars[index + 1]));
            index += 2;
        }
        return output.ToString();
    }

    /// <summary>
    /// DTDs are prohibited, so a DOCTYPE raises XmlException, which the callers report as malformed
    /// XML; no external resources are resolved.
    /// </summary>
    private static XmlReader Open(byte[] data) => XmlReader.Create(
        new MemoryStream(data),
        new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });

    /// <summary>
    /// collecting is true only between a non-empty w:t start tag and its end tag, so text outside
    /// runs is skipped. Names are compared exactly as written, prefix included, so the parts must
    /// use the w:, a: and r: prefixes.
    /// </summary>
    private static void CollectDocument(byte[] data, StringBuilder text, List<string> embeds,
                                        HashSet<string> references)
    {
        using var xml = Open(data);
        bool collecting = false;
        while (xml.Read())
        {
            switch (xml.NodeType)
            {
                case XmlNodeType.Element:
                    if (xml.Name == "w:t")
                        collecting = !xml.IsEmptyElement;
                    else if (xml.Name == "a:blip" && xml.GetAttribute("r:embed") is { } embed)
                        embeds.Add(embed);
                    else if (xml.Name is "w:headerReference" or "w:footerReference")
                        references.Add(xml.Name);
                    break;
                case XmlNodeType.EndElement:
                    if (xml.Name == "w:t") collecting = false;
                    break;
                // Whitespace nodes are collected too, because inside w:t spaces are content.
                case XmlNodeType.Text or XmlNodeType.CDATA or XmlNodeType.Whitespace or XmlNodeType.SignificantWhitespace
                    when collecting:
                    text.Append(xml.Value);
                    break;
            }
        }
    }

    /// <summary>
    /// Maps each relationship Id to its Target; a repeated Id keeps the last target.
    /// </summary>
    private static Dictionary<string, string> CollectRelationships(byte[] data)
    {
        var relationships = new Dictionary<string, string>();
        using var xml = Open(data);
        while (xml.Read())
            if (xml.NodeType == XmlNodeType.Element && xml.Name == "Relationship"
                && xml.GetAttribute("Id") is { } identifier
                && xml.GetAttribute("Target") is { } target)
                relationships[identifier] = target;
        return relationships;
    }
}
