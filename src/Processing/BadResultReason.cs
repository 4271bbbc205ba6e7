/*
 * A seven-value enum of reasons a result counts as bad.
 */
namespace FastOCR.Processing;

public enum BadResultReason { Sparse, Mixed, NoCommon, ShortJunk, Persian, Urdu, NotArabic }
