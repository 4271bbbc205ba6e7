/*
 * Checks WebLinks. Each campaign link carries source, medium and the lowercased campaign name as
 * utm_ query parameters, and an empty path gives the site root. Language pages use the
 * unsupported-language campaign, and FromCampaignName matches enum names, returning null for
 * unknown ones.
 */
using FastOCR.Web;

namespace FastOCR.Tests;

public sealed class WebTests
{
    [Fact]
    public void CampaignLinksAreBuiltAndFoundByName()
    {
        Assert.Equal("https://fastocr.example/?utm_source=fastocr-app&utm_medium=desktop&utm_campaign=helpmenu",
            WebLinks.Build(Campaign.HelpMenu, "").AbsoluteUri);
        Assert.Equal("https://fastocr.example/languages/hebrew?utm_source=fastocr-app&utm_medium=desktop&utm_campaign=unsupportedlanguage",
            WebLinks.ForLanguage("hebrew").AbsoluteUri);
        Assert.Equal(WebLinks.Build(Campaign.StartScreen, ""), WebLinks.FromCampaignName("StartScreen"));
        Assert.Null(WebLinks.FromCampaignName("Nowhere"));
    }
}
