namespace FastOCR.Processing;

/// <summary>Builds a ready-to-use <see cref="IDocumentProcessor"/> with the default
/// storage and engine.</summary>
public static class ProcessorFactory
{
    public static IDocumentProcessor Create()
    {
        // The stale sweep runs before the processor exists, so leftovers from earlier runs are
        // cleared before any new job writes into the same layout.
        var artifacts = new JobArtifacts(null);
        artifacts.CleanStale();
        return new DocumentProcessor(artifacts, null, null);
    }
}
