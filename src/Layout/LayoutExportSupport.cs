/*
 * Decides whether layout export can run and, when it can, carries the worker, the manifest path,
 * the weights path and the manifest's weights hash, which keys saved work. Create accepts a setup
 * only when the weights file, the worker executable and a hash all exist and the native library
 * loads. Otherwise it returns null instead of throwing. MissingRegions then lists pages whose
 * saved regions file is absent or was written under another hash, and deletes the stale files.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using FastOCR.DocumentExport;

namespace FastOCR.Layout;

public sealed class LayoutExportSupport
{
    private LayoutExportSupport(LayoutWorkerClient worker, string manifest, string? weights, string weightsSha256,
        Action invalidateWeights)
    {
        Worker = worker;
        Manifest = manifest;
        Weights = weights;
        WeightsSha256 = weightsSha256;
        InvalidateWeights = invalidateWeights;
    }

    public const string NoneState = "none";

    public LayoutWorkerClient Worker { get; }
    public string Manifest { get; }
    public string? Weights { get; }
    public string WeightsSha256 { get; }
    public Action InvalidateWeights { get; }
    public TimeSpan? WorkerTimeout { get; init; }

    public string State => StateFor(WeightsSha256);

    /// <summary>
    /// For example, hash abc gives 1-abc, so a change of weights hash changes the state.
    /// </summary>
    public static string StateFor(string weightsSha256) => $"1-{weightsSha256}";

    public static string? ManifestSha(string manifest)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllBytes(manifest));
            // Only a non-empty string counts; a missing key, a number or an empty string returns
            // null, just like an unreadable file.
            return document.RootElement.TryGetProperty("weights_sha256", out var value)
                && value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 } sha
                    ? sha : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // A manifest that will not parse is exactly one this build does not trust.
            return null;
        }
    }

    /// <summary>The key the bundled model exports under. Null only when the bundle is unusable
    /// — no manifest, or a manifest this build cannot key. Never throws for either.</summary>
    public static string? BundledManifestState()
    {
        var sha = ManifestSha(BundledManifest());
        return sha is null ? null : StateFor(sha);
    }

    private static string BundledManifest() => Path.Combine(AppContext.BaseDirectory, "heron.json");

    public static LayoutExportSupport? Create(LayoutWorkerClient worker, string manifest, string? weights,
        Action? invalidateWeights = null)
    {
        // The checks short-circuit, so a null weights path returns null before any file is
        // touched.
        var weightsExist = weights is not null && File.Exists(worker.Executable) && File.Exists(weights);
        var sha = weightsExist ? ManifestSha(manifest) : null;
        if (!weightsExist || sha is null)
        {
            return null;
        }
        try
        {
            // A missing or mismatched native library becomes null here rather than a
            // LayoutException reaching the caller.
            LayoutNative.EnsureLoaded();
        }
        catch (LayoutException)
        {
            return null;
        }
        return new LayoutExportSupport(worker, manifest, weights, sha, invalidateWeights ?? (static () => { }));
    }

    public static LayoutExportSupport? Bundled(ModelStore? store)
    {
        // Not Enabled means the switch is off.
        if (store is null || !store.Enabled || store.WeightsPath is not { } weights)
        {
            return null;
        }
        try
        {
            // Create can still return null, for example when the weights file is gone; only
            // InvalidOperationException is caught here.
            return Create(LayoutWorkerClient.ForThisApp(), BundledManifest(), weights, store.Invalidate);
        }
        catch (InvalidOperationException)
        {
            // Worker missing: a damaged install. Plain OCR still works, so do not fail the run.
            return null;
        }
    }

    /// <summary>
    /// With pageCount 3, no file for page 0 and a page 1 file from other weights, the result is [0,
    /// 1] and page 1's file is deleted.
    /// </summary>
    public IReadOnlyList<int> MissingRegions(string job, int pageCount)
    {
        var missing = new List<int>();
        for (var index = 0; index < pageCount; index++)
        {
            var path = RecordStore.RegionsPath(job, index);
            if (!File.Exists(path))
            {
                missing.Add(index);
            }
            else if (!MadeByThisModel(path))
            {
                try
                {
                    // A failed delete is ignored; the page is listed as missing either way.
                    File.Delete(path);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                }
                missing.Add(index);
            }
        }
        return missing;
    }

    private bool MadeByThisModel(string path)
    {
        try
        {
            // The file must be an object with schema regions/1 and a model_sha256 equal to
            // WeightsSha256, which Create took from the manifest rather than from the weights
            // file.
            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("schema", out var schema)
                && schema.ValueKind == JsonValueKind.String && schema.GetString() == "regions/1"
                && document.RootElement.TryGetProperty("model_sha256", out var made)
                && made.ValueKind == JsonValueKind.String && made.GetString() == WeightsSha256;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return false;
        }
    }
}
