namespace FastOCR.Processing;

/// <summary>
/// Same member names and order as NoticeKind, so their numeric values match.
/// </summary>
public enum FlagKind { NotArabicPersian, NotArabicUrdu, NotArabicUnknown, WrongLanguage, TooLittleText }
