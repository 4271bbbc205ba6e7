using FastOCR.Languages;

namespace FastOCR.UI
{
    public static class LanguageOffer
    {
        /// <summary>
        /// Catalog packs for the user's Windows language that are installable but
        /// not installed. <paramref name="installedTags"/> must be the single shared
        /// snapshot (see <see cref="MainViewModel.InstalledTags"/>): taking it twice
        /// can straddle a background scan completing and misclassify a pack as
        /// missing while it is already installed.
        /// </summary>
        public static IReadOnlyList<LanguagePack> MissingFromUserLanguages(
            IReadOnlyCollection<string> installedTags,
            IEnumerable<string> userLanguages)
        {
            // Catalog tags are matched with the same rule as installed tags, so a user language
            // such as a regional variant resolves to a catalog pack.
            var catalogTags = LanguageCatalog.Packs.Select(p => p.ApiTag).ToArray();
            var result = new List<LanguagePack>();
            foreach (var language in userLanguages)
            {
                // A language already covered by an installed pack is skipped even if the catalog
                // has a closer match.
                if (LanguageCatalog.MatchInstalled(language, installedTags) != null)
                    continue;
                if (LanguageCatalog.MatchInstalled(language, catalogTags) is not { } tag)
                    continue;
                // Two user languages can resolve to one pack; it is offered once, in first-seen
                // order.
                if (LanguageCatalog.FindPack(tag) is { } pack && !result.Contains(pack))
                    result.Add(pack);
            }
            return result;
        }
    }
}
