/*
 * Adapts a RubyGems feed to the unified package-browsing model. A blank search lists popular gems,
 * and any other search term runs a query. URL identifiers split into a name and an optional
 * combined version-platform string. The detail view is built from three sequential feed lookups:
 * the specific version and platform, the gem-level record, and every version of the gem. Together
 * these fill version summaries, management links, optional project links, the install command and
 * the dependency groups.
 */
using System;
using System.Linq;
using System.Text;
using System.Web;
using Privobex.Documentation;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.ProGet.Feeds.RubyGems;
using RubyGems = Privobex.ProGet.WebApplication.Pages.RubyGems.Gems;

namespace Privobex.ProGet.WebApplication.UnifiedFeedBrowsing.Feeds
{
    internal sealed class RubyGemsFeedDataFactory : UnifiedFeedDataFactory<RubyGemsFeed>
    {
        public override UnifiedBrowseFeedData GetBrowseData(RubyGemsFeed feed)
        {
            return new UnifiedBrowseFeedData(feed)
            {
                AddPackageUrl = RubyGems.AddGemPage.BuildUrl(feed.FeedId)
            };
        }

        public override async System.Threading.Tasks.Task<GetPackagesResult> GetPackagesAsync(RubyGemsFeed feed, string searchTerm, int count)
        {
            // A null, empty or whitespace-only term selects the popular list instead of a search.
            // Both calls receive the same count limit.
            var task = string.IsNullOrWhiteSpace(searchTerm) ? feed.GetPopularGemsAsync(count) : feed.SearchGemsAsync(searchTerm, count);
            var gems = await task;
            // Local is true only for gems that are local and not cached, so cached copies of
            // remote gems are not shown as local. The platform takes the group position in the
            // details URL.
            var packages = gems.Select(
                    p => new UnifiedPackageData
                    {
                        Title = p.Name,
                        Version = p.Version.ToString(),
                        Local = p.IsLocal && !p.IsCached,
                        Description = p.Info,
                        DetailsUrl = Pages.Packages.PackageOverviewPage.BuildUrl(feed, p.Platform, p.Name, p.Version.ToString())
                    }
                ).ToList();

            return new GetPackagesResult { Packages = packages };
        }

        public override UnifiedPackageId ParsePackageIdentifier(string urlPackageVersionIdentifier)
        {
            // Unlike the RPM parser, empty segments are kept, and each segment is unescaped after
            // the split. "rails/7.0.0" gives Name "rails" and Version "7.0.0". "rails" gives a
            // null Version through ElementAtOrDefault. Three or more segments throw.
            var ids = urlPackageVersionIdentifier.Trim().Split('/').Select(Uri.UnescapeDataString).ToArray();
            if (ids.Length > 2)
                throw new FormatException("Invalid URL format.");

            return new UnifiedPackageId
            {
                Name = ids[0],
                Version = ids.ElementAtOrDefault(1)
            };
        }

        public override async System.Threading.Tasks.Task<UnifiedPackageInfo> GetPackageAsync(RubyGemsFeed feed, UnifiedPackageId packageId)
        {
            // The identifier's version text carries both a version and a platform. Both are parsed
            // out here because the version lookup needs each one separately.
            var id = RubyGemVersionPlatform.Parse(packageId.Version);
            // A missing version or a missing gem record throws InvalidOperationException, unlike
            // the RPM factory, which returns null.
            var gem = await feed.TryGetGemVersionAsync(packageId.Name, id.Version, id.Platform);
            if (gem == null)
                throw new InvalidOperationException("Gem not found.");

            var info = await feed.TryGetGemAsync(packageId.Name);
            if (info == null)
                throw new InvalidOperationException("Gem not found.");

            var versions = await feed.GetAllVersionsOfGemAsync(packageId.Name);

            return new UnifiedPackageInfo
            {
                Id = gem.Name,
                Name = gem.Name,
                Title = gem.Name + " " + gem.Version + (gem.Platform != "ruby" ? " " + gem.Platform : string.Empty),
                Version = gem.Version,
                LatestVersion = versions.Where(v => !v.IsYanked && !v.Version.IsPrerelease).Max(v => v.Version),
                AbsoluteLatestVersion = versions.Where(v => !v.IsYanked).Max(v => v.Version),
                PackageIdentifier = gem,
                Cached = gem.IsCached,
                Local = gem.IsLocal,
                Description = new FormattedText
                {
                    Text = gem.Description,
                    Format = TextFormat.Markdown
                },
                LastUpdatedDate = gem.CreatedAt.UtcDateTime,
                DownloadCount = gem.DownloadCount,
                SHA1Hash = HexString.Parse(gem.SHA).ToByteArray(),
                DownloadUrl = feed.RelativeFeedApiUrl + gem.FeedRelativeGemUrl(),
                EditUrl = RubyGems.EditGemExtendedDataPage.BuildUrl(feed.FeedId, gem.Name),
                PullUrl = RubyGems.PullGemPage.BuildUrl(feed.FeedId, gem.Name, gem.Version.ToString(), gem.Platform),
                DeleteUrl = RubyGems.DeleteGemPage.BuildUrl(feed.FeedId, gem.Name, gem.Version.ToString(), gem.Platform),
                UnlistUrl = RubyGems.YankGemPage.BuildUrl(feed.FeedId, gem.Name, gem.Version.ToString(), gem.Platform, !gem.IsYanked),
                ListOrUnlist = gem.IsYanked ? "Unyank" : "Yank",
                ProjectUrl = info.ProjectUrl,
                Licenses = gem.Licenses,
                StatisticsUrl = Pages.Packages.xOldPackageVersionStatisticsPage.BuildUrl(feed.FeedId, gem.Name, gem.Version.ToString(), versions.Count),
                AdditionalInformation = new[]
                {
                    new TitledText
                    {
                        Title = "Authors",
                        Text = new FormattedText { Format = TextFormat.Text, Text = string.Join(", ", gem.Authors) }
                    },
                    FormatUrl("Homepage", info.HomepageUrl),
                    FormatUrl("Bug tracker", info.BugTrackerUrl),
                    FormatUrl("Documentation", info.DocumentationUrl),
                    FormatUrl("Source code", info.SourceCodeUrl),
                    FormatUrl("Mailing list", info.MailingListUrl),
                    FormatUrl("Wiki", info.WikiUrl)
                }.Where(t => t != null),
                InstallationInstructions = new[]
                {
                    new InstallationInstructions
                    {
                        TabTitle = "Install via Gem",
                        Caption = "To install " + gem.Name + ", run the following command after configuring Gem:",
                        ConfigurationHelpUrl = Pages.Help.RubyGemsConfigHelpPage.BuildUrl(feed.FeedId),
                        CommandText = new FormattedText
                        {
                            Format = TextFormat.Text,
                            Text = GetInstallationInstructions(gem.Name, gem.Version, gem.Platform)
                        }
                    }
                },
                DependencyGroups = new[]
                {
                    new DependencyGroup()
                    {
                        Title = "Development Dependencies",
                        Dependencies = gem.DevelopmentDependencies.Select(d => new Dependency
                        {
                            Link = new Link { Text = d.Name },
                            Version = d.Requirements
                        })
                    },
                    new DependencyGroup()
                    {
                        Title = "Runtime Dependencies",
                        Dependencies = gem.RuntimeDependencies.Select(d => new Dependency
                        {
                            Link = new Link { Text = d.Name },
                            Version = d.Requirements
                        })
                    }
                },
                OtherVersions = versions.Select(
                        p => new UnifiedPackageVersion
                        {
                            VersionNumber = new RubyGemVersionPlatform(p.Version, p.Platform).ToString(),
                            ViewPackageUrl = Pages.Packages.xOldPackageVersionPage.BuildRubyGemsUrl(feed.FeedName, packageId.Name, p.Version.ToString(), p.Platform),
                            DownloadCount = p.DownloadCount
                        }
                    )
            };
        }

        public override async System.Threading.Tasks.Task<string> GetLatestVersionAsync(RubyGemsFeed feed, UnifiedPackageId packageId, bool stable)
        {
            // Uses the gem-level record and returns its version string, or null when the gem or
            // its version is missing.
            var gem = await feed.TryGetGemAsync(packageId.Name);
            return gem?.Version?.ToString();
        }


        private static TitledText FormatUrl(string title, string url)
        {
            // Blank or whitespace URLs return null, which the caller filters out of the additional
            // information.
            if (string.IsNullOrWhiteSpace(url))
                return null;

            return new TitledText
            {
                Title = title,
                Text = new FormattedText
                {
                    Format = TextFormat.Html,
                    Text = "<p><a target=\"_blank\" href=\"" + HttpUtility.HtmlAttributeEncode(url) + "\">" + HttpUtility.HtmlEncode(url) + "</a></p>"
                }
            };
        }
        private static string GetInstallationInstructions(string name, RubyGemVersion version, string platform)
        {
            var result = new StringBuilder();
            result.Append("gem install ");
            result.Append(name);
            result.Append(" -v ");
            result.Append(version);
            // The platform flag is added only for non-"ruby" platforms. For example, name
            // "nokogiri", version 1.15.0 and platform "x86_64-linux" give "gem install nokogiri -v
            // 1.15.0 --platform x86_64-linux", while platform "ruby" gives just "gem install
            // nokogiri -v 1.15.0".
            if (platform != "ruby")
            {
                result.Append(" --platform ");
                result.Append(platform);
            }

            return result.ToString();
        }

        public override object ParseVersion(string versionText)
        {
            // Returns the parsed RubyGemVersion as an object, so the shared base can handle
            // versions without knowing the RubyGems version type.
            return RubyGemVersion.Parse(versionText);
        }
    }
}
