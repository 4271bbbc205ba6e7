/*
 * Turns the composed JSON for a whole document into one ComposedPage per input page, and rejects
 * any input of the wrong shape with ComposedDecodeException. Decode checks the root against the
 * expected page count, then walks the pages array in step with the inputs. For each element,
 * Element picks a case by its type and reads the fields through Text, Integer, Required and Ids.
 * Line ids are checked against the line map of the input page at the same position, and that map
 * is carried into the result.
 */
using System.Text.Json;

namespace FastOCR.Layout;

public sealed record ComposedPage(int Page, string? Fallback,
    IReadOnlyList<ComposedElement> Elements, IReadOnlyList<LayoutLineRef> LineMap);

public sealed class ComposedDecodeException(string message) : Exception("invalid composed output: " + message);

public static class ComposedLayout
{
    public static IReadOnlyList<ComposedPage> Decode(byte[] composed, IReadOnlyList<PageInput> pages)
    {
        try
        {
            using var document = JsonDocument.Parse(composed);
            var root = document.RootElement;
            // The array length must equal pages.Count, which is what lets the loop below index
            // pages by position without running past the end.
            if (root.ValueKind != JsonValueKind.Object || Text(root, "schema") != "composed/1"
                || !root.TryGetProperty("pages", out var result) || result.ValueKind != JsonValueKind.Array
                || result.GetArrayLength() != pages.Count)
            {
                throw new ComposedDecodeException($"not composed/1 with {pages.Count} pages");
            }

            var decoded = new List<ComposedPage>();
            var index = 0;
            foreach (var item in result.EnumerateArray())
            {
                // Item i pairs with pages[i] for its line map, but the page number is read from
                // the item itself.
                var page = pages[index++];
                if (item.ValueKind != JsonValueKind.Object || Text(item, "schema") != "elements/1"
                    || Integer(item, "page") is not int pageNumber
                    || !item.TryGetProperty("elements", out var elements) || elements.ValueKind != JsonValueKind.Array)
                {
                    throw new ComposedDecodeException("not elements/1");
                }
                // With a three-entry LineMap, only line ids 0, 1 and 2 pass.
                var values = elements.EnumerateArray().Select(element => Element(element, page.LineMap.Count)).ToList();
                decoded.Add(new ComposedPage(pageNumber, Text(item, "fallback"), values, page.LineMap));
            }
            return decoded;
        }
        catch (JsonException exception)
        {
            // Only parser errors are wrapped here; a ComposedDecodeException thrown above is not a
            // JsonException and passes through unchanged.
            throw new ComposedDecodeException(exception.Message);
        }
    }

    private static ComposedElement Element(JsonElement raw, int lineCount)
    {
        if (raw.ValueKind != JsonValueKind.Object)
        {
            throw new ComposedDecodeException("element is not an object");
        }
        var assetName = Text(raw, "asset");
        // A level of 0 clears Required but fails the 1-or-2 test with "bad heading level", while
        // -1 fails Required first with "bad level". Formulas read their ids from "replaces_lines",
        // and tables and figures carry only a block number.
        return Text(raw, "type") switch
        {
            "heading" => Required(raw, "level") is (1 or 2) and var level
                ? new ComposedElement.Heading(level, Ids(raw, "lines", lineCount))
                : throw new ComposedDecodeException("bad heading level"),
            "paragraph" => new ComposedElement.Paragraph(Ids(raw, "lines", lineCount)),
            "caption" => new ComposedElement.Caption(Ids(raw, "lines", lineCount)),
            "footnote" => new ComposedElement.Footnote(Ids(raw, "lines", lineCount)),
            "picture" => new ComposedElement.Picture(Required(raw, "region"), assetName, Ids(raw, "lines", lineCount)),
            "formula" => new ComposedElement.Formula(Required(raw, "region"), assetName, Ids(raw, "replaces_lines", lineCount)),
            "page_header" => new ComposedElement.PageHeader(Ids(raw, "lines", lineCount), Required(raw, "repeat_group")),
            "page_footer" => new ComposedElement.PageFooter(Ids(raw, "lines", lineCount), Required(raw, "repeat_group")),
            "table" => new ComposedElement.Table(Required(raw, "block")),
            "figure" => new ComposedElement.Figure(Required(raw, "block")),
            _ => throw new ComposedDecodeException("unknown element type")
        };
    }

    private static string? Text(JsonElement element, string key)
        => element.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// A missing key, a non-number, or a number that is not a whole Int32, such as 3.5 or
    /// 3000000000, all give null.
    /// </summary>
    private static int? Integer(JsonElement element, string key)
        => element.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt32(out var integer) ? integer : null;

    private static int Required(JsonElement element, string key)
        => Integer(element, key) is { } value && value >= 0 ? value :
            throw new ComposedDecodeException("bad " + key);

    /// <summary>
    /// An empty array yields an empty list, and repeated ids are kept as given, in order.
    /// </summary>
    private static List<int> Ids(JsonElement element, string key, int lineCount)
    {
        if (!element.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.Array)
        {
            throw new ComposedDecodeException("bad " + key);
        }
        var values = new List<int>();
        foreach (var item in value.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Number || !item.TryGetInt32(out var id) || id < 0 || id >= lineCount)
            {
                throw new ComposedDecodeException("bad " + key);
            }
            values.Add(id);
        }
        return values;
    }
}
