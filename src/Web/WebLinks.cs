namespace FastOCR.Web;

/// <summary>
/// Addresses on the FastOCR website, each tagged with the campaign that led there.
/// </summary>
public static class WebLinks
{
    private const string Site = "https://fastocr.example/";

    /// <summary>The page about an unsupported language.</summary>
    public static Uri ForLanguage(string slug) =>
        Build(Campaign.UnsupportedLanguage, "languages/" + Uri.EscapeDataString(slug));

    /// <summary>A page of the site, <paramref name="path"/> relative to its root ("" for the home page).</summary>
    public static Uri Build(Campaign campaign, string path) =>
        new($"{Site}{path.TrimStart('/')}?utm_source=fastocr-app&utm_medium=desktop&utm_campaign={campaign.ToString().ToLowerInvariant()}");

    /// <summary>The home page for a campaign named as in <see cref="Campaign"/>; null when no campaign has that name.</summary>
    public static Uri? FromCampaignName(string name)
    {
        foreach (var campaign in Enum.GetValues<Campaign>())
        {
            if (string.Equals(campaign.ToString(), name, StringComparison.OrdinalIgnoreCase))
            {
                return Build(campaign, "");
            }
        }
        return null;
    }
}
