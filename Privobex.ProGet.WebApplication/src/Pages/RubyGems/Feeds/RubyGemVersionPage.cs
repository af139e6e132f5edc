/*
 * Shows a single version of a gem. The page URL holds feed name, gem name and a version segment
 * with an optional platform suffix; BuildUrl writes it and ParsedPackage reads the last two
 * segments back. GetAjaxMethod hands the base page GetGemAsync. That method checks view rights,
 * loads the version, the gem-level info and all versions, and flattens them into one
 * UnifiedPackageInfo. The result also carries links to the edit, pull, delete, yank and statistics
 * pages, an install command, dependency groups and links to other versions. Failures are returned
 * as an error message.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Pages.RubyGems.Gems;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.RubyGems.Feeds
{
    /// <summary>
    /// Requires exactly three segments after "/gems-feeds" (feed, gem name, version with optional
    /// platform), with an optional trailing slash.
    /// </summary>
    [RegexUrl("/gems-feeds", "(?>/[^/]+/[^/]+/[^/]+/?)$")]
    [SecuredTaskRequired(SecuredTask.Feeds_ViewFeed)]
    internal sealed class RubyGemVersionPage : PackageVersionPage
    {
        /// <summary>
        /// The platform is appended after a hyphen unless it is null, empty or "ruby" in any case.
        /// For example, ("main", "nokogiri", "1.15.0", "x86_64-linux") gives
        /// "/gems-feeds/main/nokogiri/1.15.0-x86_64-linux". EscapeDataString also escapes '/', so
        /// each value stays inside its own segment.
        /// </summary>
        public static string BuildUrl(string feedName, string packageName, string packageVersion, string platform = null)
        {
            string urlVersion = Uri.EscapeDataString(packageVersion);
            if (!string.IsNullOrEmpty(platform) && !string.Equals(platform, "ruby", StringComparison.OrdinalIgnoreCase))
                urlVersion += "-" + Uri.EscapeDataString(platform);

            return "/gems-feeds/" + Uri.EscapeDataString(feedName) + "/" + Uri.EscapeDataString(packageName) + "/" + urlVersion;
        }

        protected override Func<int, string, Task<object>> GetAjaxMethod() => GetGemAsync;

        /// <summary>
        /// Promotion parses the URL identifier the same way as GetGemAsync, so both accept and
        /// reject the same inputs.
        /// </summary>
        protected override ICommonPackageId GetPackagePromotionIdentifier(string urlPackageVersionIdentifier)
        {
            return new ParsedPackage(urlPackageVersionIdentifier);
        }

        [AjaxMethod]
        [ForceManualTaskValidation]
        private static async Task<object> GetGemAsync(int feedId, string urlPackageVersionIdentifier)
        {
            try
            {
                WebUserContext.ValidatePrivileges(SecuredTask.Feeds_ViewFeed, feedId);
                // A malformed identifier throws here and ends up in the catch below as an error
                // message.
                var packageId = new ParsedPackage(urlPackageVersionIdentifier);

                using (var feed = RubyGemsFeed.GetRubyGemsFeed(feedId))
                {
                    // Both the specific version and the gem-level record must exist. A missing one
                    // yields the same "Gem not found." message, because the page reads fields from
                    // both.
                    var gem = await feed.TryGetGemVersionAsync(packageId.Name, packageId.Version, packageId.Platform);
                    if (gem == null)
                        throw new InvalidOperationException("Gem not found.");

                    var info = await feed.TryGetGemAsync(packageId.Name);
                    if (info == null)
                        throw new InvalidOperationException("Gem not found.");

                    var versions = await feed.GetAllVersionsOfGemAsync(packageId.Name);

                    // Title appends the platform when it differs from "ruby", compared
                    // case-sensitively here. UnlistUrl passes the inverse of IsYanked, so the yank
                    // page receives the opposite of the gem's current state.
                    return new GetPackageResult
                    {
                        Package = new UnifiedPackageInfo
                        {
                            Title = gem.Name + " " + gem.Version + (gem.Platform != "ruby" ? " " + gem.Platform : string.Empty),
                            Version = gem.Version.ToString(),
                            Cached = gem.IsCached,
                            Local = gem.IsLocal,

                            Description = new FormattedText { Text = gem.Description, Format = TextFormat.Markdown },
                            LastUpdatedDate = WUtil.FormatUtcDateTime(gem.CreatedAt.UtcDateTime, DateTimeFormat.Full),
                            DownloadCount = gem.DownloadCount,
                            DownloadUrl = feed.ProGetBaseUrl + gem.FeedRelativeGemUrl(),
                            EditUrl = EditGemExtendedDataPage.BuildUrl(feed.FeedId, gem.Name),
                            PullUrl = PullGemPage.BuildUrl(feed.FeedId, gem.Name, gem.Version.ToString(), gem.Platform),
                            DeleteUrl = DeleteGemPage.BuildUrl(feed.FeedId, gem.Name, gem.Version.ToString(), gem.Platform),
                            UnlistUrl = YankGemPage.BuildUrl(feed.FeedId, gem.Name, gem.Version.ToString(), gem.Platform, !gem.IsYanked),

                            ProjectUrl = info.ProjectUrl,
                            Licenses = gem.Licenses
                                .Select(l => new Link { Text = l }),
                            StatisticsUrl = PackageStatisticsPage.BuildUrl(feed.FeedId, gem.Name, gem.Version.ToString()),
                            AdditionalInformation = new[]
                            {
                                new TitledText { Title = "Authors", Text = new FormattedText { Format = TextFormat.Text, Text = string.Join(", ", gem.Authors) } },
                                FormatUrl("Homepage", AH.CoalesceString(info.HomepageUrl)),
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
                                    // The command text comes from GetInstallationInstructions and
                                    // pins both version and, where needed, platform.
                                    TabTitle = "Install via Gem",
                                    Caption = "To install "+gem.Name+", run the following command after configuring Gem:",
                                    ConfigurationHelpUrl = Pages.Help.RubyGemsConfigHelpPage.BuildUrl(feed.FeedId),
                                    CommandText = new FormattedText { Format = TextFormat.Text, Text = GetInstallationInstructions(gem.Name, gem.Version, gem.Platform) }
                                }
                            },
                            DependencyGroups = new[]
                            {
                                new DependencyGroup
                                {
                                    // Both dependency groups are always emitted, even when their
                                    // dependency lists are empty.
                                    Title = "Development Dependencies",
                                    Dependencies = gem.DevelopmentDependencies
                                        .Select(d => new Dependency
                                        {
                                            Link = new Link { Text = d.Name },
                                            Version = d.Requirements
                                        }
                                        )
                                },
                                new DependencyGroup
                                {
                                    Title = "Runtime Dependencies",
                                    Dependencies = gem.RuntimeDependencies
                                        .Select(
                                            d => new Dependency
                                            {
                                                Link = new Link { Text = d.Name },
                                                Version = d.Requirements
                                            }
                                        )
                                }
                            },
                            OtherVersions = versions
                                .Select(p => new Link { Href = BuildUrl(feed.FeedName, packageId.Name, p.Version.ToString(), p.Platform), Text = new RubyGemVersionPlatform(p.Version, p.Platform).ToString() })
                        }
                    };
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a bad URL, a missing gem or a denied privilege, is
                // reported with ex.Message and no Package.
                return new GetPackageResult
                {
                    Messages = new MessageData[]
                    {
                        new MessageData()
                        {
                            Class = "error",
                            Text = "An error occurred getting the gem: " + ex.Message
                        }
                    }
                };
            }
        }
        /// <summary>
        /// A null or blank URL returns null, which the Where filter in GetGemAsync drops. The URL
        /// is attribute-encoded for href and HTML-encoded for the link text, so "a&amp;b" appears
        /// as "a&amp;amp;b" in both places.
        /// </summary>
        private static TitledText FormatUrl(string title, string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return null;

            return new TitledText
            {
                Title = title,
                Text = new FormattedText
                {
                    Format = TextFormat.Html,
                    Text = string.Format("<p><a target=\"_blank\" href=\"{0}\">{1}</a></p>", HttpUtility.HtmlAttributeEncode(url), HttpUtility.HtmlEncode(url))
                }
            };
        }
        /// <summary>
        /// A version printing as "7.1.0" on platform "ruby" gives "gem install rails -v 7.1.0". On
        /// "java" the result is "gem install rails -v 7.1.0 --platform java".
        /// </summary>
        private static string GetInstallationInstructions(string name, RubyGemVersion version, string platform)
        {
            var sb = new StringBuilder();
            sb.Append("gem install ");
            sb.Append(name);
            sb.Append(" -v ");
            sb.Append(version.ToString());
            if (platform != "ruby")
            {
                sb.Append(" --platform ");
                sb.Append(platform);
            }
            return sb.ToString();
        }

        /// <summary>
        /// The identifier is trimmed, split on '/', and each piece is unescaped. It must give
        /// exactly two pieces, name and version segment; any other count throws ArgumentException.
        /// For example, "nokogiri/1.15.0-x86_64-linux" gives name "nokogiri", and the second piece
        /// goes to RubyGemVersionPlatform.Parse.
        /// </summary>
        private sealed class ParsedPackage : ICommonPackageId
        {
            public ParsedPackage(string urlPackageVersionIdentifier)
            {
                var split = urlPackageVersionIdentifier.Trim().Split('/').Select(Uri.UnescapeDataString).ToArray();
                if (split.Length != 2)
                    throw new ArgumentException("Invalid URL format.");

                this.Name = split[0];

                var vp = RubyGemVersionPlatform.Parse(split[1]);
                this.Version = vp.Version;
                this.Platform = vp.Platform;
            }

            public string Name { get; }
            public RubyGemVersion Version { get; }
            public string Platform { get; }

            /// <summary>
            /// Explicit implementations report no group and expose the version as a string for
            /// callers that see only ICommonPackageId.
            /// </summary>
            string ICommonPackageId.Group => null;
            string ICommonPackageId.Version => this.Version.ToString();
        }
    }
}
