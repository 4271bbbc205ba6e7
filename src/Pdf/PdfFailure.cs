/*
 * Enumerations for PDF outcomes: a nine-member failure classification, five open statuses, and two
 * layout choices for right-to-left order and space placement.
 */
namespace FastOCR.Pdf;

/// <summary>
/// Classified PDF failures.
/// </summary>
public enum PdfFailure
{
    NeedsPassword, WrongPassword, CannotBeOpened, NoPages, DigitalSignature,
    RestrictedByOwner, CannotBeRewritten, UnsupportedImage, PageFailure
}

public enum PdfOpenStatus { Opened, NeedsPassword, WrongPassword, CannotBeOpened, NoPages }

public enum RtlLayerOrder { Logical, ReversedCharacters, VisualWordOrder, VisualWordOrderAndCharacters }

public enum SpaceSlot { None, Trailing, OwnSlot }
