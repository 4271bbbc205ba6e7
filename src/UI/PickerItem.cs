using FastOCR.Languages;

namespace FastOCR.UI;

/// <summary>One row of the language picker: a language, or the "Add languages…" entry.</summary>
/// <param name="SeparatorBefore">True when a line separates this row from the group above it.</param>
public sealed record PickerItem(PickerItemKind Kind, string Label, LanguageChoice? Choice, bool SeparatorBefore);
