namespace FastOCR.Layout;

/// <summary>A failure reported by the layout library, or its absence: <see cref="Code"/> is the
/// library's error code (for example "unavailable", "invalid_input", "internal").</summary>
public sealed partial class LayoutException
{
    public LayoutException(string code, string message) : base(message)
    {
        Code = code;
    }
}
