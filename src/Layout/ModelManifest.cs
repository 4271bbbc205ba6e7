using System.IO;
using System.Reflection;
using System.Text.Json;

namespace FastOCR.Layout;

/// <summary>The pinned model: its id, the expected hash and size of its weights, and where to get them.</summary>
public sealed record ModelManifest
{
    public required string Id { get; init; }
    public required string WeightsSha256 { get; init; }
    public required long WeightsBytes { get; init; }
    public required Uri WeightsUrl { get; init; }

    /// <summary>One folder per model version: its id plus the first 16 hex digits of its hash.</summary>
    public string FolderName => Id + "-" + WeightsSha256.Substring(0, 16);

    public static ModelManifest Parse(Stream json)
    {
        // A JSON null document deserializes to null and is rejected here instead of returning a
        // null manifest.
        var manifest = JsonSerializer.Deserialize<ModelManifest>(json, Options)
            ?? throw new JsonException("Empty model manifest.");

        // The id ends up in a folder name, so only ASCII letters, digits, '-' and '_' are
        // accepted, which keeps path separators and ".." out.
        var idValid = manifest.Id.Length > 0
            && manifest.Id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
        // Lowercase only, because the computed hash is compared with it ordinally as lowercase
        // hex; an uppercase manifest would never match.
        var hashValid = manifest.WeightsSha256.Length == 64
            && manifest.WeightsSha256.All(c => char.IsAsciiHexDigitLower(c));

        // A relative URL could not be requested, and a size of zero or less would break the
        // progress division and the disk-space check.
        if (!idValid || !hashValid || manifest.WeightsBytes <= 0 || !manifest.WeightsUrl.IsAbsoluteUri)
            throw new JsonException("Invalid model manifest.");
        return manifest;
    }

    public static ModelManifest LoadEmbedded()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("FastOCR.Resources.heron.json")
            ?? throw new InvalidOperationException("The embedded model manifest is missing.");
        return Parse(stream);
    }

    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };
}
