/*
 * Two-way tag for a language choice: Pack or StandIn.
 */
namespace FastOCR.Languages;

public enum LanguageChoiceKind { Pack, StandIn }
