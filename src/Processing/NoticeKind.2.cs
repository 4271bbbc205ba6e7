namespace FastOCR.Processing;

/// <summary>
/// Mirrors FlagKind member for member; any cast between them relies on that order.
/// </summary>
public enum NoticeKind { NotArabicPersian, NotArabicUrdu, NotArabicUnknown, WrongLanguage, TooLittleText }
