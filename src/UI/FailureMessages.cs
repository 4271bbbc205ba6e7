/*
 * Turns a ProcessingException into the title, message, retry flag and follow-up action the UI
 * shows. Messages sit in a table keyed by the error kind's name. For looks the kind up and falls
 * back to the generic Unexpected message with no action. A failed page gets its own numbered
 * message, and password errors use the unlock title. HasMessage tells callers whether a kind has
 * its own entry.
 */
using FastOCR.Processing;

namespace FastOCR.UI;

/// <summary>
/// Action defaults to None, so only the entries that name an action offer the user a next step.
/// </summary>
public sealed record FailureInfo(string Title, string Message, bool CanRetry, FailureAction Action = FailureAction.None);

public static class FailureMessages
{
    public const string UnlockTitle = "Unlock this PDF";
    public const string FailedTitle = "Could not process this document";

    /// <summary>
    /// Action is optional, and most entries leave it at None.
    /// </summary>
    private sealed record Entry(string Message, FailureAction Action = FailureAction.None);

    /// <summary>
    /// Every lookup goes through ProcessingErrorKind.ToString(), so a kind with no entry here gets
    /// the generic text.
    /// </summary>
    private static readonly Dictionary<string, Entry> Entries = new()
    {
        ["UnsupportedInput"] = new("FastOCR reads PDF, PNG, JPEG, TIFF and BMP files from this PC. Choose one of those."),
        ["UnsupportedImage"] = new("This image format is not supported. Save it as a PNG or JPEG and choose it again, or try textscan.example.", FailureAction.OpenWeb),
        ["MultiFrameImage"] = new("This image contains multiple frames. Save one frame as a single image and try again."),
        ["TooLarge"] = new("This document is too large to read on this PC. Choose a smaller file, or try textscan.example.", FailureAction.OpenWeb),
        ["MalformedImage"] = new("This image is damaged or cannot be read. Check that it opens in an image viewer, or choose another file."),
        ["MalformedDocument"] = new("This file is damaged or is not a PDF or image. FastOCR reads PDF, PNG, JPEG, TIFF and BMP files; choose one of those."),
        ["MalformedPdf"] = new("This PDF is damaged or cannot be opened. Check that it opens in a PDF viewer, choose another file, or try textscan.example.", FailureAction.OpenWeb),
        ["PasswordRequired"] = new("Enter the password for this PDF."),
        ["InvalidPassword"] = new("The PDF password is incorrect."),
        ["SignedPdf"] = new("This PDF has a digital signature. Adding a text layer would break the signature, so FastOCR does not change it. Choose an unsigned copy instead."),
        ["RestrictedPdf"] = new("This PDF does not allow changes, so FastOCR cannot add a text layer to it. Choose a copy that allows changes, or another file."),
        ["EmptyDocument"] = new("The document has no readable pages. Choose another file."),
        ["UnreadableInput"] = new("The selected file could not be read. Check that it still exists and is not locked by another program, then try again."),
        ["TempStorageUnavailable"] = new("FastOCR could not create its private working folder. Check that this PC has free disk space, then try again."),
        ["LanguagePackMissing"] = new("The text recognition language you chose is not installed. Add it, or choose another language.", FailureAction.AddLanguages),
        ["PageFailed"] = new("A page could not be read. Try again, or choose another file."),
        ["OutputFailed"] = new("The searchable PDF and text could not be written. Check that this PC has free disk space, then try again."),
    };

    /// <summary>
    /// Its message is also the fallback text in For; CanRetry is true here, but For takes the retry
    /// flag from the exception instead.
    /// </summary>
    public static FailureInfo Unexpected { get; } = new(
        FailedTitle,
        "Something went wrong while reading this file. Try again, or choose another file.",
        true);

    /// <summary>
    /// Only these two kinds count as password errors; every other kind gets the failed title.
    /// </summary>
    public static bool NeedsPassword(ProcessingException ex) =>
        ex.Kind is ProcessingErrorKind.PasswordRequired or ProcessingErrorKind.InvalidPassword;

    /// <summary>
    /// It checks the same name-keyed table For reads, so true means For returns that kind's own
    /// message instead of the generic one.
    /// </summary>
    public static bool HasMessage(ProcessingErrorKind kind) =>
        Entries.ContainsKey(kind.ToString());

    public static FailureInfo For(ProcessingException ex)
    {
        // Keys are the ProcessingErrorKind names, so renaming a member silently falls back to the
        // generic message with no action.
        var entry = Entries.TryGetValue(ex.Kind.ToString(), out var found)
            ? found
            : new Entry(Unexpected.Message);
        // For PageFailed with no page number, the table's general page message stays in place.
        var message = entry.Message;
        // Page is zero-based and shown one-based; invariant culture keeps the digits plain.
        if (ex is { Kind: ProcessingErrorKind.PageFailed, Page: { } page })
            message = string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"Page {page + 1} could not be read. Try again, or choose another file.");
        // Retry follows the exception, not the entry; password errors use the unlock title.
        return new FailureInfo(NeedsPassword(ex) ? UnlockTitle : FailedTitle,
            message, ex.IsRetryable, entry.Action);
    }
}
