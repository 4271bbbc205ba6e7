/*
 * Converts one page of recognized text, tables and figures to and from a compact JSON byte form,
 * and checks that a page's data holds together. Encoding runs through ToJson, which builds nested
 * ordinal-sorted dictionaries and object lists, and RecordJson then writes that graph by hand with
 * numbers rounded to two decimals. Decoding parses with JsonDocument and reads each field through
 * small helpers that throw JsonException on missing or mistyped values. Those parse errors become
 * PageRecordException, and Validate runs last. Sorted keys and invariant number formatting mean an
 * equal record produces identical bytes.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace FastOCR.DocumentExport;

/// <summary>
/// Rotation defaults to 0, so records read without a "rotation" key and records built without one
/// agree.
/// </summary>
public sealed record PageRecord(
    int Page, double Width, double Height, RecordSource Source, RecordEngine Engine,
    IReadOnlyList<RecordLine> Lines, IReadOnlyList<TableRecord> Tables,
    IReadOnlyList<FigureRecord> Figures, IReadOnlyList<string> Notes,
    int Rotation = 0)
{
    /// <summary>
    /// Read rejects any other "schema" value with PageRecordException, which Decode's exception
    /// filter lets through unwrapped.
    /// </summary>
    public const int SchemaVersion = 1;

    /// <summary>
    /// Shorthand for a text-only page: no tables, figures or notes, and rotation 0.
    /// </summary>
    public PageRecord(int page, double width, double height, RecordSource source,
        RecordEngine engine, IReadOnlyList<RecordLine> lines)
        : this(page, width, height, source, engine, lines,
            System.Array.Empty<TableRecord>(), System.Array.Empty<FigureRecord>(), System.Array.Empty<string>(), 0) { }
    /// <summary>
    /// Words come out in line order, the same order Validate checks for increasing ids.
    /// </summary>
    public IEnumerable<RecordWord> AllWords => Lines.SelectMany(l => l.Words);
    /// <summary>
    /// Keeps two decimals, rounding halves away from zero: 0.125 becomes 12.5, then 13, then 0.13,
    /// and -0.125 becomes -0.13.
    /// </summary>
    public static double Rounded(double value) =>
        Math.Round(value * 100, MidpointRounding.AwayFromZero) / 100;
    /// <summary>
    /// Needs exactly four finite numbers, with index 0 no greater than index 2 and index 1 no
    /// greater than index 3. So [10,5,10,8] passes as zero width, but [10,5,9,8] fails.
    /// </summary>
    public static bool IsValid(double[] box) =>
        box.Length == 4 && box.All(double.IsFinite) && box[0] <= box[2] && box[1] <= box[3];
    // Drop a detected box rather than letting one bad number fail the whole load.
    public PageRecord WithoutInvalidGeometry() => this with
    {
        Tables = Tables.Where(t => HasFiniteBox(t.Box)).ToList(),
        Figures = Figures.Where(f => HasFiniteBox(f.Box)).ToList()
    };
    /// <summary>
    /// Unlike IsValid, this ignores ordering and only rejects a wrong length or NaN and infinities,
    /// matching the table and figure check in Validate. So a record filtered by
    /// WithoutInvalidGeometry passes that check.
    /// </summary>
    static bool HasFiniteBox(double[] box) => box.Length == 4 && box.All(double.IsFinite);
    public void Validate()
    {
        if (!double.IsFinite(Width) || !double.IsFinite(Height) || Page < 0 || Width < 0 || Height < 0)
            throw new PageRecordException("page size");
        int previous = -1;
        // Ids must rise strictly across the whole page, not per line: lines holding ids 0,1 and
        // then 1,2 fail on the second 1.
        foreach (RecordWord word in Lines.SelectMany(l => l.Words))
        {
            if (word.Id <= previous) throw new PageRecordException($"word ids must increase, saw {word.Id}");
            previous = word.Id;
            if (!IsValid(word.Box)) throw new PageRecordException($"word {word.Id} box");
        }
        // Only quarter turns are accepted, so 45 or -90 is rejected.
        if (Rotation is not (0 or 90 or 180 or 270)) throw new PageRecordException($"rotation {Rotation}");
        if (Tables.Any(t => !HasFiniteBox(t.Box)) || Figures.Any(f => !HasFiniteBox(f.Box)))
            throw new PageRecordException("table or figure box");
    }

    /// <summary>
    /// Decode reverses this, but values come back rounded to two decimals, so 1.234 returns as
    /// 1.23.
    /// </summary>
    public byte[] Encoded() => RecordJson.Serialize(ToJson());

    // A rotation of zero is left out so a record scanned upright still says exactly
    // what it said before rotation existed.
    public object ToJson()
    {
        SortedDictionary<string, object?> value = BaseJson();
        if (Rotation != 0) value["rotation"] = Rotation;
        return value;
    }

    // The fields every version carries.
    SortedDictionary<string, object?> BaseJson()
    {
        // The ordinal comparer fixes the key order, with uppercase before lowercase, so
        // "pixelHeight" precedes "pixelWidth". Any Source other than Ocr is written as "native".
        return new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["schema"] = SchemaVersion,
            ["page"] = Page,
            ["width"] = Width,
            ["height"] = Height,
            ["source"] = Source == RecordSource.Ocr ? "ocr" : "native",
            ["engine"] = EngineName(Engine),
            ["lines"] = Lines.Select(line => Object(
                ("id", line.Id), ("rtl", line.Rtl),
                ("words", line.Words.Select(word => Object(
                    ("id", word.Id), ("text", word.Text),
                    ("box", word.Box.Select(v => (object)v).ToList()),
                    ("whole", word.Whole))).ToList()))).ToList(),
            ["tables"] = Tables.Select(table => Object(
                ("box", table.Box.Select(v => (object)v).ToList()),
                ("rows", table.Rows), ("cols", table.Cols),
                ("widths", table.Widths.Select(v => (object)v).ToList()),
                ("cells", table.Cells.Select(cell => Object(
                    ("r", cell.R), ("c", cell.C), ("rs", cell.Rs), ("cs", cell.Cs),
                    ("words", cell.Words.Select(v => (object)v).ToList()))).ToList()))).ToList(),
            ["figures"] = Figures.Select(figure => Object(
                ("id", figure.Id), ("box", figure.Box.Select(v => (object)v).ToList()),
                ("asset", figure.Asset), ("pixelWidth", figure.PixelWidth),
                ("pixelHeight", figure.PixelHeight))).ToList(),
            ["notes"] = Notes.Select(note => (object)note).ToList(),
        };
    }

    public static PageRecord Decode(byte[] data)
    {
        PageRecord record;
        try
        {
            using JsonDocument document = JsonDocument.Parse(data);
            // The record is fully built before the document is disposed, because Read copies every
            // value out of the JsonElement tree.
            record = Read(document.RootElement);
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException
            or FormatException or KeyNotFoundException or ArgumentException)
        {
            // Only these exception types are wrapped. A PageRecordException thrown inside Read,
            // such as an unsupported schema, passes through with its own message.
            throw new PageRecordException("unreadable record: " + error.Message);
        }
        // Validation runs after parsing succeeds, so structural errors and semantic errors both
        // surface as PageRecordException.
        record.Validate();
        return record;
    }
    /// <summary>
    /// A later duplicate name overwrites the earlier one instead of throwing.
    /// </summary>
    internal static SortedDictionary<string, object?> Object(params (string Name, object? Value)[] fields)
    {
        var value = new SortedDictionary<string, object?>(StringComparer.Ordinal);
        foreach ((string name, object? item) in fields) value[name] = item;
        return value;
    }
    /// <summary>
    /// Any value other than the four named engines, including Pdfium, is written as "pdfium". Read
    /// maps that string back to Pdfium.
    /// </summary>
    static string EngineName(RecordEngine engine) => engine switch
    {
        RecordEngine.AppleVision => "apple-vision",
        RecordEngine.WindowsOcr => "windows-ocr",
        RecordEngine.PdfKit => "pdfkit",
        RecordEngine.PdfPig => "pdfpig",
        _ => "pdfium"
    };
    static PageRecord Read(JsonElement root)
    {
        // The root must be an object. Required also guards nested elements, but not the root
        // before TryGetProperty in the rotation read.
        if (root.ValueKind != JsonValueKind.Object) throw new JsonException("not an object");
        int schema = Int(Required(root, "schema"));
        if (schema != SchemaVersion)
            throw new PageRecordException($"unsupported schema {schema}");
        int page = Int(Required(root, "page"));
        double width = Required(root, "width").GetDouble();
        double height = Required(root, "height").GetDouble();
        RecordSource source = Required(root, "source").GetString() switch
        {
            "ocr" => RecordSource.Ocr,
            "native" => RecordSource.Native,
            _ => throw new JsonException("source")
        };
        RecordEngine engine = Required(root, "engine").GetString() switch
        {
            "apple-vision" => RecordEngine.AppleVision,
            "windows-ocr" => RecordEngine.WindowsOcr,
            "pdfkit" => RecordEngine.PdfKit,
            "pdfium" => RecordEngine.Pdfium,
            "pdfpig" => RecordEngine.PdfPig,
            _ => throw new JsonException("engine")
        };
        // Tables, figures and notes may be absent or null and become empty lists. Rotation absent
        // or null becomes 0, and its value is only range-checked later by Validate.
        return new PageRecord(page, width, height, source, engine,
            Array(Required(root, "lines"), ReadLine),
            Optional(root, "tables", ReadTable), Optional(root, "figures", ReadFigure),
            Optional(root, "notes", note => note.GetString() ?? throw new JsonException("note")),
            root.TryGetProperty("rotation", out JsonElement r) && r.ValueKind != JsonValueKind.Null ? Int(r) : 0);
    }
    /// <summary>
    /// A missing or null "rtl" means false. Any other non-boolean value throws.
    /// </summary>
    static RecordLine ReadLine(JsonElement element) => new(
        Int(Required(element, "id")),
        element.TryGetProperty("rtl", out JsonElement rtl) && rtl.ValueKind != JsonValueKind.Null && Bool(rtl),
        Array(Required(element, "words"), ReadWord));
    static RecordWord ReadWord(JsonElement element) => new(
        Int(Required(element, "id")), Required(element, "text").GetString() ?? throw new JsonException("text"),
        Doubles(Required(element, "box")),
        element.TryGetProperty("whole", out JsonElement w) && w.ValueKind != JsonValueKind.Null && Bool(w));
    /// <summary>
    /// Widths and cell words must be integers, so a width of 12.5 fails the read.
    /// </summary>
    static TableRecord ReadTable(JsonElement element) => new(
        Doubles(Required(element, "box")), Int(Required(element, "rows")), Int(Required(element, "cols")),
        Array(Required(element, "widths"), Int),
        Array(Required(element, "cells"), cell => new TableCellRecord(
            Int(Required(cell, "r")), Int(Required(cell, "c")), Int(Required(cell, "rs")), Int(Required(cell, "cs")),
            Array(Required(cell, "words"), Int))));
    static FigureRecord ReadFigure(JsonElement element) => new(
        Int(Required(element, "id")), Doubles(Required(element, "box")),
        Required(element, "asset").GetString() ?? throw new JsonException("asset"),
        Int(Required(element, "pixelWidth")), Int(Required(element, "pixelHeight")));
    /// <summary>
    /// An explicit JSON null counts as missing, so required fields cannot be nulled out.
    /// </summary>
    static JsonElement Required(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out JsonElement value)
            || value.ValueKind == JsonValueKind.Null) throw new JsonException("missing " + name);
        return value;
    }
    /// <summary>
    /// Absence and null both give an empty list. A present non-array value still throws through
    /// Array.
    /// </summary>
    static List<T> Optional<T>(JsonElement element, string name, Func<JsonElement, T> read) =>
        element.TryGetProperty(name, out JsonElement value) && value.ValueKind != JsonValueKind.Null
            ? Array(value, read) : new List<T>();
    static List<T> Array<T>(JsonElement element, Func<JsonElement, T> read)
    {
        if (element.ValueKind != JsonValueKind.Array) throw new JsonException("not an array");
        // ToList forces every element to be read inside Decode's try block, so errors are wrapped
        // there and not deferred.
        return element.EnumerateArray().Select(read).ToList();
    }
    static double[] Doubles(JsonElement element) =>
        Array(element, item => item.GetDouble()).ToArray();
    /// <summary>
    /// Fractional or out-of-range numbers such as 1.5 or 3000000000 are rejected, as are numeric
    /// strings like "5".
    /// </summary>
    static int Int(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Number || !element.TryGetInt32(out int value))
            throw new JsonException("not an integer");
        return value;
    }
    /// <summary>
    /// Only true and false literals count. Values such as 1 or "true" throw.
    /// </summary>
    static bool Bool(JsonElement element) =>
        element.ValueKind == JsonValueKind.True ? true
            : element.ValueKind == JsonValueKind.False ? false
            : throw new JsonException("not a boolean");
}

/// <summary>
/// Writes the dictionary-and-list graph built by ToJson as JSON. Each value type it accepts has its
/// own case in Write.
/// </summary>
internal static class RecordJson
{
    public static byte[] Serialize(object? value)
    {
        var output = new StringBuilder();
        Write(value, output);
        // The output ends with one newline after the closing brace.
        output.Append('\n');
        // The UTF-8 encoding is built without a byte order mark, so the bytes start directly with
        // '{'.
        return new UTF8Encoding(false).GetBytes(output.ToString());
    }
    public static string FormatNumber(double value)
    {
        double rounded = PageRecord.Rounded(value);
        // Whole values print without a decimal point: 2.0 becomes "2" and 1.999 rounds to "2". The
        // 1e15 bound keeps the long cast in range, and larger or fractional values use round-trip
        // "R" formatting, like 0.13.
        return rounded == Math.Round(rounded) && Math.Abs(rounded) < 1e15
            ? ((long)rounded).ToString(CultureInfo.InvariantCulture)
            : rounded.ToString("R", CultureInfo.InvariantCulture);
    }
    static void Write(object? value, StringBuilder output)
    {
        switch (value)
        {
            case null:
                output.Append("null");
                break;
            // Integers are matched before doubles so ids and counts print without rounding. Other
            // numeric types such as long fall to the default case and throw.
            case int integer:
                output.Append(integer.ToString(CultureInfo.InvariantCulture));
                break;
            case double number:
                output.Append(FormatNumber(number));
                break;
            case bool boolean:
                output.Append(boolean ? "true" : "false");
                break;
            case string text:
                WriteString(text, output);
                break;
            // List<object> built by ToJson matches here. Arrays of unboxed doubles or ints would
            // not, which is why ToJson casts each element to object.
            case IReadOnlyList<object?> array:
                output.Append('[');
                for (int index = 0; index < array.Count; index++)
                {
                    if (index > 0) output.Append(',');
                    Write(array[index], output);
                }
                output.Append(']');
                break;
            // Only SortedDictionary matches, so keys always come out in the comparer's order. Any
            // other dictionary type throws.
            case SortedDictionary<string, object?> map:
                output.Append('{');
                bool separator = false;
                foreach (KeyValuePair<string, object?> pair in map)
                {
                    if (separator) output.Append(',');
                    separator = true;
                    WriteString(pair.Key, output);
                    output.Append(':');
                    Write(pair.Value, output);
                }
                output.Append('}');
                break;
            default:
                throw new ArgumentException("cannot encode " + value.GetType().Name, nameof(value));
        }
    }
    static void WriteString(string text, StringBuilder output)
    {
        output.Append('"');
        foreach (char c in text)
            switch (c)
            {
                case '"': output.Append("\\\""); break;
                case '\\': output.Append("\\\\"); break;
                case '\n': output.Append("\\n"); break;
                case '\r': output.Append("\\r"); break;
                case '\t': output.Append("\\t"); break;
                default:
                    if (c < 0x20) output.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else output.Append(c);
                    break;
            }
        output.Append('"');
    }
}
