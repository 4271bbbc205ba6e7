/*
 * Lists seven writing-system families, Latin through Hangul.
 */
namespace FastOCR.Languages;

public enum ScriptFamily { Latin, Cyrillic, Greek, Arabic, Han, Japanese, Hangul }
