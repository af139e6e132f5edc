/*
 * Builds what the unified feed pages show for a Debian feed: the apt source line, a searched or
 * popularity-sorted package list, one package's detail view, the latest version, and package
 * identifiers parsed from URLs. Each async method casts the Feed to DebianFeed and looks packages
 * up by group, name and architecture, taking the last two from a package name written as
 * "name:arch". GetPackageAsync does the most work: it finds the exact version, reads the license
 * from the stored package file, resolves each relation field into linked dependencies and builds
 * HTML apt commands. The only shared state is the static SkipKeysForMetadata list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Privobex.ProGet.Extensibility.PackageStores;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Debian;
using Privobex.ProGet.WebApplication;
using Privobex.ProGet.WebApplication.Pages.Debian.Feeds;
using Privobex.ProGet.WebApplication.Pages.Debian.Packages;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.WebApplication.UnifiedFeedBrowsing.Feeds;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.UnifiedFeedBrowsing.Feeds
{
    internal sealed class DebianFeedDataFactory : UnifiedFeedDataFactory
    {
        /// <summary>
        /// These control fields are left out of the free-form Metadata dictionary; the eight
        /// relation keys are the same ones the dependency loop in GetPackageAsync reads.
        /// </summary>
        private static readonly string[] SkipKeysForMetadata = { "Package", "Architecture", "Version", "Description", "Filename", "Depends", "Recommends", "Suggests", "Pre-Depends", "Conflicts", "Breaks", "Provides", "Replaces" };

        public override bool HasVersions => true;

        internal static string GetFeedDebPrefix(Feed feed)
        {
            // if anonymous users cannot download packages, add username / password placeholders
            var securityPassed = new UserContext(Privobex.Extensibility.UserDirectories.UserDirectory.AnonymousUser)
                .CanPerformTask(new ScopedTask(ProGetSecuredTask.Feeds_DownloadPackage, feed.FeedId));

            var strBaseUrl = SDK.BaseUrl; 

            if (!securityPassed)
                strBaseUrl = strBaseUrl?.Replace("//", $"//{(WebUserContext.IsAnonymous ? "<user>" : Uri.EscapeDataString(WebUserContext.UserInfo.Name))}:<password>@");

            return "deb " + strBaseUrl + " " + feed.FeedName;
        }
        public override UnifiedBrowseFeedData GetBrowseData(Feed feed)
        {
            // Blocks on the async component list because this override is synchronous.
            IList<string> allComponents = ((DebianFeed)feed).ListComponentsAsync().GetAwaiter().GetResult();

            return new UnifiedBrowseFeedData(feed)
            {
                ApiEndpointUrl = string.Join(" ", (new[] { GetFeedDebPrefix(feed) }).Concat(allComponents)),
                AddPackageUrl = AddDebianPackagePage.BuildUrl(feed.FeedId)
            };
        }
        public override async Task<UnifiedPackageInfo> GetPackageAsync(Feed feed, UnifiedPackageId packageId)
        {
            var debianFeed = (DebianFeed)feed;

            // The name must contain exactly one colon ("curl:amd64"); none or several gives null.
            var parts = packageId.Name.Split(':');
            if (parts.Length != 2) return null;
            var allPackages = await debianFeed.GetPackageVersionsAsync(packageId.Group, parts[0], parts[1]).ConfigureAwait(false);
            // Matches the version string exactly, not a parsed DebianVersion.
            var package = allPackages.FirstOrDefault(p => p.Version == packageId.Version);
            if (package == null) return null;

            // amd64 and all get no multiarch setup; any other architecture, such as arm64, gets a
            // "sudo dpkg --add-architecture arm64<br/>" line and a ":arm64" suffix. Values are
            // HTML-encoded because the command text is Html.
            string aptArchPrefix = package.Architecture == "amd64" || package.Architecture == "all" ? string.Empty : "sudo dpkg --add-architecture " + HttpUtility.HtmlEncode(package.Architecture) + "<br/>";
            string aptArchSuffix = package.Architecture == "amd64" || package.Architecture == "all" ? string.Empty : (":" + HttpUtility.HtmlEncode(package.Architecture));
            // Only the first entry of allPackages is installed without a pin; any other gets
            // "=version", such as "=1.2-3".
            string aptVerSuffix = allPackages.First() == package ? string.Empty : ("=" + HttpUtility.HtmlEncode(package.Version));

            IEnumerable<string> license = null;
            // When no stream comes back, license stays null and the view gets no license list.
            using (var fileStream = await debianFeed.OpenPackageAsync(new PackageStorePackageId(package.Component, package.Name, package.Version, package.Architecture), OpenPackageOptions.DoNotUseConnectors).ConfigureAwait(false))
            {
                if (fileStream != null)
                {
                    var licenseInfo = await DebianLicenseInfo.ReadAsync(fileStream).ConfigureAwait(false);
                    // Flattens the combined license lists and drops repeated entries.
                    license = licenseInfo?.Combined.SelectMany(l => l).Distinct();
                }
            }

            var dependencyGroups = new List<DependencyGroup>();
            // Groups appear in this fixed order, and a key missing from the package adds no group
            // at all.
            foreach (var groupType in new[] { "Depends", "Recommends", "Suggests", "Pre-Depends", "Conflicts", "Breaks", "Provides", "Replaces" })
            {
                if (!package.ContainsKey(groupType))
                    continue;

                var dependencies = new List<Dependency>();
                // Each comma-separated entry becomes one Dependency.
                foreach (var dependency in package[groupType].Split(','))
                {
                    if (groupType == "Provides")
                    {
                        // virtual dependencies can't be resolved; display the raw value
                        dependencies.Add(new Dependency { Link = new Link { Text = dependency.Trim() } });
                        continue;
                    }

                    // The constraint runs from the first '(' to the end, so "libc6 (>= 2.34)"
                    // gives versionMatch "(>= 2.34)" and name part "libc6 ". Without '(' the
                    // matcher is built from null and the shown version is "any".
                    int i = dependency.IndexOf('(');
                    string versionMatch = (i == -1) ? null : dependency.Substring(i).Trim();
                    var versionIsMatch = DebianVersion.CreateMatcher(versionMatch);

                    List<Link> links = new List<Link>();

                    string csv = (i == -1) ? dependency : dependency.Substring(0, i);
                    // Alternatives split on '|' each get their own link under one Dependency, so
                    // "default-mta | mail-transport-agent" gives two links sharing the same
                    // constraint.
                    foreach (var dep in csv.Split('|'))
                    {
                        // A name without a colon is looked up with a null architecture; the group
                        // is always null here.
                        var nameParts = dep.Trim().Split(':');
                        var relatedPackages = await debianFeed.GetPackageVersionsAsync(null, nameParts[0], nameParts.Length == 2 ? nameParts[1] : null).ConfigureAwait(false);
                        // The highest DebianVersion that passes the constraint wins, with
                        // architecture as a tie-break; when nothing matches, Href stays null and
                        // only the text is shown.
                        var bestMatch = relatedPackages
                            .Where(pkg => versionIsMatch(pkg.DebianVersion))
                            .OrderByDescending(pkg => pkg.DebianVersion)
                            .ThenByDescending(pkg => AH.Switch<string, int>(pkg.Architecture)
                                .Case(package.Architecture, 2)
                                .Case("all", 1)
                                .Default(0))
                            .FirstOrDefault();

                        links.Add(new Link
                        {
                            Text = dep.Trim(),
                            Href = bestMatch == null ? null : xOldPackageVersionPage.BuildDebianUrl(feed.FeedName, bestMatch.Component, bestMatch.Name, bestMatch.Architecture, bestMatch.Version)
                        });
                    }

                    dependencies.Add(
                        new Dependency
                        {
                            Links = links,
                            Version = versionMatch ?? "any"
                        }
                    );
                }

                dependencyGroups.Add(new DependencyGroup
                {
                    Title = groupType,
                    Dependencies = dependencies
                });
            }

            // Name and Title carry the architecture, for example "curl:arm64 (main) 7.88.1-10".
            return new UnifiedPackageInfo
            {
                Id = package.Name,
                Name = package.Name + ":" + package.Architecture,
                Version = package.DebianVersion,
                PackageIdentifier = package,
                SHA1Hash = package.Sha1?.ToByteArray(),
                Title = package.Name + ":" + package.Architecture + " (" + package.Component + ") " + package.Version,
                Description = new FormattedText { Format = TextFormat.Plain, Text = package.Description },
                Cached = package.RawData?.Cached_Indicator == true,
                Local = package.Connector == null,
                DownloadCount = package.RawData?.Download_Count,
                DownloadUrl = "/debian-feeds/" + feed.FeedName + "/" + package.Component + "/" + package.Name + "/" + package.Architecture + "/" + package.Name + "_" + package.Architecture + "_" + package.Version + ".deb",
                PullUrl = package.RawData?.Cached_Indicator != false ? PullDebianPackagePage.BuildUrl(feed.FeedId, package.Component, package.Name, package.Architecture, package.Version) : null,
                DeleteUrl = package.RawData?.Cached_Indicator == false ? DeleteDebianPackagePage.BuildUrl(feed.FeedId, package.Component, package.Name, package.Architecture, package.Version) : null,
                Licenses = license,
                HideFileBrowser = true,
                InstallationInstructions = new[]
                {
                    new InstallationInstructions
                    {
                        TabTitle = "apt",
                        CommandText = new FormattedText
                        {
                            Format = TextFormat.Html,
                            Text = aptArchPrefix + "sudo apt update<br/>sudo apt install \"" + HttpUtility.HtmlEncode(package.Name) + aptArchSuffix + aptVerSuffix + "\""
                        },
                        ConfigurationHelpUrl = DebianSetupHelpPage.BuildUrl(feed.FeedId),
                    }
                },
                OtherVersions = allPackages.Select(p => new UnifiedPackageVersion
                {
                    VersionNumber = p.Version,
                    ViewPackageUrl = (p == package) ? null : xOldPackageVersionPage.BuildDebianUrl(feed.FeedName, p.Component, p.Name, p.Architecture, p.Version),
                    DownloadCount = p?.RawData?.Download_Count
                }),
                DependencyGroups = dependencyGroups,
                Metadata = package.Where(p => !SkipKeysForMetadata.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value)
            };
        }
        public override async Task<GetPackagesResult> GetPackagesAsync(Feed feed, string searchTerm, int count)
        {
            var debianFeed = (DebianFeed)feed;

            IEnumerable<MessageData> messages = Enumerable.Empty<MessageData>();

            IList<DebianPackage> allPackages;
            try
            {
                allPackages = await debianFeed.GetAllPackagesAsync().ConfigureAwait(false);
            }
            catch (PartialDebianResultException ex)
            {
                // A partial failure still shows the packages that loaded, with one error message
                // per inner exception.
                allPackages = ex.Packages;
                messages = messages.Concat(ex.InnerExceptions.Select(e => new MessageData { Text = e.Message, Class = "error" }));
            }

            // Feeds with connectors but no trusted keys get an extra warning.
            if (debianFeed.Connectors.Any() && debianFeed.TrustedKeys == null)
                messages = messages.Concat(new[] { new MessageData { Text = "This feed does not verify connector integrity. Add a trusted key to enable connector verification.", Class = "warning" } });

            if (!string.IsNullOrWhiteSpace(searchTerm))
            {
                var terms = searchTerm.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Scores every field value of a package: one point per term found in it
                // (case-sensitive substring), plus five when a term equals the whole value
                // ignoring case. For the term "curl", a Package field of "curl" scores 6 and a
                // description mentioning "libcurl" scores 1. After the descending sort, TakeWhile
                // drops every zero-score package.
                allPackages = allPackages.Select(p => new { package = p, score = p.Sum(v => terms.Count(t => v.Value.Contains(t)) + (terms.Contains(v.Value, StringComparer.OrdinalIgnoreCase) ? 5 : 0)) })
                    .OrderByDescending(p => p.score)
                    .TakeWhile(p => p.score > 0)
                    .Select(p => p.package)
                    .ToList();
            }
            else
            {
                // Packages without RawData count as zero downloads and sort last.
                allPackages = allPackages.OrderByDescending(p => p.RawData?.Download_Count ?? 0).ToList(); // sort popular first
            }

            return new GetPackagesResult
            {
                Messages = messages,
                Count = (int?)allPackages.Count,
                Packages = allPackages.Take(count).Select(p => new UnifiedPackageData
                {
                    Title = p.Name + ":" + p.Architecture,
                    Version = p.Version,
                    Local = p.RawData?.Cached_Indicator == false,
                    Description = p.Description?.Split('\n')?[0],
                    DetailsUrl = PackageOverviewPage.BuildUrl(debianFeed, p.Component, p.Name + ":" + p.Architecture, p.Version)
                })
            };
        }
        public override async Task<string> GetLatestVersionAsync(Feed feed, UnifiedPackageId packageId, bool stable)
        {
            var debianFeed = (DebianFeed)feed;
            // Same "name:arch" rule as GetPackageAsync; anything else gives null.
            var parts = packageId.Name.Split(':');
            if (parts.Length != 2) return null;
            var packages = await debianFeed.GetPackageVersionsAsync(packageId.Group, parts[0], parts[1]).ConfigureAwait(false);
            if (!packages.Any()) return null;
            // Max of DebianVersion is returned, and the stable flag plays no part in the choice.
            return packages.Max(p => p.DebianVersion).ToString();
        }
        /// <summary>
        /// "main/curl:amd64/7.88.1" gives Group "main", Name "curl:amd64" and Version "7.88.1" when
        /// the last part parses as a Debian version. "main/curl:amd64" has only two parts, so its
        /// last part is always the name. Fewer than two parts gives null, and longer paths such as
        /// "a/b/name/ver" join the leading parts into Group "a/b".
        /// </summary>
        public override UnifiedPackageId ParsePackageIdentifier(string urlPackageVersionIdentifier)
        {
            var parts = urlPackageVersionIdentifier.Split('/');
            if (parts.Length < 2)
                return null;

            var lastVersion = parts[parts.Length - 1];
            var lastVersionAsNumber = SemanticVersion2.FromUri(lastVersion);

            // last part is not a version; treat it as the package name
            if (parts.Length == 2 || DebianVersion.TryParse(lastVersionAsNumber) == null)
            {
                return new UnifiedPackageId
                {
                    Group = string.Join("/", parts.Take(parts.Length - 1)),
                    Name = lastVersion
                };
            }

            // last part is a version; the part before it is the package name
            return new UnifiedPackageId
            {
                Group = string.Join("/", parts.Take(parts.Length - 2)),
                Name = parts[parts.Length - 2],
                Version = lastVersionAsNumber
            };
        }
        /// <summary>
        /// Returns a DebianVersion boxed as object.
        /// </summary>
        public override object ParseVersion(string versionText) => DebianVersion.Parse(versionText);
    }
}
