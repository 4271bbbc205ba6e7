using System.Reflection;
using System.Runtime.InteropServices;

namespace FastOCR.Web;

/// <summary>
/// The email a user sends to report a problem.
/// </summary>
public static class ProblemReport
{
    private const string Address = "support@fastocr.example";

    /// <summary>Shown when no email app takes the report.</summary>
    public const string NoMailAppMessage =
        "No email app is set up on this PC. Write to " + Address + " and describe what happened.";

    /// <summary>A mailto address whose body names this version of FastOCR and of Windows.</summary>
    public static Uri CurrentMailtoUrl()
    {
        var version = (Assembly.GetEntryAssembly() ?? typeof(ProblemReport).Assembly).GetName().Version;
        string body = $"What happened:\n\n\nFastOCR {version}\n{RuntimeInformation.OSDescription}";
        return new Uri($"mailto:{Address}?subject={Uri.EscapeDataString("FastOCR problem report")}"
            + $"&body={Uri.EscapeDataString(body)}");
    }
}
