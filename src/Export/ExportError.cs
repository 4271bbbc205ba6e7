/*
 * Names the exportable artifact kinds, PDF or text, and the export failure cases.
 */
namespace FastOCR.Export;

public enum ArtifactKind { Pdf, Text }

public enum ExportError
{
    CompletedFileUnavailable,
    InvalidDestination,
    SourceDestinationSame,
    StagingFailed,
    CopyFailed,
    ReplaceFailed
}
