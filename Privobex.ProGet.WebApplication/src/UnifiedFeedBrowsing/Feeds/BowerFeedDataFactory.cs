/*
 * Adapts Bower feeds to the unified browsing model. It lists popular or matching packages, reduces
 * a URL identifier to a package name, and builds a package page with a repository link, management
 * URLs and a bower install command. Packages are treated as unversioned: identifiers carry only a
 * name, package info leaves Version null, and the file browser is hidden.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Bower;
using Privobex.ProGet.WebApplication.Pages.Bower.Packages;
using Privobex.ProGet.WebApplication.Pages.Help;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.Serialization;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.UnifiedFeedBrowsing.Feeds
{
    internal sealed class BowerFeedDataFactory : UnifiedFeedDataFactory<BowerFeed>
    {
        /// <summary>
        /// Promotion and versions are turned off for Bower; dependencies keep the base default of
        /// supported.
        /// </summary>
        public override bool SupportsPackagePromotion => false;
        public override bool HasVersions => false;

        public override UnifiedBrowseFeedData GetBrowseData(BowerFeed feed)
        {
            return new UnifiedBrowseFeedData(feed)
            {
                AddPackageUrl = AddBowerPackagePage.BuildUrl(feed.FeedId)
            };
        }

        public override Task<GetPackagesResult> GetPackagesAsync(BowerFeed feed, string searchTerm, int count)
        {
            // A null, empty or whitespace term lists popular packages; any other term runs a
            // search. Count is passed to both.
            var packages = string.IsNullOrWhiteSpace(searchTerm) ? feed.GetPopularPackages(count) : feed.Search(searchTerm, count);
            var items = from p in packages
                        select new UnifiedPackageData
                        {
                            // Listing entries carry no version. The hit count is formatted with
                            // group separators in the current culture, so 12345 becomes "Hits:
                            // 12,345".
                            Title = p.Name,
                            DetailsUrl = PackageOverviewPage.BuildUrl(feed, null, p.Name),
                            Local = p.IsLocal,
                            Description = "Hits: " + p.Hits.ToString("#,##0")
                        };
            // ToList runs the query now, so the feed is read before the task is returned rather
            // than when the result is enumerated.
            return Task.FromResult(new GetPackagesResult { Packages = items.ToList() });
        }

        public override UnifiedPackageId ParsePackageIdentifier(string urlPackageVersionIdentifier)
        {
            // Only the first segment is kept, so "jquery/1.2.3" yields the name "jquery". An empty
            // input or a leading slash leaves an empty first segment and throws FormatException.
            var versionParts = urlPackageVersionIdentifier.Split('/');
            string name = versionParts.FirstOrDefault();
            if (string.IsNullOrEmpty(name))
                throw new FormatException("Invalid package name.");

            return new UnifiedPackageId
            {
                Name = name
            };
        }

        public override Task<UnifiedPackageInfo> GetPackageAsync(BowerFeed feed, UnifiedPackageId packageId)
        {
            var package = feed.TryGetPackage(packageId.Name);
            // A missing package returns a Task holding null.
            if (package == null)
                return Task.FromResult<UnifiedPackageInfo>(null);

            return Task.FromResult(new UnifiedPackageInfo
            {
                Id = package.Name,
                Name = package.Name,
                Title = package.Name,
                Version = null,
                Local = package.IsLocal,
                DeleteUrl = DeleteBowerPackagePage.BuildUrl(feed.FeedId, package.Name),
                PullUrl = PullBowerPackagePage.BuildUrl(feed.FeedId, package.Name),
                EditUrl = CreateOrEditBowerPackagePage.BuildUrl(feed.FeedId, package.Name),
                HideFileBrowser = true,
                AdditionalInformation = new[]
                {
                    new TitledText
                    {
                        // The repository URL serves as both the link target and the link text. It
                        // is wrapped in a paragraph, sent as HTML and opens in a new window.
                        Title = "Repository",
                        Text = new FormattedText
                        {
                            Text = new P(new A(package.RepositoryUrl, package.RepositoryUrl) { Target = "_blank" }).ToString(),
                            Format = TextFormat.Html
                        }
                    }
                },
                InstallationInstructions = new[]
                {
                    new InstallationInstructions
                    {
                        // There is a single install tab. The caption and the command both use the
                        // package name, for example "bower install jquery".
                        TabTitle = "Install via bower Client",
                        ConfigurationHelpUrl = BowerConfigHelpPage.BuildUrl(feed.FeedName),
                        Caption = $"To install {package.Name}, run the following command after configuring bower:",
                        CommandText = new FormattedText
                        {
                            Text = $"bower install {package.Name}"
                        }
                    }
                }
            });
        }
    }
}
