namespace FastOCR.DocumentExport;

// Reads and writes the on-disk records.
// The writer creates the directories a record needs, and the reader checks
// that a record belongs to the page it was asked for before it is trusted.
public static class RecordStore
{
    // The export directory of a document job, where its record files live.
    public static string ExportDirectory(string job) => Path.Combine(job, "export");

    // The shared assets directory, inside the export directory.
    public static string AssetsDirectory(string job) => Path.Combine(ExportDirectory(job), "assets");

    // The record path of a page (zero-based index).
    public static string RecordPath(string job, int pageIndex) =>
        Path.Combine(ExportDirectory(job), $"page-{pageIndex + 1:D5}.json");

    // The sibling working file of region evidence.
    public static string RegionsPath(string job, int pageIndex) =>
        Path.Combine(ExportDirectory(job), $"page-{pageIndex + 1:D5}.regions.json");

    // The asset file name of a visual region on a page.
    public static string RegionAssetName(int pageIndex, int regionId) =>
        $"page-{pageIndex + 1:D5}-region-{regionId}.png";

    // Writes a validated record, creating its directories and replacing any
    // earlier record for the page so a page's history is always one file.
    public static void Write(PageRecord record, string job)
    {
        record.Validate();
        EnsureDirectories(job);
        string path = RecordPath(job, record.Page);
        // A unique temp name keeps concurrent writers of the same page from sharing one partial
        // file; the rename then replaces the record in one step, so a reader never sees half a
        // file.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, record.Encoded());
            File.Move(temp, path, overwrite: true);
        }
        catch
        {
            // Removes the partial temp file so a failed write leaves only the earlier record, then
            // rethrows the original error.
            File.Delete(temp);
            throw;
        }
    }

    // Reads a page's record, or null when it has none.
    public static PageRecord Read(string job, int pageIndex)
    {
        string path = RecordPath(job, pageIndex);
        if (!File.Exists(path)) return null;
        PageRecord record = PageRecord.Decode(File.ReadAllBytes(path));
        // A file whose page number disagrees with its name is refused rather than returned for the
        // wrong page.
        if (record.Page != pageIndex)
            throw new PageRecordException($"record is for page {record.Page}, expected {pageIndex}");
        return record;
    }

    /// <summary>
    /// Creating the assets directory also creates the export directory above it.
    /// </summary>
    public static void EnsureDirectories(string job) =>
        Directory.CreateDirectory(AssetsDirectory(job));
}
