namespace FastOCR.Processing;

/// <summary>
/// What the OCR pipeline concluded about one page's OCR result.
/// </summary>
public abstract record PageVerdict
{
    /// <summary>
    /// The private constructor keeps the nested records as the only verdict kinds.
    /// </summary>
    private PageVerdict()
    {
    }

    /// <summary>
    /// The page's text looks usable.
    /// </summary>
    public sealed record OkVerdict : PageVerdict;

    /// <summary>
    /// The page yielded no text at all: no reasons to flag it and no characters
    /// found. Not a problem worth flagging to the user.
    /// </summary>
    public sealed record NoTextVerdict : PageVerdict;

    /// <summary>
    /// OCR found text, but it looks like the wrong script or otherwise unusable.
    /// </summary>
    public sealed record FlaggedVerdict(
        IReadOnlyList<BadResultReason> Reasons,
        FlagKind Kind) : PageVerdict;

    /// <summary>The shared instance of <see cref="OkVerdict"/>.</summary>
    public static PageVerdict Ok { get; } = new OkVerdict();

    /// <inheritdoc cref="NoTextVerdict"/>
    public static PageVerdict NoText { get; } = new NoTextVerdict();

    /// <summary>Turns a bad-result analysis of a page into a verdict.</summary>
    public static PageVerdict From(BadResultAnalysis analysis)
    {
        ArgumentNullException.ThrowIfNull(analysis, nameof(analysis));

        var reasons = analysis.Reasons;
        // With no reasons, a page with zero characters counts as having no text rather than as
        // good.
        if (reasons.Count == 0)
            return analysis.Features.Chars == 0 ? NoText : Ok;

        // Checks run in fixed priority, so a page with several reasons gets a single kind: Persian
        // beats Urdu, then NotArabic, then Sparse. NoArabicText is the fallback when none of those
        // four reasons is present. Reordering these tests changes which kind such pages report.
        FlagKind kind = reasons.Contains(BadResultReason.Persian) ? FlagKind.PersianScript
            : reasons.Contains(BadResultReason.Urdu) ? FlagKind.UrduScript
            : reasons.Contains(BadResultReason.NotArabic) ? FlagKind.NotArabic
            : reasons.Contains(BadResultReason.Sparse) ? FlagKind.Sparse
            : FlagKind.NoArabicText;

        return new FlaggedVerdict(reasons, kind);
    }
}
