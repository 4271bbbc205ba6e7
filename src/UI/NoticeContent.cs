/*
 * Text and retry-button details for a notice shown to the user.
 */
namespace FastOCR.UI;

public sealed record NoticeContent(string Title, string Message, string TryAgainLabel, string? TryAgainKey);
