/*
 * Declares an immutable value-equality record holding a page index, an optional (nullable) flag
 * kind, and a rotation.
 */
namespace FastOCR.Processing;

internal sealed record CountedPage(int Index, FlagKind? Kind, int Rotation);
