using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;

namespace FastOCR.Layout;

/// <summary>
/// Fetches and verifies model weights, then publishes them atomically.
///
/// One background thread downloads, with retries. Each attempt announces
/// <see cref="ModelState.Downloading"/> before the network is touched so the banner sees
/// it at once.
///
/// A partial download is resumed: the hash is first fed whatever <see cref="PartPath"/>
/// already holds, and a continuation must present a Content-Range from exactly that count
/// or the run starts again.
///
/// Redirects are followed by hand, and the scheme is re-checked at every hop.
/// </summary>
public sealed class ModelStore
{
    private ModelStoreOptions options;

    private const string ModelFile = "model.onnx";
    private const string PartSuffix = ".part";
    private const string MarkerFile = "verified";
    private const int MaxRedirects = 5;

    private readonly object gate;
    private readonly AutoResetEvent networkBack;

    private ModelStatus status;
    private Thread? worker;

    /// <summary>Headroom kept free on top of the download itself: 64 MiB.</summary>
    private const long FreeSpaceMargin = 64L * 1024 * 1024;

    public ModelStore(ModelStoreOptions options)
    {
        this.options = options;
        gate = new();
        networkBack = new(initialState: false);
        status = new ModelStatus(ModelState.NotStarted);
    }

    /// <summary>
    /// The only channel between the worker and the window. Fired on the worker thread,
    /// so a subscriber marshals to its own thread; unchanged statuses do not fire.
    /// </summary>
    public event Action<ModelStatus>? Changed;

    public bool Enabled => options.Enabled;

    public ModelStatus Status
    {
        get { lock (gate) return status; }
    }

    /// <summary>
    /// Where the weights live now — non-null exactly when the store is ready, and then the
    /// verified file's path.
    /// </summary>
    public string? WeightsPath => Status.State == ModelState.Ready ? ModelPath : null;

    /// <summary>
    /// One folder per model version, named by <see cref="ModelManifest.FolderName"/>.
    /// </summary>
    private string FolderPath => Path.Combine(options.Directory, options.Manifest.FolderName);
    private string ModelPath => Path.Combine(FolderPath, ModelFile);
    private string PartPath => ModelPath + PartSuffix;
    private string MarkerPath => Path.Combine(FolderPath, MarkerFile);

    /// <summary>
    /// Idempotent: an existing marker publishes ready immediately; then one worker runs.
    /// Finished downloads stay set afterwards.
    /// </summary>
    public void Start()
    {
        if (!options.Enabled)
            return;

        lock (gate)
        {
            // The marker is a promise about a file whose hash was right once — no re-hash.
            if (worker is not null)
                return;

            // Ready is set without firing Changed; Run then sees Ready and announces it.
            if (HasValidMarker())
                status = new ModelStatus(ModelState.Ready);

            worker = new Thread(Run)
            {
                IsBackground = true,
                // A background download is not what the user is waiting for — keep the UI's thread free.
                Priority = ThreadPriority.BelowNormal,
                Name = "FastOCR model store",
            };
            worker.Start();
        }
    }

    /// <summary>
    /// Invalidate the current model — deletes the marker and model file, resets status to
    /// not started and starts again. If a download or the check of an existing file is already
    /// running, the request is ignored.
    /// </summary>
    public void Invalidate()
    {
        Thread? run;
        lock (gate)
        {
            // If a download, or the hash of the existing file that goes before it, is already
            // running, ignore the invalidate request — the user is waiting for the running
            // download, not one triggered by this button, and a bad file fails that hash anyway.
            if (worker is { IsAlive: true } && status.State is ModelState.Downloading or ModelState.NotStarted)
                return;
            // Wait for the running thread to finish before clearing — a racing writer could clear status under us,
            // making the old thread act on stale state and skip downloading entirely.
            run = worker;
        }
        // Joining outside the lock lets the worker's SetStatus calls take the lock and finish.
        run?.Join();
        lock (gate)
        {
            foreach (var artifact in new[] { MarkerPath, ModelPath })
            {
                try
                {
                    File.Delete(artifact);
                }
                catch (Exception gone) when (gone is IOException or UnauthorizedAccessException)
                {
                }
            }
            worker = null;
            status = new ModelStatus(ModelState.NotStarted);
        }
        // The event is raised directly because status was set under the lock without going through
        // SetStatus.
        Changed?.Invoke(new ModelStatus(ModelState.NotStarted));
        Start();
    }

    /// <summary>Returns once the store is ready, failed, or was never started. Tests.</summary>
    public void WaitUntilIdle() => worker?.Join();

    /// <summary>
    /// Verify an existing file, else download. A request failure is retried; a hash
    /// mismatch or a refused request throws FatalDownloadException, which ends in failed
    /// without further retries.
    /// </summary>
    private void Run()
    {
        NetworkAvailabilityChangedEventHandler onNetworkChange = (_, e) =>
        {
            if (e.IsAvailable) networkBack.Set();
        };
        try
        {
            var marked = Status.State == ModelState.Ready;
            if (marked || VerifyExisting())
            {
                SetStatus(new ModelStatus(ModelState.Ready));
                // SetStatus skips the Ready that Start already set from the marker.
                if (marked)
                    Changed?.Invoke(new ModelStatus(ModelState.Ready));
                CleanUp();
                return;
            }

            NetworkChange.NetworkAvailabilityChanged += onNetworkChange;
            DownloadWithRetries();
        }
        catch (Exception)
        {
            // Every expected failure is caught inside DownloadWithRetries — anything that lands
            // here is unforeseen, and its cause is of no use to the user anyway.
            SetStatus(new ModelStatus(ModelState.Failed));
        }
        finally
        {
            NetworkChange.NetworkAvailabilityChanged -= onNetworkChange;
        }
    }

    /// <summary>Backoff doubles from 5 s to a five-minute cap; the network coming back cuts the wait short.</summary>
    private void DownloadWithRetries()
    {
        var delay = options.RetryDelay;
        for (var attempt = 1; ; attempt++)
        {
            // The last known fraction is carried over so that a retry does not reset the progress
            // bar to zero.
            SetStatus(new ModelStatus(ModelState.Downloading, Status.Fraction));
            try
            {
                Fetch();
                SetStatus(new ModelStatus(ModelState.Ready));
                CleanUp();
                return;
            }
            catch (Exception fatal) when (fatal is FatalDownloadException or UnauthorizedAccessException)
            {
                SetStatus(new ModelStatus(ModelState.Failed));
                return;
            }
            catch (Exception)
            {
                if (attempt >= options.MaxAttempts)
                {
                    SetStatus(new ModelStatus(ModelState.Failed));
                    return;
                }
            }

            // The wait ends early when the network becomes available; a Set left from an earlier
            // change makes the next wait return at once.
            networkBack.WaitOne(delay);
            delay = TimeSpan.FromTicks(Math.Min(delay.Ticks * 2, options.MaxRetryDelay.Ticks));
        }
    }

    /// <summary>
    /// One attempt: resume or start the download, verify the hash, publish the file.
    /// Throws when the attempt fails.
    /// </summary>
    private void Fetch()
    {
        var manifest = options.Manifest;
        Directory.CreateDirectory(FolderPath);

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var written = HashExistingPart(hash);

        // The check needs room for the rest of the download plus a full-size copy at publish time,
        // plus the margin. For example, with a 100 MiB model and 40 MiB already written, 160 MiB +
        // 64 MiB = 224 MiB must be free.
        if (options.FreeBytes(FolderPath) is { } free && free < 2L * manifest.WeightsBytes - written + FreeSpaceMargin)
            throw new IOException("Not enough free disk space.");

        // Longer than the model is always a bug (old file, tampering): never a valid resume point.
        if (written > manifest.WeightsBytes)
        {
            // The hash already holds the oversized bytes, so it is reset together with the file.
            File.Delete(PartPath);
            hash.GetHashAndReset();
            written = 0;
        }

        var appended = written;
        if (written < manifest.WeightsBytes)
        {
            using var handler = new SocketsHttpHandler { AllowAutoRedirect = false, ConnectTimeout = TimeSpan.FromSeconds(30) };
            using HttpClient http = new(handler) { Timeout = TimeSpan.FromSeconds(60) };
            using var response = Send(http, written);

            if (response.StatusCode == HttpStatusCode.PartialContent)
            {
                // Appending at any other offset would leave a gap or an overlap that matches the
                // hash of neither the file nor the manifest.
                if (response.Content.Headers.ContentRange?.From != written)
                {
                    File.Delete(PartPath);
                    throw new IOException("Unexpected Content-Range.");
                }
            }
            else if (response.StatusCode == HttpStatusCode.OK)
            {
                // 200 instead of 206: start over and rebuild the hash from zero.
                hash.GetHashAndReset();
                // CopyToPart truncates the file to this offset, so the old partial bytes are
                // discarded along with the hash.
                written = 0;
                appended = 0;
            }
            else
            {
                var code = (int)response.StatusCode;
                // 416 means the caller's range is wrong — likely a stale .part. Delete it so the next run starts clean.
                if (code == 416)
                {
                    File.Delete(PartPath);
                }

                // Other client errors are treated as permanent and end without retries; 408, 416
                // and 429 are retried, as are 5xx and unknown codes.
                if (code is >= 400 and < 500 and not (408 or 416 or 429))
                    throw new FatalDownloadException();
                throw new HttpRequestException($"HTTP {code}");
            }

            // CopyToPart returns the total byte count of the file, not just the bytes added in
            // this call.
            appended = CopyToPart(response, hash, written, appended);
        }

        // A body cut short by the server ends the attempt, and the partial file is kept for
        // resuming.
        if (appended < manifest.WeightsBytes)
            throw new IOException("The download ended early.");
        if (!Convert.ToHexStringLower(hash.GetHashAndReset()).Equals(manifest.WeightsSha256, StringComparison.Ordinal))
        {
            File.Delete(PartPath);
            throw new FatalDownloadException();
        }

        // The file is only moved into place after its hash matches, so the model path never holds
        // unverified bytes.
        File.Move(PartPath, ModelPath, overwrite: true);
        // The marker is written after the move because it records the final file's write time.
        WriteMarker();
    }

    /// <summary>Sends the request and follows up to <see cref="MaxRedirects"/> redirects by hand.</summary>
    private HttpResponseMessage Send(HttpClient http, long offset)
    {
        var url = options.Manifest.WeightsUrl;
        for (var redirects = 0; ; redirects++)
        {
            // Strict https — the manifest is fixed and reviewed, nothing legitimate is not https.
            if (!options.AllowedSchemes.Contains(url.Scheme.ToLowerInvariant()))
                throw new FatalDownloadException();

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (offset > 0)
                request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(offset, null);
            // ResponseHeadersRead returns before the body is read, so the large body is streamed
            // instead of buffered.
            var response = http.Send(request, HttpCompletionOption.ResponseHeadersRead);

            var code = response.StatusCode;
            // Any redirect beyond MaxRedirects, or one without a Location header, is returned as
            // is and ends up as a failure on its status code.
            if (code is HttpStatusCode.MovedPermanently or HttpStatusCode.Redirect
                or HttpStatusCode.SeeOther or HttpStatusCode.TemporaryRedirect
                or HttpStatusCode.PermanentRedirect
                && response.Headers.Location is { } location && redirects < MaxRedirects)
            {
                // A relative Location is resolved against the current URL, and its scheme is
                // checked again at the top of the loop.
                url = new Uri(url, location);
                response.Dispose();
                continue;
            }

            return response;
        }
    }

    private long CopyToPart(
        HttpResponseMessage response, IncrementalHash hash, long offset, long written)
    {
        // The handle is opened non-exclusively so readers can open the file; FileShare.Read lets
        // them read while writing goes on.
        using (var file = new FileStream(PartPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
        {
            // Truncating to the offset drops any bytes past the verified prefix, so the file and
            // the hash stay in step.
            file.SetLength(offset);
            file.Seek(offset, SeekOrigin.Begin);

            using var body = response.Content.ReadAsStream();
            var buffer = new byte[256 * 1024];
            var reported = -1;
            for (;;)
            {
                // The timeout is renewed for each read, so only a stall longer than ReadTimeout
                // cancels the download, not a long total time.
                using var giveUp = new CancellationTokenSource(options.ReadTimeout);
                var read = body.ReadAsync(buffer, giveUp.Token).AsTask().GetAwaiter().GetResult();
                if (read == 0)
                    return written;

                file.Write(buffer, 0, read);
                hash.AppendData(buffer, 0, read);
                written += read;

                // Progress is only published when the whole percent changes, which gives at most
                // about 100 events per download.
                var percent = (int)(written * 100 / options.Manifest.WeightsBytes);
                if (percent != reported)
                {
                    reported = percent;
                    SetStatus(new ModelStatus(
                        ModelState.Downloading, Math.Min((double)written / options.Manifest.WeightsBytes, 1)));
                }
            }
        }
    }

    /// <remarks>Feeds the hash whatever the partial file already holds and returns its length.</remarks>
    private long HashExistingPart(IncrementalHash hash)
    {
        if (!File.Exists(PartPath))
            return 0;

        using var stream = File.OpenRead(PartPath);
        var buffer = new byte[1024 * 1024];
        int read;
        while ((read = stream.Read(buffer)) > 0)
            hash.AppendData(buffer, 0, read);
        // The returned length is the stream length, and the hash has been fed exactly those bytes.
        return stream.Length;
    }

    /// <remarks>A whole-file hash of the published file; a file that does not match is deleted.</remarks>
    private bool VerifyExisting()
    {
        var file = new FileInfo(ModelPath);
        if (!file.Exists)
            return false;

        if (file.Length == options.Manifest.WeightsBytes)
        {
            using var stream = file.OpenRead();
            if (Convert.ToHexStringLower(SHA256.HashData(stream)) == options.Manifest.WeightsSha256)
            {
                WriteMarker();
                return true;
            }
        }

        // A file of the wrong size or hash is deleted, so the next step is a fresh download.
        file.Delete();
        return false;
    }

    /// <remarks>Length plus write time, not the whole-file hash — cheap enough to check on every start.</remarks>
    private string MarkerText()
    {
        var file = new FileInfo(ModelPath);
        // Rewriting or replacing the model changes its write time, which invalidates the marker
        // without a re-hash.
        return $"{file.Length} {file.LastWriteTimeUtc.Ticks}";
    }

    private bool HasValidMarker()
    {
        try
        {
            // Any read failure counts as no marker, so Run falls back to the full hash in
            // VerifyExisting.
            return File.Exists(ModelPath) && File.Exists(MarkerPath)
                && new FileInfo(ModelPath).Length == options.Manifest.WeightsBytes
                && File.ReadAllText(MarkerPath) == MarkerText();
        }
        catch (Exception unknown) when (unknown is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private void WriteMarker() => File.WriteAllText(MarkerPath, MarkerText());

    /// <remarks>Removes other model versions and leftover partial files; whatever cannot be deleted now stays for the next run.</remarks>
    private void CleanUp()
    {
        try
        {
            foreach (var folder in Directory.EnumerateDirectories(options.Directory))
            {
                // The comparison ignores case because Windows folder names are case-insensitive;
                // without it the current version's folder could be deleted.
                if (!string.Equals(Path.GetFileName(folder), options.Manifest.FolderName, StringComparison.OrdinalIgnoreCase))
                    Directory.Delete(folder, recursive: true);
            }

            // Only the top level is searched, so the current folder's .part is kept; the publish
            // step has already moved it away anyway.
            foreach (var part in Directory.EnumerateFiles(options.Directory, "*" + PartSuffix))
                File.Delete(part);
        }
        catch (Exception unknown) when (unknown is IOException or UnauthorizedAccessException)
        {
        }
    }

    private void SetStatus(ModelStatus next)
    {
        lock (gate)
        {
            // Equal statuses are skipped, which keeps repeated Downloading updates with the same
            // fraction from reaching subscribers.
            if (status == next)
                return;
            status = next;
        }
        // The event fires outside the lock, so a subscriber that reads Status or calls back in
        // cannot deadlock.
        Changed?.Invoke(next);
    }

    private sealed class FatalDownloadException : Exception;
}
