namespace FastOCR.UI;

/// <summary>
/// An sRGB color with no dependency on the Windows UI stack, so contrast and
/// luminance can be computed and reasoned about off the UI thread.
/// </summary>
public readonly record struct Rgb(byte R, byte G, byte B)
{
    /// <summary>
    /// WCAG relative luminance of the color, from 0 (black) to 1 (white).
    /// https://www.w3.org/TR/WCAG21/#dfn-relative-luminance
    /// </summary>
    public double RelativeLuminance
    {
        get
        {
            static double Channel(byte value)
            {
                var v = value / 255d;
                // Below the threshold the sRGB curve is linear. For example, 255 gives v = 1 and a
                // channel value of 1, so white has luminance 1 and black 0.
                return v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
            }

            // Weights sum to 1, so green dominates. Pure green (0,255,0) gives 0.7152, and pure
            // blue only 0.0722.
            return 0.2126 * Channel(R) + 0.7152 * Channel(G) + 0.0722 * Channel(B);
        }
    }

    /// <summary>
    /// WCAG contrast ratio between two colors, from 1 (identical) to 21.
    /// https://www.w3.org/TR/WCAG21/#dfn-contrast-ratio
    /// </summary>
    public static double Contrast(Rgb first, Rgb second)
    {
        var a = first.RelativeLuminance;
        var b = second.RelativeLuminance;
        // The 0.05 offset keeps the ratio finite for black. White on black gives 1.05 / 0.05 = 21,
        // and equal colours give 1 whatever they are.
        return (Math.Max(a, b) + 0.05) / (Math.Min(a, b) + 0.05);
    }
}

/// <summary>
/// The complete chrome color set for one theme. Both themes share the teal
/// identity; the accent is darker in light mode and lighter in dark mode so it
/// holds contrast against the surface it sits on.
/// </summary>
public sealed record Palette(
    bool IsDark,
    Rgb Canvas,
    Rgb Surface,
    Rgb Raised,
    Rgb Border,
    Rgb Foreground,
    Rgb Muted,
    Rgb SoftTeal,
    Rgb AccentText,
    Rgb Teal,
    Rgb Focus,
    Rgb CautionSurface,
    Rgb CautionBorder,
    Rgb CautionIcon,
    Rgb ButtonStart,
    Rgb ButtonEnd,
    Rgb OnButton)
{
    public static Palette Light { get; } = new(
        IsDark: false,
        Canvas: new Rgb(248, 250, 252),
        Surface: new Rgb(255, 255, 255),
        Raised: new Rgb(244, 246, 248),
        Border: new Rgb(228, 231, 237),
        Foreground: new Rgb(30, 45, 64),
        Muted: new Rgb(99, 107, 125),
        SoftTeal: new Rgb(236, 248, 246),
        AccentText: new Rgb(13, 116, 106),
        Teal: new Rgb(33, 171, 155),
        Focus: new Rgb(13, 148, 136),
        CautionSurface: new Rgb(254, 243, 214),
        CautionBorder: new Rgb(235, 209, 148),
        CautionIcon: new Rgb(180, 83, 9),
        ButtonStart: new Rgb(15, 118, 110),
        ButtonEnd: new Rgb(4, 120, 87),
        OnButton: new Rgb(255, 255, 255));

    public static Palette Dark { get; } = new(
        IsDark: true,
        Canvas: new Rgb(15, 23, 41),
        Surface: new Rgb(19, 30, 53),
        Raised: new Rgb(24, 37, 62),
        Border: new Rgb(30, 46, 71),
        Foreground: new Rgb(248, 250, 252),
        Muted: new Rgb(148, 163, 184),
        SoftTeal: new Rgb(25, 57, 58),
        AccentText: new Rgb(94, 234, 212),
        Teal: new Rgb(33, 171, 155),
        Focus: new Rgb(45, 212, 191),
        CautionSurface: new Rgb(56, 44, 22),
        CautionBorder: new Rgb(112, 86, 32),
        CautionIcon: new Rgb(251, 191, 36),
        ButtonStart: new Rgb(15, 118, 110),
        ButtonEnd: new Rgb(4, 120, 87),
        OnButton: new Rgb(255, 255, 255));

    /// <summary>
    /// Foreground-on-surface pairings that must meet the 4.5:1 minimum for body
    /// text. Every surface a pairing appears on is enumerated, since contrast is
    /// a property of the pair and not of either value alone.
    /// </summary>
    public IEnumerable<(string Name, Rgb Foreground, Rgb Surface)> TextPairs()
    {
        // Every pairing is listed against each of these four surfaces. Adding a surface here
        // checks all three text colours on it.
        foreach (var (surfaceName, surface) in new[]
        {
            ("canvas", Canvas),
            ("surface", Surface),
            ("raised", Raised),
            ("soft teal", SoftTeal),
        })
        {
            yield return ($"foreground on {surfaceName}", Foreground, surface);
            yield return ($"muted on {surfaceName}", Muted, surface);
            yield return ($"accent text on {surfaceName}", AccentText, surface);
        }

        // Only foreground and muted text are listed on the caution surface; accent text is not
        // paired with it.
        yield return ("foreground on caution", Foreground, CautionSurface);
        yield return ("muted on caution", Muted, CautionSurface);
        // A gradient's contrast is checked at both ends. Intermediate colours are not checked
        // separately.
        yield return ("button text on gradient start", OnButton, ButtonStart);
        yield return ("button text on gradient end", OnButton, ButtonEnd);
    }

    /// <summary>
    /// Non-text pairings that must meet the 3:1 minimum for UI components and
    /// graphical objects (WCAG 1.4.11), such as a focus ring against its backdrop.
    /// </summary>
    public IEnumerable<(string Name, Rgb Foreground, Rgb Surface)> GraphicPairs()
    {
        // Focus is checked only on canvas and surface, not on raised or soft teal.
        yield return ("focus ring on canvas", Focus, Canvas);
        yield return ("focus ring on surface", Focus, Surface);
        yield return ("caution icon on caution", CautionIcon, CautionSurface);
    }
}
