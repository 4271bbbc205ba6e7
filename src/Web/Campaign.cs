namespace FastOCR.Web;

/// <summary>
/// The nine approved public entry campaigns.
/// </summary>
public enum Campaign
{
    /// <summary>
    /// Nine members, matching the summary's count; keep both in step.
    /// </summary>
    Header,
    HelpMenu,
    StartScreen,
    UnsupportedLanguage,
    LowConfidence,
    ResultTranslate,
    ResultAiPolish,
    ResultBankStatement,
    NoText
}
