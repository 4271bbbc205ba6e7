/*
 * A flat enum of 21 error kinds covering input, PDF protection, storage, output, cancellation and
 * lock timeouts.
 */
namespace FastOCR.Processing;

public enum ProcessingErrorKind
{
    UnsupportedInput, UnsupportedImage, MultiFrameImage, TooLarge, MalformedPdf,
    PasswordRequired, InvalidPassword, SignedPdf, EmptyDocument, UnreadableInput,
    TempStorageUnavailable, LanguagePackMissing, PageFailed, OutputFailed, RestrictedPdf,
    MalformedImage, MalformedDocument, StorageVolumeNotReady, StorageBusy, Cancelled, LockTimeout
}
