using System.Text;
using FastOCR.DocumentExport;
using FastOCR.Pdf;

namespace FastOCR.Processing;

/// <summary>
/// The whole recognition job: opens the PDF or image, keeps the pages that carry usable text,
/// recognises the rest, writes the searchable PDF, the text file and the page records into a
/// job directory, and checks the result.
/// </summary>
public sealed class DocumentProcessor : IDocumentProcessor
{
    /// <summary>The name of the searchable PDF in the job directory.</summary>
    public const string PdfFileName = "result.pdf";

    /// <summary>The name of the UTF-8 text file in the job directory.</summary>
    public const string TextFileName = "result.txt";

    /// <summary>How many characters of the text file the result previews.</summary>
    public const int PreviewLength = 10_000;

    private readonly JobArtifacts artifacts;
    private readonly OcrRecognizer recognize;
    private readonly Func<IReadOnlyCollection<string>> installedTags;

    /// <param name="artifacts">Where job directories go.</param>
    /// <param name="recognize">The recognizer; null for Windows OCR.</param>
    /// <param name="installedTags">The installed recognition languages; null for Windows OCR's.</param>
    public DocumentProcessor(JobArtifacts artifacts, OcrRecognizer? recognize, Func<IReadOnlyCollection<string>>? installedTags)
    {
        this.artifacts = artifacts;
        this.recognize = recognize ?? WindowsOcr.RecognizeAsync;
        this.installedTags = installedTags ?? WindowsOcr.InstalledLanguageTags;
    }

    public Task<ProcessingResult> ProcessAsync(ProcessingRequest request,
        IProgress<ProcessingProgress> progress, CancellationToken cancellationToken) =>
        Task.Run(() => RunAsync(request, progress, cancellationToken), cancellationToken);

    private async Task<ProcessingResult> RunAsync(ProcessingRequest request,
        IProgress<ProcessingProgress> progress, CancellationToken cancellationToken)
    {
        progress.Report(new(ProcessingStep.Opening, 0, 0, 0));
        var tags = installedTags();
        if (!tags.Contains(request.EngineTag, StringComparer.OrdinalIgnoreCase))
            throw new ProcessingException(ProcessingErrorKind.LanguagePackMissing, null, request.EngineTag);
        bool isPdf = DocumentInput.IsPdf(request.SourcePath);
        cancellationToken.ThrowIfCancellationRequested();

        var job = new Job(request, progress, cancellationToken, artifacts.Create(), tags);
        try
        {
            return isPdf ? await ProcessPdfAsync(job) : await ProcessImageAsync(job);
        }
        catch (Exception error)
        {
            artifacts.Remove(job.Directory);
            if (error is OperationCanceledException or ProcessingException)
                throw;
            throw Classify(error, null);
        }
    }

    private async Task<ProcessingResult> ProcessPdfAsync(Job job)
    {
        var request = job.Request;
        var opened = PdfRasterizer.Open(request.SourcePath, request.Password);
        if (opened.Document is not { } pdf)
        {
            throw new ProcessingException(opened.Status switch
            {
                PdfOpenStatus.NeedsPassword => ProcessingErrorKind.PasswordRequired,
                PdfOpenStatus.WrongPassword => ProcessingErrorKind.InvalidPassword,
                PdfOpenStatus.NoPages => ProcessingErrorKind.EmptyDocument,
                _ => ProcessingErrorKind.MalformedPdf,
            });
        }

        var layers = new List<TextLayer>();
        var stored = new List<int>();
        int total;
        using (pdf)
        using (var inspector = PdfTextInspector.Open(request.SourcePath, request.Password))
        {
            total = pdf.PageCount;
            job.Texts = new string[total];
            for (int index = 0; index < total; index++)
            {
                job.CancellationToken.ThrowIfCancellationRequested();
                job.Progress.Report(new(ProcessingStep.ReadingPage, index + 1, total, index));
                try
                {
                    var inspection = inspector.Inspect(index);
                    if (inspection.IsUsable)
                    {
                        // The page's own text stays: it is listed and not recognised again.
                        stored.Add(index);
                        job.Texts[index] = inspection.Text;
                        continue;
                    }
                    var page = pdf.RenderPage(index);
                    var bitmap = new PageBitmap(page.Pixels, page.Width, page.Height, page.Stride, page.Info);
                    layers.Add(await RecognizePageAsync(job, index, bitmap));
                }
                catch (Exception error) when (error is not (OperationCanceledException or ProcessingException))
                {
                    throw Classify(error, index);
                }
            }
        }

        job.Progress.Report(new(ProcessingStep.WritingPdf, 0, total, total));
        var pdfPath = Path.Combine(job.Directory, PdfFileName);
        // With every page keeping its own text there is nothing to add: the source is the result.
        bool unchanged = layers.Count == 0;
        if (unchanged)
            File.Copy(request.SourcePath, pdfPath);
        else
            SearchablePdfWriter.WritePdf(request.SourcePath, request.Password, layers, pdfPath);
        return await FinishAsync(job, pdfPath, true, total, stored, unchanged);
    }

    private async Task<ProcessingResult> ProcessImageAsync(Job job)
    {
        var bitmap = await DocumentInput.LoadImageAsync(job.Request.SourcePath, job.CancellationToken);
        job.Texts = new string[1];
        job.Progress.Report(new(ProcessingStep.ReadingPage, 1, 1, 0));
        TextLayer layer;
        try { layer = await RecognizePageAsync(job, 0, bitmap); }
        catch (Exception error) when (error is not (OperationCanceledException or ProcessingException))
        {
            throw Classify(error, 0);
        }

        job.Progress.Report(new(ProcessingStep.WritingPdf, 0, 1, 1));
        var pdfPath = Path.Combine(job.Directory, PdfFileName);
        SearchablePdfWriter.WriteImage(bitmap, layer, pdfPath);
        return await FinishAsync(job, pdfPath, false, 1, [], false);
    }

    /// <summary>
    /// Recognises one page: the ink tiles, the reading, a retry in other turns when it reads
    /// badly, the upright text, its verdict and its page record.
    /// </summary>
    private async Task<TextLayer> RecognizePageAsync(Job job, int index, PageBitmap bitmap)
    {
        var tag = job.Request.EngineTag;
        var ct = job.CancellationToken;
        int inkTiles = InkTiles.Count(bitmap.Pixels, bitmap.Width, bitmap.Height, bitmap.Stride);
        var read = await recognize(tag, bitmap.Width, bitmap.Height, bitmap.Stride, bitmap.Pixels, ct);
        var upright = Upright(read, tag);
        var analysis = BadResultRules.Analyse(upright.Text, tag, inkTiles);
        int rotation = 0;
        if (analysis.IsFlagged)
        {
            var retry = await RotationRetry.RunAsync(recognize, tag, bitmap, read, ct);
            if (retry.Rotation != 0)
            {
                // A turned reading is kept only when it no longer reads badly; else the page
                // stays as read, and the language probes see it upright.
                var turned = Upright(retry.Page, tag);
                var turnedAnalysis = BadResultRules.Analyse(turned.Text, tag, inkTiles);
                if (!turnedAnalysis.IsFlagged)
                    (rotation, upright, analysis) = (retry.Rotation, turned, turnedAnalysis);
            }
        }

        var verdict = PageVerdict.From(analysis);
        var kind = verdict is PageVerdict.FlaggedVerdict flagged ? flagged.Kind : (FlagKind?)null;
        job.Pages.Add(new CountedPage(index, kind, rotation));
        // The first flagged page is kept, as read, for the language probes.
        if (kind is not null && job.Probe is null)
        {
            var (pixels, width, height) = rotation == 0
                ? (bitmap.Pixels, bitmap.Width, bitmap.Height)
                : RotationRetry.Rotate(bitmap.Pixels, bitmap.Width, bitmap.Height, bitmap.Stride, rotation);
            job.Probe = (new PageBitmap(pixels, width, height, rotation == 0 ? bitmap.Stride : width * 4, null), inkTiles);
        }
        OcrPageRecords.TryWrite(job.Directory, index, upright, bitmap, rotation, null, ct);
        job.Texts![index] = upright.Text;
        return new TextLayer(upright, rotation, bitmap.Width, bitmap.Height, bitmap.Info);
    }

    /// <summary>
    /// The page as read, with each line's words in reading order: Windows reports every line
    /// left to right, so lines with right-to-left words are put in order by
    /// <see cref="BidiWordOrder"/>.
    /// </summary>
    private static PageText Upright(OcrPageResult page, string tag)
    {
        bool packIsRightToLeft = IsRightToLeftPack(tag);
        var lines = new List<TextLine>(page.Lines.Count);
        foreach (var line in page.Lines)
        {
            var (order, rightToLeft) = BidiWordOrder.Reorder(line.Words.Select(word => word.Text).ToList(), packIsRightToLeft);
            var words = order.Select(i => line.Words[i]).ToList();
            lines.Add(new TextLine(words, string.Join(' ', words.Select(word => word.Text)), rightToLeft));
        }
        return new PageText(page.PixelWidth, page.PixelHeight, lines);
    }

    private static bool IsRightToLeftPack(string tag) =>
        tag.Split('-')[0].ToLowerInvariant() is "ar" or "he" or "fa" or "ur" or "ps" or "yi";

    /// <summary>Writes the text file, builds the notice and the preview, and hands the result on.</summary>
    private async Task<ProcessingResult> FinishAsync(Job job, string pdfPath, bool sourceIsPdf, int pageCount,
        IReadOnlyList<int> stored, bool unchanged)
    {
        var textPath = Path.Combine(job.Directory, TextFileName);
        var text = string.Join("\n\n", job.Texts!);
        File.WriteAllText(textPath, text, new UTF8Encoding(false));

        job.Progress.Report(new(ProcessingStep.Checking, 0, pageCount, pageCount));
        var notice = await NoticeAsync(job, stored.Count);
        int length = Math.Min(text.Length, PreviewLength);
        // A cut is never made inside a surrogate pair.
        if (length < text.Length && char.IsHighSurrogate(text[length - 1]))
            length--;
        return new ProcessingResult(job.Directory, pdfPath, textPath, job.Request.SourcePath, sourceIsPdf, pageCount,
            stored, unchanged, !string.IsNullOrWhiteSpace(text), text[..length], length < text.Length, notice);
    }

    /// <summary>
    /// The notice for flagged pages (1-based), with the language the probes suggest when it is
    /// not the one used. Every recognised page flagged and no page with its own text reads as
    /// the wrong language for the document.
    /// </summary>
    private async Task<ResultNotice?> NoticeAsync(Job job, int storedPages)
    {
        var flagged = job.Pages.Where(page => page.Kind is not null).Select(page => page.Index + 1).ToList();
        if (flagged.Count == 0)
            return null;
        var kind = flagged.Count == job.Pages.Count && storedPages == 0
            ? NoticeKind.EveryPageBadAndNoNativeText
            : NoticeKind.GarbagePage;
        var (probe, inkTiles) = job.Probe!.Value;
        var suggestion = await LanguageSuggestion.SuggestAsync(job.InstalledTags, probe.Pixels, probe.Width,
            probe.Height, probe.Stride, inkTiles, recognize, job.CancellationToken);
        var key = suggestion?.RecognizerTag;
        return new ResultNotice(kind, flagged,
            key is not null && !string.Equals(key, job.Request.EngineTag, StringComparison.OrdinalIgnoreCase) ? key : null);
    }

    /// <summary>An unexpected failure as the kind the view shows; <paramref name="page"/> is zero-based.</summary>
    private static ProcessingException Classify(Exception error, int? page) => error switch
    {
        PdfProcessingException pdf => new ProcessingException(pdf.Failure switch
        {
            PdfFailure.NeedsPassword => ProcessingErrorKind.PasswordRequired,
            PdfFailure.WrongPassword => ProcessingErrorKind.InvalidPassword,
            PdfFailure.CannotBeOpened => ProcessingErrorKind.MalformedPdf,
            PdfFailure.NoPages => ProcessingErrorKind.EmptyDocument,
            PdfFailure.DigitalSignature => ProcessingErrorKind.SignedPdf,
            PdfFailure.RestrictedByOwner => ProcessingErrorKind.RestrictedPdf,
            PdfFailure.UnsupportedImage => ProcessingErrorKind.UnsupportedImage,
            PdfFailure.PageFailure => ProcessingErrorKind.PageFailed,
            _ => ProcessingErrorKind.OutputFailed,
        }, pdf.PageIndex ?? page, pdf.Message, pdf),
        OverflowException or OutOfMemoryException => new ProcessingException(ProcessingErrorKind.TooLarge, page, error.GetType().Name, error),
        _ when page is not null => new ProcessingException(ProcessingErrorKind.PageFailed, page, error.GetType().Name, error),
        _ => new ProcessingException(ProcessingErrorKind.OutputFailed, null, error.GetType().Name, error),
    };

    /// <summary>One run's request, sinks, directory and what its pages left.</summary>
    private sealed class Job(ProcessingRequest request, IProgress<ProcessingProgress> progress,
        CancellationToken cancellationToken, string directory, IReadOnlyCollection<string> installedTags)
    {
        public ProcessingRequest Request { get; } = request;
        public IProgress<ProcessingProgress> Progress { get; } = progress;
        public CancellationToken CancellationToken { get; } = cancellationToken;
        public string Directory { get; } = directory;
        public IReadOnlyCollection<string> InstalledTags { get; } = installedTags;
        public string[]? Texts { get; set; }
        public List<CountedPage> Pages { get; } = [];
        public (PageBitmap Bitmap, int InkTiles)? Probe { get; set; }
    }
}
