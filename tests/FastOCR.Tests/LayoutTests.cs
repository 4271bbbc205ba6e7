/*
 * Exercises the layout path from a recognised page to an exported document. A test page is written
 * as PDF, rendered, saved as PNG and recognised into a job. The layout worker reads that job, a
 * model manifest and the weights, and writes a regions file for each page. The export builder then
 * turns the regions into a heading and an embedded picture. The worker runs in-process with memory
 * streams, except in the client test, where a shell script plays the worker process.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FastOCR.DocumentExport;
using FastOCR.Layout;
using FastOCR.Pdf;
using FastOCR.Processing;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace FastOCR.Tests;

public sealed class LayoutTests : IDisposable
{
    /// <summary>
    /// A new directory for each test instance, removed by Dispose. It holds the scan, the model
    /// files and the jobs root.
    /// </summary>
    private readonly string directory = Directory.CreateTempSubdirectory("fastocr-layout-").FullName;
    /// <summary>
    /// Random bytes give each test its own manifest hash, which any other content fails.
    /// </summary>
    private readonly byte[] weights = RandomNumberGenerator.GetBytes(1000);

    public void Dispose() => Directory.Delete(directory, recursive: true);

    [Fact]
    public void WorkerWritesEachPagesRegionsWithTheManifestHash()
    {
        var result = Job(new TestPdf.Page([new("First page", 72, 100)], 612, 200));
        var (manifest, weightsPath, sha) = Model(weights);
        var output = new MemoryStream();
        var error = new MemoryStream();

        // The arguments are the image flag, the job directory, the manifest, the weights and the
        // page indices 0 and 1. The worker writes one JSON line per page to output and keeps error
        // empty.
        var code = LayoutWorker.Run(["--image", result.JobDirectory, manifest, weightsPath, "0", "1"],
            new MemoryStream("ignored"u8.ToArray()), output, error);

        Assert.Equal("", Encoding.UTF8.GetString(error.ToArray()));
        Assert.Equal(0, code);
        // Page 1 is not in the one-page result: it fails on its own line, and the run goes on.
        Assert.Equal("{\"ok\":true,\"page\":0}\n{\"error\":\"page is not in result.pdf\",\"page\":1}\n",
            Encoding.UTF8.GetString(output.ToArray()));
        // The regions file records its schema and the manifest's weights hash, which ties it to
        // the model that produced it.
        using var regions = JsonDocument.Parse(File.ReadAllBytes(RecordStore.RegionsPath(result.JobDirectory, 0)));
        Assert.Equal("regions/1", regions.RootElement.GetProperty("schema").GetString());
        Assert.Equal(sha, regions.RootElement.GetProperty("model_sha256").GetString());
    }

    [Fact]
    public void WrongWeightsEndTheWorkerWithExitThree()
    {
        var result = Job(new TestPdf.Page([new("A page", 72, 100)], 612, 200));
        var (manifest, _, _) = Model(weights);
        var other = Path.Combine(directory, "other.onnx");
        // The same 1000-byte size as the weights the manifest names, so only the content and its
        // hash differ.
        File.WriteAllBytes(other, new byte[1000]);
        var output = new MemoryStream();

        // The hash check must end the run before any page line or regions file is written, as the
        // asserts below require.
        var code = LayoutWorker.Run([result.JobDirectory, manifest, other, "0"], new MemoryStream(), output, new MemoryStream());

        Assert.Equal(LayoutWorker.ExitWeightsMismatch, code);
        Assert.Equal(0, output.Length);
        Assert.False(File.Exists(RecordStore.RegionsPath(result.JobDirectory, 0)));
    }

    [Theory]
    [InlineData("echo 'weights sha256 differs' >&2; exit 3", null, "weights sha256 differs", true)]
    [InlineData("exec sleep 30", 500, "timed out", false)]
    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public void ClientFailsThePagesTheWorkerNeverReported(string rest, int? timeoutMs, string reason, bool weightsInvalid)
    {
        // The worker process: drains its input, answers page 0, then ends as the case says.
        var worker = Path.Combine(directory, "worker.sh");
        // The first case writes to stderr and exits 3, and the second sleeps well past the 500 ms
        // timeout. In both cases page 1 never gets a line.
        File.WriteAllText(worker, "#!/bin/sh\ncat >/dev/null\necho '{\"ok\":true,\"page\":0}'\n" + rest + "\n");
        // The script needs the execute bit to be started as a process.
        File.SetUnixFileMode(worker, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var progress = new List<(int, int)>();

        // Progress is reported once, as (1, 2), after the line for page 0. The client fails page 1
        // with the stderr text or a timeout reason, and sets WeightsInvalid only in the exit-3
        // case.
        var outcome = new LayoutWorkerClient(worker).Run(new LayoutWorkerJob(directory, "heron.json", "model.onnx", [0, 1]),
            timeoutMs is { } ms ? TimeSpan.FromMilliseconds(ms) : null, (done, total) => progress.Add((done, total)));

        Assert.True(outcome.Succeeded(0));
        Assert.Equal(reason, outcome.Failed[1]);
        Assert.Equal(weightsInvalid, outcome.WeightsInvalid);
        Assert.Equal([(1, 2)], progress);
    }

    [Theory]
    [InlineData(ExportFormat.Word, "result.docx")]
    [InlineData(ExportFormat.Markdown, "result-markdown.zip")]
    public void RegionsMakeATitleHeadingAndAPicture(ExportFormat format, string file)
    {
        var result = Job(new TestPdf.Page([new("Annual Report", 72, 250, 28), new("Plain body text follows here", 72, 150, 12)], 612, 300));
        var (manifest, weightsPath, sha) = Model(weights);
        var job = result.JobDirectory;
        var record = RecordStore.Read(job, 0)!;
        var title = record.Lines.First(line => line.Words.Any(word => word.Text == "Annual")).Words.Select(word => word.Box).ToList();
        // Word boxes are read as [x0, y0, x1, y1]. The title region is their union grown by 5
        // units on every side, so that both title words fall inside it.
        var titleBox = new[] { title.Min(b => b[0]) - 5, title.Min(b => b[1]) - 5, title.Max(b => b[2]) + 5, title.Max(b => b[3]) + 5 };
        // The picture box spans 10–50% of the width and 60–90% of the height, taken from the
        // record's page size.
        var pictureBox = new[] { 0.1 * record.Width, 0.6 * record.Height, 0.5 * record.Width, 0.9 * record.Height };
        // The regions file is written directly with the manifest's hash and schema, in the same
        // form the worker writes.
        File.WriteAllText(RecordStore.RegionsPath(job, 0), JsonSerializer.Serialize(new
        {
            schema = "regions/1", model_sha256 = sha,
            regions = new object[] { new { id = 0, label = "title", box = titleBox }, new { id = 1, label = "picture", box = pictureBox } },
        }));
        // The image is saved under the asset name for page 0, region 1, which is the picture
        // region. The Markdown export expects it as assets/page-00001-region-1.png, so the page
        // number in the name is one-based.
        using (var image = new Image<Rgb24>(40, 30, new Rgb24(200, 30, 30)))
            image.SaveAsPng(Path.Combine(RecordStore.AssetsDirectory(job), RecordStore.RegionAssetName(0, 1)));
        var builder = new DocumentExportBuilder
        {
            Language = "en-US",
            Layout = LayoutExportSupport.Create(LayoutWorkerClient.ForThisApp(), manifest, weightsPath),
        };

        var outcome = builder.Build(format, result);

        // The output lands in the job directory under the file name for the format.
        Assert.Equal(Path.Combine(job, file), outcome.Path);
        Assert.True(outcome.LayoutApplied);
        Assert.True(outcome.HasPictures);
        using var archive = ZipFile.OpenRead(outcome.Path);
        if (format == ExportFormat.Word)
        {
            var body = Read(archive, "word/document.xml");
            Assert.Contains("<w:pStyle w:val=\"Heading1\"/>", body);
            Assert.Contains(archive.Entries, entry => entry.FullName.StartsWith("word/media/", StringComparison.Ordinal));
        }
        else
        {
            var markdown = Read(archive, "document.md");
            Assert.Contains("# Annual Report\n", markdown);
            // Page index 0 appears as page 1 in both the alt text and the asset path.
            Assert.Contains("![Picture on page 1](assets/page-00001-region-1.png)", markdown);
            Assert.NotNull(archive.GetEntry("assets/page-00001-region-1.png"));
        }
    }

    [Fact]
    public void BundledManifestIsEmbeddedAndBesideTheProgram()
    {
        // Live options with layout enabled carry the manifest built into the program, and its
        // weights URL must use https.
        var embedded = ModelStoreOptions.Live(enabled: true).Manifest;

        Assert.Equal("https", embedded.WeightsUrl.Scheme);
        // The state worked out from the embedded hash must equal the state of the manifest file
        // beside the program, so the two copies have to agree.
        Assert.Equal(LayoutExportSupport.StateFor(embedded.WeightsSha256), LayoutExportSupport.BundledManifestState());
    }

    private static string Read(ZipArchive archive, string name)
    {
        using var reader = new StreamReader(archive.GetEntry(name)!.Open());
        return reader.ReadToEnd();
    }

    /// <summary>The manifest beside the weights, as the program keeps them: paths and hash.</summary>
    private (string Manifest, string Weights, string Sha) Model(byte[] bytes)
    {
        // Lowercase hex is the form written to both the manifest and the regions files.
        var sha = Convert.ToHexStringLower(SHA256.HashData(bytes));
        var weightsPath = Path.Combine(directory, "model.onnx");
        File.WriteAllBytes(weightsPath, bytes);
        var manifest = Path.Combine(directory, "heron.json");
        File.WriteAllText(manifest, JsonSerializer.Serialize(new
        {
            id = "heron", weights_sha256 = sha, weights_bytes = bytes.Length, weights_url = "https://example.org/model.onnx",
        }));
        return (manifest, weightsPath, sha);
    }

    /// <summary>A scan of the page (rendered by PDFium, saved as PNG) recognised by the
    /// DocumentProcessor into a job under a temporary root.</summary>
    private ProcessingResult Job(TestPdf.Page page)
    {
        var png = Path.Combine(directory, "scan.png");
        // The PDF page is rendered to BGRA pixels and saved as PNG, so the processor receives an
        // image file rather than the PDF.
        using (var pdf = PdfRasterizer.Open(TestPdf.Write(directory, "scan.pdf", page)).Document!)
        {
            var rendered = pdf.RenderPage(0);
            using var image = Image.LoadPixelData<Bgra32>(rendered.Pixels, rendered.Width, rendered.Height);
            image.SaveAsPng(png);
        }

        var processor = new DocumentProcessor(new JobArtifacts(Path.Combine(directory, "jobs")), null, null);
        // Blocks on the async call because the tests are synchronous.
        return processor.ProcessAsync(new ProcessingRequest(png, "en-US"), new Progress<ProcessingProgress>(), default)
            .GetAwaiter().GetResult();
    }
}
