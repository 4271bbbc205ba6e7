/*
 * Builds a Word or Markdown export for a processing job and reuses a finished artifact when its
 * `.layout` sidecar still matches the current layout state. `Build` first checks the cache. When
 * layout support is set, it tries a composed export from per-page region files. Failing that, it
 * runs a plain pass and then, if that pass fails verification, a fallback pass. Page records come
 * from a shared `PageSource`, which reads stored records or rebuilds them from the PDF's native
 * text and caches them back to the job directory. Every artifact is written to a temporary file,
 * then moved into place only after the old candidates and their sidecars are removed, and its
 * sidecar is written last.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using FastOCR.Layout;
using FastOCR.Pdf;
using FastOCR.Processing;

namespace FastOCR.DocumentExport;

public sealed partial class DocumentExportBuilder
{
    /// <summary>
    /// Used when opening the job's PDF, both for native records and for the saved-text inspector.
    /// </summary>
    public string? Password { get; init; }
    /// <summary>
    /// Passed to the Word writers only; Markdown output does not use it.
    /// </summary>
    public string Language { get; init; }
    /// <summary>
    /// When null, `Build` skips the composed path entirely and the cache is compared against the
    /// state "none".
    /// </summary>
    public LayoutExportSupport? Layout { get; init; }
    /// <summary>
    /// A second state that a cached artifact may carry, but only if its sidecar marks it as applied
    /// (composed).
    /// </summary>
    public string? LayoutManifestState { get; init; }

    /// <summary>
    /// The page-record hooks below may be set to null through `init`; each use checks for null and
    /// then skips that step.
    /// </summary>
    public NativeRecordBuilder NativeRecord { get; init; } = NativeTextAdapter.Record;
    public NativeRecordBuilder PdfiumRecord { get; init; } = NativeTextAdapter.PdfiumRecord;
    public TablesDetector TablesDetector { get; init; } = PageRecordTables.DetectNative;
    public FigureExtractor FigureExtractor { get; init; } = PdfFigures.Extract;

    /// <summary>
    /// Order matters: for Markdown, the zip is checked before the plain file, and the first
    /// existing candidate alone decides the cache result.
    /// </summary>
    private static (string File, bool HasPictures)[] Candidates(ExportFormat format) =>
        format == ExportFormat.Word
            ? [("result.docx", false)]
            : [("result-markdown.zip", true), ("result.md", false)];

    /// <summary>
    /// The sidecar holds "&lt;state&gt; applied" or "&lt;state&gt; plain", as written by
    /// `WriteState`.
    /// </summary>
    private static string Sidecar(string path) => path + ".layout";

    /// <summary>
    /// Returns the first existing candidate whose stored state equals `layoutState`, or equals
    /// `manifestState` when the sidecar marks it composed. A mismatch on that first existing file
    /// returns null at once, without trying the next candidate. For example, with `layoutState`
    /// "X", a sidecar reading "none plain" forces a rebuild.
    /// </summary>
    public static (string Path, bool HasPictures, bool Composed)? CachedPath(
        ExportFormat format,
        string job,
        string layoutState = "none",
        string? manifestState = null)
    {
        foreach (var (file, hasPictures) in Candidates(format))
        {
            var path = Path.Combine(job, file);
            if (!File.Exists(path))
            {
                continue;
            }

            var (state, composed) = StoredState(path);
            if (state != layoutState && (!composed || state != manifestState))
            {
                return null;
            }

            return (path, hasPictures, composed);
        }

        return null;
    }

    public (string Path, bool HasPictures, bool Composed)? CachedExport(ExportFormat format, string job) =>
        CachedPath(format, job, Layout?.State ?? "none", LayoutManifestState);

    /// <summary>
    /// Best-effort: an I/O or permission error leaves the artifact without a fresh sidecar, and no
    /// error is reported.
    /// </summary>
    private static void WriteState(string state, bool applied, string path)
    {
        try
        {
            File.WriteAllText(Sidecar(path), state + " " + (applied ? "applied" : "plain"));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Clears every candidate for the format, so a stale zip cannot shadow a newly written
    /// `result.md` in `CachedPath`.
    /// </summary>
    private static void RemoveCached(ExportFormat format, string job)
    {
        foreach (var (file, _) in Candidates(format))
        {
            var path = Path.Combine(job, file);
            // The sidecar goes first, and its removal is checked, so an old state line can never
            // end up describing the artifact moved in next.
            try { File.Delete(Sidecar(path)); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            if (File.Exists(Sidecar(path)))
            {
                throw new DocumentExportException(
                    DocumentExportErrorKind.ArtifactUnavailable, 0, "");
            }

            // A failed artifact delete is not reported here; the later `File.Move` with
            // `overwrite: false` then fails and is reported as `ArtifactUnavailable`.
            try { File.Delete(path); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
    }

    public ExportOutcome Build(
        ExportFormat format,
        ProcessingResult result,
        CancellationToken cancellationToken = default,
        IProgress<ExportProgress>? progress = null)
    {
        // A cache hit returns without opening the PDF or reading any record, and it reports
        // `UsedFallback` as false.
        if (CachedExport(format, result.JobDirectory) is var (cached, hasPictures, applied))
        {
            return new ExportOutcome(cached, format, hasPictures, false, "", applied);
        }

        // One source serves the layout attempt and both passes, so the PDF and inspector are
        // opened at most once and disposed together.
        using var source = new PageSource(result, this, cancellationToken);
        {
            var records = new List<PageRecord>();
            var plainState = "none";
            if (Layout is { } support)
            {
                // On success this returns the composed outcome; otherwise it may leave records
                // loaded and sets the sidecar state for the plain passes.
                if (BuildWithLayout(support, format, result, source, records, cancellationToken,
                        progress, out plainState) is { } composed)
                {
                    return composed;
                }
            }

            // Records are reused only when the layout attempt loaded every page; a partial or
            // empty list makes the passes read pages through the source again.
            var preloaded = records.Count == result.PageCount ? records : null;
            // First rung: the normal per-page layout. A verification failure comes back as text in
            // `Failure`, not as an exception.
            var rung1 = RunPass(format, result, source, preloaded, false, plainState, cancellationToken, progress);
            if (rung1.Failure.Length == 0)
            {
                return new ExportOutcome(
                    rung1.Path, format, rung1.HasPictures, UsedFallback: false, "", LayoutApplied: false);
            }

            // Second rung: the fallback layout, with the first rung's reason kept as the
            // `FallbackReason` of a successful outcome.
            var rung2 = RunPass(format, result, source, preloaded, true, plainState, cancellationToken, progress);
            if (rung2.Failure.Length > 0)
            {
                throw new DocumentExportException(
                    DocumentExportErrorKind.VerificationFailed, 0, rung2.Failure);
            }

            return new ExportOutcome(
                rung2.Path, format, rung2.HasPictures, UsedFallback: true, FallbackReason: rung1.Failure,
                LayoutApplied: false);
        }
    }

    /// <summary>
    /// Returns null whenever layout cannot be applied, so the caller falls back to the plain
    /// passes. The caller's `records` list is filled for every page once the region stage is
    /// reached. `plainState` becomes the layout state only if every page has regions.
    /// </summary>
    private ExportOutcome? BuildWithLayout(
        LayoutExportSupport layout,
        ExportFormat format,
        ProcessingResult result,
        PageSource source,
        List<PageRecord> records,
        CancellationToken cancellationToken,
        IProgress<ExportProgress>? progress,
        out string plainState)
    {
        plainState = "none";
        var job = result.JobDirectory;
        var count = result.PageCount;

        // Failing to create the job directories drops layout silently, before any worker runs.
        try { RecordStore.EnsureDirectories(job); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        // Only pages without a regions file are sent to the worker; pages that already have
        // regions are not detected again.
        var missing = layout.MissingRegions(job, count);
        if (missing.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new ExportProgress(0, missing.Count, ExportStage.Detecting));
            LayoutWorkerOutcome worker;
            // The registration cancels the worker process when the token fires, and disposing it
            // after `Run` stops later cancellations from reaching the worker.
            using (cancellationToken.Register(layout.Worker.Cancel))
            {
                worker = layout.Worker.Run(
                    new LayoutWorkerJob(job, layout.Manifest, layout.Weights, missing, !result.SourceIsPdf),
                    layout.WorkerTimeout,
                    (done, total) => progress?.Report(new ExportProgress(done, total, ExportStage.Detecting)));
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Only marks the weights invalid; this export still continues with whatever region
            // files now exist.
            if (worker.WeightsInvalid)
            {
                layout.InvalidateWeights();
            }
        }

        var pages = new List<PageLayout>();
        var regions = new List<byte[]?>();
        // Loads every record even for pages without regions, because the composed writers need all
        // pages and the plain passes can reuse the list.
        for (var index = 0; index < count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var record = source.Record(index);
            records.Add(record);
            pages.Add(ExportLayout.Layout(record));
            regions.Add(ReadRegions(RecordStore.RegionsPath(job, index)));
            progress?.Report(new ExportProgress(index + 1, count, ExportStage.Writing));
        }

        cancellationToken.ThrowIfCancellationRequested();
        // No regions at all means there is nothing to compose.
        if (regions.All(page => page == null))
        {
            return null;
        }

        // A plain export written after partial detection is stamped "none", so a later run with
        // layout enabled will not reuse it and will try layout again.
        plainState = regions.All(page => page != null) ? layout.State : "none";

        var composedPages = new ComposedPage?[count];
        try
        {
            // The document may cover only some pages; `Indexes` maps each composed entry back to
            // its page number.
            var document = LayoutPageInput.Document(records, pages, regions);
            if (document.Indexes.Count > 0)
            {
                var returned = ComposedLayout.Decode(
                    LayoutNative.Compose(document.Json), document.Pages);
                // The decoded list is read position by position, matching `document.Indexes`. For
                // example, Indexes [0, 2] puts returned[1] on page 2, and page 1 stays null.
                for (var index = 0; index < document.Indexes.Count; index++)
                {
                    composedPages[document.Indexes[index]] = returned[index];
                }
            }
        }
        catch (Exception error) when (error is LayoutException or ComposedDecodeException)
        {
            Trace.TraceWarning("FastOCR layout: compose failed, exporting without layout: " + error.Message);
            return null;
        }

        for (var index = 0; index < count; index++)
        {
            // A page with no regions file never keeps a composed result, whatever the native
            // composer returned for it.
            if (regions[index] == null)
            {
                composedPages[index] = null;
            }
        }

        if (composedPages.All(page => page == null))
        {
            return null;
        }

        var temporary = Path.Combine(job, $".export-{Guid.NewGuid():N}.tmp");
        try
        {
            var exportDirectory = RecordStore.ExportDirectory(job);
            ComposedOutcome write;
            try
            {
                // Any writer failure except cancellation drops layout; cancellation propagates to
                // the caller.
                write = format == ExportFormat.Word
                    ? ComposedExport.Docx(records, pages, composedPages, exportDirectory, Language, temporary)
                    : ComposedExport.Markdown(records, pages, composedPages, exportDirectory, temporary);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                Trace.TraceWarning("FastOCR layout: writing failed, exporting without layout: " + error.Message);
                return null;
            }

            cancellationToken.ThrowIfCancellationRequested();
            // For Markdown, the file name follows whether the composed writer produced pictures.
            var file = format == ExportFormat.Word
                ? "result.docx"
                : write.HasPictures ? "result-markdown.zip" : "result.md";
            var destination = Path.Combine(job, file);
            RemoveCached(format, job);
            // `RemoveCached` has to run first: `overwrite: false` fails if any old artifact is
            // still there.
            try { File.Move(temporary, destination, overwrite: false); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                throw new DocumentExportException(
                    DocumentExportErrorKind.ArtifactUnavailable, 0, "");
            }

            // Counted as applied only if the composed rung was used and at least one page was
            // actually composed; the sidecar records this.
            var composed = write.Rung == ExportRung.Composed && write.ComposedPages > 0;
            WriteState(plainState, composed, destination);
            // The writer's own fallback rung is reported as `UsedFallback` together with its
            // failure text.
            var tightened = write.Rung == ExportRung.Fallback;
            return new ExportOutcome(
                destination, format, write.HasPictures, tightened,
                tightened ? write.Failure : "", composed);
        }
        finally
        {
            // After a successful move the temporary path no longer exists, and deleting a missing
            // file does not throw, so this cleanup is harmless on success.
            try { File.Delete(temporary); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// A missing or unreadable regions file both count as "no regions" for that page.
    /// </summary>
    private static byte[]? ReadRegions(string path)
    {
        try
        {
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes all pages into one artifact with either the normal or the fallback layout, then
    /// verifies it against the writer's reference text. Verification failure returns a `Pass` with
    /// a reason and leaves existing artifacts untouched. Write errors raise `ArtifactUnavailable`.
    /// </summary>
    private Pass RunPass(
        ExportFormat format,
        ProcessingResult result,
        PageSource source,
        List<PageRecord>? preloaded,
        bool fallback,
        string state,
        CancellationToken cancellationToken,
        IProgress<ExportProgress>? progress)
    {
        var job = result.JobDirectory;
        var temporary = Path.Combine(job, $".export-{Guid.NewGuid():N}.tmp");
        var completed = false;
        try
        {
            // Both writers are created, but only the one matching `format` receives pages.
            var docx = new DocxWriter(Language);
            var markdown = new MarkdownWriter();
            for (var index = 0; index < result.PageCount; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Uses the preloaded record when the list was supplied, and otherwise reads or
                // rebuilds the page through the source.
                var record = preloaded?[index] ?? source.Record(index);
                var layout = fallback ? ExportLayout.Fallback(record) : ExportLayout.Layout(record);
                if (format == ExportFormat.Word)
                {
                    docx.Append(record, layout);
                }
                else
                {
                    markdown.Append(record, layout);
                }

                progress?.Report(new ExportProgress(index + 1, result.PageCount, ExportStage.Writing));
            }

            cancellationToken.ThrowIfCancellationRequested();
            var exportDirectory = RecordStore.ExportDirectory(job);
            string destination;
            bool pictures;
            GuardResult verified;
            try
            {
                if (format == ExportFormat.Word)
                {
                    // Figure bytes are read from the export directory at write time, using each
                    // figure's relative asset path.
                    docx.Write(temporary, figure => File.ReadAllBytes(Path.Combine(exportDirectory, figure.Asset)));
                    destination = Path.Combine(job, "result.docx");
                    pictures = docx.PictureCount > 0;
                    verified = ExportGuard.CheckDocx(temporary, docx.Reference.Text);
                }
                else if (markdown.Pictures.Count == 0)
                {
                    // Markdown without pictures is written as UTF-8 without a byte-order mark.
                    File.WriteAllBytes(temporary, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(markdown.Markdown));
                    destination = Path.Combine(job, "result.md");
                    pictures = false;
                    verified = ExportGuard.CheckMarkdownFile(temporary, markdown.Reference.Text);
                }
                else
                {
                    // With pictures, Markdown and its assets go into a zip, which the cache
                    // prefers over `result.md`.
                    markdown.WriteZip(temporary, exportDirectory);
                    destination = Path.Combine(job, "result-markdown.zip");
                    pictures = true;
                    verified = ExportGuard.CheckMarkdownZip(temporary, markdown.Reference.Text);
                }
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                throw new DocumentExportException(
                    DocumentExportErrorKind.ArtifactUnavailable, 0, "");
            }

            if (!verified.Ok)
            {
                // The temporary file is removed by the `finally` block because `completed` is
                // still false.
                return new Pass(destination, pictures, verified.Reason);
            }

            cancellationToken.ThrowIfCancellationRequested();
            RemoveCached(format, job);
            try
            {
                File.Move(temporary, destination, overwrite: false);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                throw new DocumentExportException(
                    DocumentExportErrorKind.ArtifactUnavailable, 0, "");
            }

            // Plain passes always mark the sidecar as not applied, with the state chosen by
            // `Build`.
            WriteState(state, applied: false, destination);
            // Set only after the move, so the `finally` block never deletes the moved artifact's
            // path.
            completed = true;
            return new Pass(destination, pictures, "");
        }
        finally
        {
            if (!completed)
            {
                try { File.Delete(temporary); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>
    /// An empty `Failure` means the artifact was verified and moved to `Path`.
    /// </summary>
    private sealed record Pass(string Path, bool HasPictures, string Failure);

    /// <summary>
    /// Supplies one page record at a time: either the stored record, or one rebuilt from the PDF's
    /// native text and saved for later calls.
    /// </summary>
    private sealed class PageSource : IDisposable
    {
        private readonly ProcessingResult result;
        private readonly DocumentExportBuilder builder;
        private readonly CancellationToken cancellationToken;
        /// <summary>
        /// Opened lazily on the first rebuilt page and reused for all later pages; disposed with
        /// the source.
        /// </summary>
        private NativePdf? pdf;
        private PdfTextInspector? inspector;

        public PageSource(ProcessingResult result, DocumentExportBuilder builder, CancellationToken cancellationToken)
        {
            this.result = result;
            this.builder = builder;
            this.cancellationToken = cancellationToken;
        }

        public void Dispose()
        {
            inspector?.Dispose();
            pdf?.Dispose();
        }

        /// <summary>
        /// A stored record wins. Without one, rebuilding is allowed only for pages listed in
        /// `StoredTextPages` and only while a native builder is configured; otherwise the page is
        /// reported as `RecordMissing`.
        /// </summary>
        public PageRecord Record(int index)
        {
            var job = result.JobDirectory;
            PageRecord? stored;
            try { stored = RecordStore.Read(job, index); }
            catch (Exception error) when (error is PageRecordException or IOException or UnauthorizedAccessException)
            {
                throw new DocumentExportException(DocumentExportErrorKind.RecordUnreadable, index, error.Message);
            }

            if (stored is not null)
            {
                return Prune(stored);
            }

            if (!result.StoredTextPages.Contains(index) || builder.NativeRecord is null)
            {
                throw new DocumentExportException(DocumentExportErrorKind.RecordMissing, index);
            }

            return Prune(NativeRecordFor(index));
        }

        private NativePdf OpenPdf(int index)
        {
            try
            {
                // Only `IOException` is converted here; other open failures propagate unchanged.
                return pdf ??= NativePdf.Open(result.PdfPath, builder.Password);
            }
            catch (IOException error)
            {
                throw new DocumentExportException(DocumentExportErrorKind.RecordUnreadable, index, error.Message);
            }
        }

        private PageRecord NativeRecordFor(int index)
        {
            NativePdf native = OpenPdf(index);
            PageRecord record;
            try
            {
                // Building and the coverage check share one catch, so a failure in either is
                // reported as `RecordUnreadable` with this page's index.
                record = builder.NativeRecord!(native, index);
                record = Checked(native, index, record);
            }
            catch (Exception error) when (error is InvalidOperationException or IOException or UnauthorizedAccessException or ArgumentException)
            {
                throw new DocumentExportException(DocumentExportErrorKind.RecordUnreadable, index, error.Message);
            }

            record = record with
            {
                Tables = Tolerated(() => builder.TablesDetector?.Invoke(native, index, record), record.Tables),
            };

            if (builder.FigureExtractor is { } extractor)
            {
                // Figures are extracted into the job's assets directory, which must exist before
                // the extractor runs.
                RecordStore.EnsureDirectories(result.JobDirectory);
                record = record with
                {
                    Figures = Tolerated(
                        () => extractor(native, index, RecordStore.AssetsDirectory(result.JobDirectory), cancellationToken),
                        record.Figures),
                };
            }

            record = record.WithoutInvalidGeometry();
            try { RecordStore.Write(record, result.JobDirectory); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or PageRecordException)
            {
                // Storing is best-effort: an unwritable job leaves the native record in memory.
            }

            return record;
        }

        /// <summary>
        /// Null from `run` keeps `otherwise`; any exception except cancellation gives an empty
        /// list, so one failing detector never fails the page.
        /// </summary>
        private static IReadOnlyList<T> Tolerated<T>(Func<IReadOnlyList<T>?> run, IReadOnlyList<T> otherwise)
        {
            try { return run() ?? otherwise; }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                return Array.Empty<T>();
            }
        }

        /// <summary>
        /// Keeps the native record if its text covers the PDF's saved page text well enough.
        /// Otherwise it tries the Pdfium builder, which is accepted only if its own coverage is
        /// sufficient and then carries a note with the first measurement. Failing both, it falls
        /// back to a text-only record built from the better measurement.
        /// </summary>
        private PageRecord Checked(NativePdf native, int index, PageRecord record)
        {
            var text = PageTextOf(index);
            if (text is null)
            {
                // Without stored text there is nothing loss could be measured against.
                return record;
            }

            var first = NativeTextCoverage.Measure(record, text);
            if (NativeTextCoverage.IsSufficient(first))
            {
                return record;
            }

            NativeRecordBuilder? richer = builder.PdfiumRecord;
            if (richer is not null)
            {
                PageRecord? attempt = null;
                // Errors from the alternative builder are ignored, except cancellation, and the
                // original record is kept.
                try { attempt = richer(native, index); }
                catch (Exception error) when (error is not OperationCanceledException) { }

                if (attempt is not null)
                {
                    var attempted = NativeTextCoverage.Measure(attempt, text);
                    if (NativeTextCoverage.IsSufficient(attempted))
                    {
                        return attempt with
                        {
                            Notes = [.. attempt.Notes, DiagnosticNote.RetriedWithPdfium(first.Measured, first.Total)],
                        };
                    }

                    // Keeps whichever measurement covered more. For example, 40 measured against
                    // 55 keeps the Pdfium figures for `TextOnly`.
                    first = attempted.Measured > first.Measured ? attempted : first;
                }
            }

            return NativeTextCoverage.TextOnly(record, text, first);
        }

        private string? PageTextOf(int index)
        {
            try
            {
                // The inspector is opened once and shared; any failure, except cancellation, means
                // "no saved text", which disables the coverage check.
                inspector ??= PdfTextInspector.Open(result.PdfPath, builder.Password);
                var inspection = inspector.Inspect(index);
                return inspection.HasSavedText ? inspection.Text : null;
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                return null;
            }
        }

        /// <summary>
        /// Drops figures whose asset path is rejected by `IsAssetPath` or whose file is absent from
        /// the export directory, so the writers never read missing assets.
        /// </summary>
        private PageRecord Prune(PageRecord record)
        {
            var directory = RecordStore.ExportDirectory(result.JobDirectory);
            return record with
            {
                Figures = record.Figures
                    .Where(f => ExportLayout.IsAssetPath(f.Asset) && File.Exists(Path.Combine(directory, f.Asset)))
                    .ToList(),
            };
        }
    }
}
