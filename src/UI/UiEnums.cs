/*
 * Small UI state enums: language-adding phases, app screens, failure actions, picker item kinds
 * and result cards.
 */
namespace FastOCR.UI;

public enum AddLanguagesPhase { Choose, Installing, Finished }

public enum AppScreen { Start, Processing, Result, Failed, Password }

public enum FailureAction { None, AddLanguages, OpenWeb }

public enum PickerItemKind { Language, AddLanguages }

public enum ResultCard { Pdf, Text }
