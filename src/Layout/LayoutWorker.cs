/*
 * Runs as a separate helper process that checks the detector weights against a manifest, detects
 * regions on each requested page of a job's result.pdf and crops the picture and formula regions
 * to files. Run parses options and operands and verifies the weights' SHA-256. It then builds one
 * detector and opens the PDF once, hands each page to ProcessPage, and streams one Json line per
 * page to output. A setup failure ends the process with a distinct exit code and a message on the
 * error stream, while a failing page only yields an error line and the loop continues. The records
 * at the end describe a run's request and its result for the calling side.
 */
using FastOCR.DocumentExport;
using FastOCR.Pdf;

namespace FastOCR.Layout;

/// <summary>The layout helper: checks the weights against the manifest, loads the detector once,
/// then detects each listed page of the job's result.pdf, writes the page's regions and crops
/// the pictures and formulas it finds.</summary>
public static class LayoutWorker
{
    /// <summary>
    /// The argument that selects this helper mode; it also appears in the usage message.
    /// </summary>
    public const string Flag = "--layout-worker";
    /// <summary>
    /// Exit codes from Run: 2 for bad options or operands, 3 only when the weights hash differs, 4
    /// when the manifest, weights or detector cannot be used, 5 when result.pdf cannot be opened,
    /// and 0 once the page loop ends, even if pages failed.
    /// </summary>
    public const int ExitUsage = 2;
    public const int ExitWeightsMismatch = 3;
    public const int ExitUnavailable = 4;
    public const int ExitSourceUnreadable = 5;
    /// <summary>
    /// Crops are rendered at the same pixels per point as page renders.
    /// </summary>
    private const double CropPixelsPerPoint = PageRender.PixelsPerPoint;
    /// <summary>
    /// Naming a page number here makes the helper exit with status 134 just before that page,
    /// leaving that page and any later ones unreported.
    /// </summary>
    private const string CrashPageVariable = "FASTOCR_LAYOUT_HELPER_CRASH_PAGE";

    public static int Run(string[] args, Stream input, Stream output, Stream error)
    {
        WorkerNative.SetErrorMode(0x0001 | 0x0002); // no critical-error or crash dialogs
        // Standard input is read to its end and discarded; the helper takes its work only from
        // args.
        input.CopyTo(Stream.Null);

        var operands = new List<string>(args);
        var imageJob = false;
        // Options are read only while the first remaining operand starts with two dashes;
        // --background is accepted and has no effect here, and any other option ends the run with
        // the usage code.
        while (operands.Count > 0 && operands[0].StartsWith("--", StringComparison.Ordinal))
        {
            var option = operands[0];
            operands.RemoveAt(0);
            switch (option)
            {
                case "--background":
                    break;
                case "--image":
                    imageJob = true;
                    break;
                default:
                    return Fail(error, $"unknown option {option}", ExitUsage);
            }
        }

        // At least the job, manifest, weights and one page are needed.
        if (operands.Count < 4)
        {
            return Fail(error,
                $"usage: FastOCR.exe {Flag} [--background] [--image] <job> <manifest> <weights> <page>...",
                ExitUsage);
        }

        var job = operands[0];
        var manifest = operands[1];
        var weights = operands[2];
        var pages = new List<int>();
        foreach (var operand in operands.Skip(3))
        {
            // NumberStyles.None accepts only plain digits, so signs, spaces and values above
            // int.MaxValue fail; duplicate pages are kept and processed again.
            if (!int.TryParse(operand, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var page))
            {
                return Fail(error, "page list must be non-negative integers", ExitUsage);
            }

            pages.Add(page);
        }

        byte[] manifestBytes;
        string expected;
        try
        {
            manifestBytes = File.ReadAllBytes(manifest);
            using var document = System.Text.Json.JsonDocument.Parse(manifestBytes);
            // A missing key, a non-object root or a non-string value throws from GetProperty or
            // GetString, and a Json null throws here; the filter below maps all of these to the
            // unavailable code.
            expected = document.RootElement.GetProperty("weights_sha256").GetString()
                       ?? throw new System.Text.Json.JsonException("weights_sha256");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                   or System.Text.Json.JsonException or InvalidOperationException
                                   or KeyNotFoundException)
        {
            return Fail(error, "manifest is unreadable", ExitUnavailable);
        }

        if (!File.Exists(weights))
        {
            return Fail(error, "weights are missing", ExitUnavailable);
        }

        string actual;
        try
        {
            using var stream = File.OpenRead(weights);
            // The hash is lowercase hex and is compared ignoring case, so an uppercase hash in the
            // manifest still matches.
            actual = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(stream));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Fail(error, "weights are unreadable", ExitUnavailable);
        }

        if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
        {
            return Fail(error, "weights sha256 differs from the manifest", ExitWeightsMismatch);
        }

        LayoutDetector detector;
        try
        {
            // The detector gets the manifest bytes with intra_threads replaced, and an absolute
            // weights path.
            detector = new LayoutDetector(WithDesktopThreads(manifestBytes), Path.GetFullPath(weights));
        }
        catch (LayoutException ex)
        {
            return Fail(error, $"detector unavailable: {ex.Message}", ExitUnavailable);
        }

        using (detector)
        {
            // The PDF is opened once and shared by every page; a null document fails the whole run
            // before any page line is written.
            var pdf = PdfRasterizer.Open(Path.Combine(job, "result.pdf")).Document;
            if (pdf is null)
            {
                return Fail(error, "result.pdf is unreadable", ExitSourceUnreadable);
            }

            using (pdf)
            {
                // An unset or non-numeric variable gives -1, which no page matches because pages
                // are parsed as non-negative.
                var crashPage = int.TryParse(Environment.GetEnvironmentVariable(CrashPageVariable),
                    out var configured) ? configured : -1;
                foreach (var page in pages)
                {
                    if (page == crashPage)
                    {
                        Environment.Exit(134); // the regression seam: the helper dies without reporting the page
                    }

                    // Any exception from a page becomes an error line carrying its message, and
                    // the loop goes on to the next page.
                    try
                    {
                        ProcessPage(page, pdf, job, imageJob, detector);
                        // SortedDictionary orders the keys, so a line reads as ok then page, or
                        // error then page.
                        Emit(output, new SortedDictionary<string, object> { ["ok"] = true, ["page"] = page });
                    }
                    catch (Exception ex)
                    {
                        Emit(output, new SortedDictionary<string, object> { ["error"] = ex.Message, ["page"] = page });
                    }
                }
            }
        }

        return 0;
    }

    private static void ProcessPage(
        int pageIndex, PdfRasterizer pdf, string job, bool imageJob, LayoutDetector detector)
    {
        // The old regions file is removed first, so a page that fails anywhere below is left with
        // no regions rather than stale ones.
        File.Delete(RecordStore.RegionsPath(job, pageIndex));
        if (pageIndex >= pdf.PageCount)
        {
            throw new PageFailure("page is not in result.pdf");
        }

        var record = RecordStore.Read(job, pageIndex);
        // Image jobs size their frame from the record, so they need a record with a positive size;
        // PDF jobs may run without one and then use rotation 0.
        if (imageJob && (record is null || record.Width <= 0 || record.Height <= 0))
        {
            throw new PageFailure("page record is missing");
        }

        var rotation = record?.Rotation ?? 0;
        var (pageWidth, pageHeight) = PageRender.UprightPoints(pdf.GetPageInfo(pageIndex), rotation);
        var frame = PageRender.FrameFor(pageWidth, pageHeight, imageJob ? (record!.Width, record.Height) : null)
                    ?? throw new PageFailure("frame is unusable");
        var rgb = PageRender.Rgb(pdf, pageIndex, rotation, frame);
        var detection = detector.Detect(rgb, frame.Width, frame.Height);
        // The pixel buffer is cleared as soon as detection has used it.
        Array.Clear(rgb);

        using var layout = System.Text.Json.JsonDocument.Parse(detection);
        if (!layout.RootElement.TryGetProperty("regions", out var regions) ||
            regions.ValueKind != System.Text.Json.JsonValueKind.Array)
        {
            throw new PageFailure("detector returned no regions list");
        }

        RecordStore.EnsureDirectories(job);
        // Frame pixels map to points by page size over frame size: a 612-point-wide page rendered
        // 1224 pixels wide gives 0.5, so pixel 100 becomes point 50.
        var toPoints = pageWidth / frame.Width;
        var toPdfY = pageHeight / frame.Height;
        foreach (var region in regions.EnumerateArray())
        {
            if (!TryCropRegion(region, frame, out var id, out var box))
            {
                continue;
            }

            // Boxes are clamped to the frame before scaling, so a detection that spills past an
            // edge crops only the part inside the frame.
            var pdfBox = new[]                         // frame pixels -> source points
            {
                Math.Max(0.0, box[0]) * toPoints, Math.Max(0.0, box[1]) * toPdfY,
                Math.Min(frame.Width, box[2]) * toPoints, Math.Min(frame.Height, box[3]) * toPdfY,
            };
            // Crops under one point wide or high are skipped.
            if (pdfBox[2] - pdfBox[0] < 1 || pdfBox[3] - pdfBox[1] < 1)
            {
                continue;
            }

            var destination = Path.Combine(RecordStore.AssetsDirectory(job), RecordStore.RegionAssetName(pageIndex, id));
            try
            {
                // Exceptions of other types escape, fail the whole page and leave its regions file
                // unwritten.
                PdfFigures.Render(pdf, pageIndex, pageWidth, pageHeight, pdfBox, destination,
                    CropPixelsPerPoint, rotation);
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException
                                           or UnauthorizedAccessException or OverflowException)
            {
                File.Delete(destination); // only this crop is lost; the rest of the page stays live
            }
        }

        // The regions file holds the detector's raw output and is written only after every crop of
        // the page has been attempted.
        WriteAtomically(RecordStore.RegionsPath(job, pageIndex), detection);
    }

    /// <remarks>
    /// Only picture and formula regions with an integer id and four finite coordinates are cropped.
    /// </remarks>
    private static bool TryCropRegion(
        System.Text.Json.JsonElement region, PageRender.Frame frame, out int id, out double[] box)
    {
        id = 0;
        box = Array.Empty<double>();
        if (region.ValueKind != System.Text.Json.JsonValueKind.Object
            || !region.TryGetProperty("label", out var label) || label.ValueKind != System.Text.Json.JsonValueKind.String
            || label.GetString() is not ("picture" or "formula")
            || !region.TryGetProperty("id", out var ident) || !ident.TryGetInt32(out id)
            || !region.TryGetProperty("box", out var boxElement) || boxElement.ValueKind != System.Text.Json.JsonValueKind.Array
            || boxElement.GetArrayLength() != 4)
        {
            return false;
        }

        // Non-number entries become NaN, so the single finiteness check below rejects them as
        // well.
        box = boxElement.EnumerateArray()
            .Select(value => value.ValueKind == System.Text.Json.JsonValueKind.Number ? value.GetDouble() : double.NaN)
            .ToArray();
        return box.All(double.IsFinite);
    }

    /// <remarks>
    /// Stages beside the destination and renames at the end, so a reader never sees a half file.
    /// </remarks>
    private static void WriteAtomically(string path, byte[] data)
    {
        // The GUID in the temporary name keeps concurrent writers to one path from sharing a
        // temporary file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, data);
            // overwrite lets the move replace an existing file at the destination.
            File.Move(temporary, path, overwrite: true);
        }
        catch
        {
            File.Delete(temporary); // a failed write leaves no temporary behind
            throw;
        }
    }

    /// <remarks>
    /// Flushes every line so the owner sees each page's outcome as soon as it is known.
    /// </remarks>
    private static void Emit(Stream output, SortedDictionary<string, object> line)
    {
        // Each outcome is one compact Json object ended by a newline, so a reader can split the
        // stream by lines.
        output.Write(System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(line) + "\n"));
        output.Flush();
    }

    private static int Fail(Stream error, string message, int code)
    {
        // The message goes to the error stream, and the code becomes Run's return value.
        error.Write(System.Text.Encoding.UTF8.GetBytes(message + "\n"));
        error.Flush();
        return code;
    }

    /// <summary>Sets the manifest's intra_threads to half the machine's cores, between one and four.</summary>
    internal static byte[] WithDesktopThreads(byte[] manifestJson)
    {
        // A manifest whose root is not an object is passed through unchanged.
        if (System.Text.Json.Nodes.JsonNode.Parse(manifestJson) is not System.Text.Json.Nodes.JsonObject root)
        {
            return manifestJson;
        }

        // For example, 16 cores give 8, capped to 4; 2 cores give 1; one core gives 0, raised to
        // 1.
        root["intra_threads"] = Math.Clamp(Environment.ProcessorCount / 2, 1, 4);
        return System.Text.Encoding.UTF8.GetBytes(root.ToJsonString());
    }

    /// <summary>
    /// Per-page failure whose message Run's catch turns into that page's error line.
    /// </summary>
    private sealed class PageFailure : Exception
    {
        public PageFailure(string message) : base(message)
        {
        }
    }
}

/// <summary>One background worker over a job: a page list in, one line per page out.</summary>
public sealed record LayoutWorkerJob(
    string JobDirectory, string Manifest, string Weights, IReadOnlyList<int> Pages, bool ImageJob = false,
    bool Background = false);

/// <summary>How a layout helper run ended, beyond the streamed per-page lines the callback saw.</summary>
public sealed class LayoutWorkerOutcome
{
    /// <summary>
    /// These are set only from within this assembly; other callers can only read them.
    /// </summary>
    public int ExitStatus { get; internal set; }
    public bool WeightsInvalid { get; internal set; }
    public bool Cancelled { get; internal set; }
    public bool TimedOut { get; internal set; }
    public long PeakWorkingSetBytes { get; internal set; }
    public long PeakCommitBytes { get; internal set; }

    public HashSet<int> Finished { get; } = new();
    public Dictionary<int, string> Failed { get; } = new();

    /// <summary>
    /// Success depends only on Finished, so a page counts as done exactly when it is in that set.
    /// </summary>
    public bool Succeeded(int page) => Finished.Contains(page);
}
