namespace FastOCR.UI;

/// <summary>A language FastOCR cannot read, linked to the web page that can.</summary>
public sealed record LanguageLink(string DisplayName, Uri Uri);
