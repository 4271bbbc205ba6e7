using System.IO;

namespace FastOCR.DocumentExport;

/// <summary>What the ladder did for a composed export: whether pictures were
/// placed, the rung that verified, the composed pages placed, and the first
/// verification failure on the way down.</summary>
public sealed record ComposedOutcome(
    bool HasPictures, ExportRung Rung, int ComposedPages, string Failure);

/// <summary>Composed DOCX/Markdown export over the fused layout: the verified
/// descent Composed, Layout, Fallback.</summary>
public static class ComposedExport
{
    public static ComposedOutcome Docx(
        IReadOnlyList<PageRecord> records, IReadOnlyList<PageLayout> layouts,
        IReadOnlyList<Layout.ComposedPage>? composed,
        string exportDirectory, string language, string path)
        => Ladder(records, layouts, composed, (rungLayouts, rungComposed) =>
        {
            var assets = ComposedAssets.FromDirectory(Path.Combine(exportDirectory, "assets"));
            var writer = new DocxWriter(language);
            for (var i = 0; i < records.Count; i++)
                writer.Append(records[i], rungLayouts[i], rungComposed?[i], assets);
            // Figure bytes are read again from the export directory by their asset path,
            // separately from the assets lookup.
            writer.Write(path, figure =>
                File.ReadAllBytes(Path.Combine(exportDirectory, figure.Asset)));
            // The written file is checked against the writer's own reference text, header and
            // footer, so a mismatch sends the ladder down a rung.
            var guard = ExportGuard.CheckDocx(
                path, writer.Reference.Text, writer.Reference.Header, writer.Reference.Footer);
            return (writer.PictureCount > 0, writer.ComposedPages, guard);
        });

    public static ComposedOutcome Markdown(
        IReadOnlyList<PageRecord> records, IReadOnlyList<PageLayout> layouts,
        IReadOnlyList<Layout.ComposedPage>? composed, string exportDirectory, string path)
        => Ladder(records, layouts, composed, (rungLayouts, rungComposed) =>
        {
            var assets = ComposedAssets.FromDirectory(Path.Combine(exportDirectory, "assets"));
            var writer = new MarkdownWriter();
            for (var i = 0; i < records.Count; i++)
                writer.Append(records[i], rungLayouts[i], rungComposed?[i], assets);
            // hasComposedPages here reports composed pages; the returned flag instead reports whether
            // a zip was written.
            var hasComposedPages = writer.ComposedPages > 0;
            // With no pictures and no region assets a plain UTF-8 file without a BOM is written;
            // otherwise the output is a zip holding the assets.
            if (writer.Pictures.Count == 0 && writer.RegionAssets.Count == 0)
            {
                File.WriteAllBytes(path, new System.Text.UTF8Encoding(false).GetBytes(writer.Markdown));
                return (false, writer.ComposedPages, ExportGuard.CheckMarkdownFile(
                    path, writer.Reference.Text, hasComposedPages));
            }
            writer.WriteZip(path, exportDirectory);
            return (true, writer.ComposedPages, ExportGuard.CheckMarkdownZip(
                path, writer.Reference.Text, hasComposedPages));
        });

    /// <summary>The export-time rungs over finished geometry: every verify
    /// failure descends to the next rung, ending at the fallback layout. When
    /// no rung verifies, the last failure is thrown.</summary>
    private static ComposedOutcome Ladder(
        IReadOnlyList<PageRecord> records, IReadOnlyList<PageLayout> layouts,
        IReadOnlyList<Layout.ComposedPage>? composed,
        Func<IReadOnlyList<PageLayout>, IReadOnlyList<Layout.ComposedPage>?,
             (bool, int, GuardResult)> attempt)
    {
        // Every attempt indexes layouts and composed by record position, so the counts must match
        // before any file is written.
        if (records.Count != layouts.Count || (composed is not null && composed.Count != records.Count))
            throw new ArgumentException("one layout and composed entry per record");
        var rungs = new List<(ExportRung, IReadOnlyList<PageLayout>, IReadOnlyList<Layout.ComposedPage>?)>();
        // The composed rung is tried only when at least one page has composed geometry; an
        // all-null list would only repeat the Layout rung.
        if (composed is not null && composed.Any(page => page is not null))
            rungs.Add((ExportRung.Composed, layouts, composed));
        rungs.Add((ExportRung.Layout, layouts, null));
        // The fallback rung is built from the records alone, so it does not depend on the supplied
        // layouts.
        rungs.Add((ExportRung.Fallback, records.Select(ExportLayout.Fallback).ToList(), null));
        // Keeps the first failure for the outcome, while the last one is what gets thrown when
        // every rung fails.
        var failure = "";
        var last = "";
        foreach (var (rung, rungLayouts, rungComposed) in rungs)
        {
            var (hasPictures, pages, guard) = attempt(rungLayouts, rungComposed);
            // The first rung that verifies wins; later rungs are never attempted.
            if (guard.Ok) return new ComposedOutcome(hasPictures, rung, pages, failure);
            if (failure.Length == 0) failure = guard.Reason;
            last = guard.Reason;
        }
        throw new DocumentExportException(DocumentExportErrorKind.VerificationFailed, 0, last);
    }
}

/// <summary>One owned picture crop: safe name, PNG bytes, the pixel
/// size from its IHDR.</summary>
public sealed record ComposedImage(string Name, byte[] Data, int Width, int Height);

/// <summary>Asset lookup by source name, cached per instance: a name that is
/// unsafe, missing, or not a PNG resolves to null.</summary>
public sealed class ComposedAssets
{
    private readonly Func<string, byte[]?> load;
    private readonly Dictionary<string, ComposedImage?> cache = new();

    /// <summary>No source directory: every lookup misses, everything places
    /// as prose.</summary>
    public static ComposedAssets None { get; } = new(_ => null);

    public ComposedAssets(Func<string, byte[]?> load) => this.load = load;

    /// <summary>Loader rooted at a directory; I/O and access errors read as
    /// a miss.</summary>
    public static ComposedAssets FromDirectory(string directory)
        => new(name =>
        {
            // Only I/O and access errors count as a miss; any other exception still propagates.
            try { return File.ReadAllBytes(Path.Combine(directory, name)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        });

    public ComposedImage? Image(string name)
    {
        // The safety check runs before the loader, so an unsafe name never reaches Path.Combine.
        if (name is null || !IsSafe(name)) return null;
        // Misses are cached as null too, so a missing or invalid asset is loaded at most once per
        // instance.
        if (cache.TryGetValue(name, out var cached)) return cached;
        ComposedImage? image = null;
        var data = load(name);
        if (data is { Length: > 0 } && PngSize(data) is var (width, height))
            image = new ComposedImage(name, data, width, height);
        cache[name] = image;
        return image;
    }

    /// <summary>Path-safety: a single name of ASCII alphanumerics, '.', '-'
    /// and '_' with an exact-case .png ending, 1 to 128 characters before it,
    /// starting with an ASCII alphanumeric. Separators, control, non-ASCII and
    /// dot-only names all fail.</summary>
    public static bool IsSafe(string name)
    {
        if (!name.EndsWith(".png", StringComparison.Ordinal)) return false;
        var interior = name[..^4];
        // Example: "a.png" gives the interior "a", which passes; ".png" gives an empty interior,
        // and "..png" starts with '.', so both fail.
        return interior.Length is >= 1 and <= 128
               && interior[0] is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9')
               && interior.All(c => c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z')
                   or (>= '0' and <= '9') or '-' or '.' or '_');
    }

    /// <summary>The IHDR dimensions of a PNG: the signature plus the IHDR
    /// chunk type and positive declared sizes; no decode.</summary>
    public static (int Width, int Height)? PngSize(byte[] data)
    {
        // Reads a big-endian 32-bit value; a top byte of 0x80 or more yields a negative int, which
        // the positive check below rejects.
        int Integer(byte[] bytes, int offset)
            => bytes[offset] << 24 | bytes[offset + 1] << 16 | bytes[offset + 2] << 8 | bytes[offset + 3];
        ReadOnlySpan<byte> signature = [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A];
        // 24 bytes covers the 8-byte signature, the 4-byte chunk length, the 4-byte "IHDR" type
        // and the two 4-byte sizes at offsets 16 and 20.
        if (data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(signature)
            || !data.AsSpan(12, 4).SequenceEqual("IHDR"u8))
            return null;
        var width = Integer(data, 16);
        var height = Integer(data, 20);
        return width > 0 && height > 0 ? (width, height) : null;
    }
}
