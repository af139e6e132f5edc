/*
 * Serves the detail page for one package version in a feed, reached at
 * "/feeds/{feed}/{identifier}". The constructor sets up lazy values that parse the request path
 * into a feed name and a package identifier, then load the feed row. InitializeAsync redirects to
 * the latest version when the URL names no version. CreateChildControls renders either a 404
 * banner or a client script container. That container is seeded with UnifiedPackageInput, which
 * carries the Ajax URLs of GetPackageAsync and GetHistoryAsync; the script calls both with the
 * feed id and identifier to fetch the package details and history. The static Build*Url helpers
 * build links to this page for each feed type, and the nested classes shape the data sent to the
 * browser.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.Extensibility.PackageFilters;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Administration.ScheduledTasks;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Pages.Licenses;
using Privobex.ProGet.WebApplication.Pages.Vulnerabilities;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.WebApplication.UnifiedFeedBrowsing;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Privobex.Web.ClientResources;

namespace Privobex.ProGet.WebApplication.Pages.Packages
{
    /// <summary>
    /// The route matches paths under /feeds that have a segment, a slash and at least one more
    /// character after it. Viewing the page requires the feed-view task.
    /// </summary>
    [RegexUrl("/feeds", "(?>/[^/]+/.+)")]
    [SecuredTaskRequired(ProGetSecuredTask.FeedView)]
    internal sealed class PackageVersionPage : ProGetSimplePageBase, IScopedByFeed
    {
        /// <summary>
        /// Group 1 captures the segment after the first one (the feed name) and group 2 captures
        /// everything after that up to any '?'. For example, "/feeds/main/Some.Lib/1.2.0" gives
        /// group 1 "main" and group 2 "Some.Lib/1.2.0".
        /// </summary>
        private static readonly LazyRegex FeedNameRegex = new LazyRegex(
            @"/[^/]+/(?<1>[^/]+)/(?<2>[^?]+)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant
        );

        /// <summary>
        /// These values are evaluated on first use and chain together: the feed needs the feed
        /// name, and both the feed name and the identifier need the regex match against the current
        /// request.
        /// </summary>
        private readonly Lazy<Privobex.ProGet.Data.Tables.Feeds?> getFeed;
        private readonly Lazy<Match> getMatch;
        private readonly Lazy<string> getFeedName;
        private readonly Lazy<string> getUrlPackageVersionIdentifier;

        public PackageVersionPage()
        {
            // The feed row is looked up by its unescaped name and is null when no feed has that
            // name.
            this.getFeed = new Lazy<Privobex.ProGet.Data.Tables.Feeds?>(() => DB.Feeds_GetFeed(null, this.getFeedName.Value));
            // The match runs on AbsolutePath, so the query string never becomes part of the feed
            // name or the identifier.
            this.getMatch = new Lazy<Match>(() => FeedNameRegex.Match(HttpContextThatWorksOnLinux.Current.Request.Url.AbsolutePath));
            // The feed name is unescaped, so "my%20feed" becomes "my feed".
            this.getFeedName = new Lazy<string>(() => Uri.UnescapeDataString(this.getMatch.Value.Groups[1].Value));
            // Whitespace is trimmed first, then leading and trailing slashes, and only then is the
            // text unescaped. For example, "Some.Lib/1.2.0/" becomes "Some.Lib/1.2.0". An escaped
            // "%2F" at either end survives the trim, because it is still escaped at that point.
            this.getUrlPackageVersionIdentifier = new Lazy<string>(() => Uri.UnescapeDataString(this.getMatch.Value.Groups[2].Value.Trim().Trim('/')));
        }

        /// <summary>
        /// This is null when the URL names a feed that does not exist.
        /// </summary>
        int? IScopedByFeed.FeedId => this.getFeed.Value?.Feed_Id;

        /// <summary>
        /// Only the feed name is escaped here; the identifier is inserted as given, so every caller
        /// escapes its own parts before calling. EscapeUriString keeps '/' as it is.
        /// </summary>
        public static string BuildUrl(string feedName, string urlPackageVersionIdentifier) => $"/feeds/{Uri.EscapeUriString(feedName)}/{urlPackageVersionIdentifier}";
        /// <summary>
        /// EscapeDataString turns '/' and other reserved characters into escapes, so the id and the
        /// version each stay a single path segment. For example, "main", "Some.Lib", "1.2.0" gives
        /// "/feeds/main/Some.Lib/1.2.0".
        /// </summary>
        public static string BuildNuGetUrl(string feedName, string packageId, string packageVersion) => BuildUrl(feedName, $"{Uri.EscapeDataString(packageId)}/{Uri.EscapeDataString(packageVersion)}");
        public static string BuildNuGetUrl(string feedName, string packageId) => BuildUrl(feedName, Uri.EscapeDataString(packageId));
        public static string BuildNpmUrl(string feedName, string packageId, string packageVersion) => BuildUrl(feedName, $"{Uri.EscapeUriString(packageId)}/{Uri.EscapeUriString(packageVersion)}");
        public static string BuildNpmUrl(string feedName, string packageId) => BuildUrl(feedName, Uri.EscapeUriString(packageId));
        /// <summary>
        /// RPM paths take the form architecture/name/version, with each part escaped by
        /// EscapeUriString.
        /// </summary>
        public static string BuildRpmUrl(string feedName, string archName, string packageName, string packageVersion) => BuildUrl(feedName, $"{Uri.EscapeUriString(archName)}/{Uri.EscapeUriString(packageName)}/{Uri.EscapeUriString(packageVersion)}");
        public static string BuildBowerUrl(string feedName, string packageName) => BuildUrl(feedName, Uri.EscapeDataString(packageName));
        /// <summary>
        /// The group is optional and escaped with EscapeUriString, so a nested group keeps its
        /// slashes; the name and version are escaped as data. For example, group "apps/web", name
        /// "site", version "2.0.0" gives "apps/web/site/2.0.0". With no version the path ends at
        /// the name, and InitializeAsync may then redirect to the latest version.
        /// </summary>
        public static string BuildUniversalUrl(string feedName, string groupName, string packageName, string packageVersion)
        {
            var packagePath = string.Empty;
            if (!string.IsNullOrEmpty(groupName))
                packagePath += Uri.EscapeUriString(groupName) + "/";

            packagePath += Uri.EscapeDataString(packageName);

            if (!string.IsNullOrEmpty(packageVersion))
                packagePath += $"/{Uri.EscapeDataString(packageVersion)}";

            return BuildUrl(feedName, packagePath);
        }

        public static string BuildDockerUrl(string feedName, string packageName) => BuildUrl(feedName, Uri.EscapeDataString(packageName));

        /// <summary>
        /// A null version becomes empty, which leaves a trailing slash; the trim in the constructor
        /// removes that slash again when the page is requested.
        /// </summary>
        public static string BuildPypiUrl(string feedName, string packageName, string packageVersion) => BuildUrl(feedName, $"{Uri.EscapeUriString(packageName)}/{Uri.EscapeUriString(packageVersion ?? string.Empty)}");

        public static string BuildVsixUrl(string feedName, string packageId, string packageVersion) => BuildUrl(feedName, $"{Uri.EscapeUriString(packageId)}/{Uri.EscapeUriString(packageVersion)}");

        /// <summary>
        /// Dots in the group id become path separators after escaping, and the version segment is
        /// left out when empty. For example, "org.example", "lib", "1.0" gives
        /// "org/example/lib/1.0".
        /// </summary>
        public static string BuildMavenUrl(string feedName, string groupId, string artifactId, string version) => BuildUrl(feedName, Uri.EscapeUriString(groupId).Replace('.', '/') + "/" + Uri.EscapeUriString(artifactId) + (string.IsNullOrEmpty(version) ? string.Empty : "/" + Uri.EscapeUriString(version)));

        public static string BuildRubyGemsUrl(string feedName, string packageName, string packageVersion, string? platform = null)
        {
            var relativePath = Uri.EscapeDataString(packageName) + "/" + Uri.EscapeDataString(packageVersion);
            // A platform suffix is joined to the version with a hyphen unless it is empty or
            // equals "ruby" in any case. For example, "rake", "13.0.0", "java" gives
            // "rake/13.0.0-java", while platform "Ruby" gives "rake/13.0.0".
            if (!string.IsNullOrEmpty(platform) && !string.Equals(platform, "ruby", StringComparison.OrdinalIgnoreCase))
                relativePath += "-" + Uri.EscapeDataString(platform!);
            return BuildUrl(feedName, relativePath);
        }

        /// <summary>
        /// Debian paths take the form component/name:architecture/version. For example, "main",
        /// "curl", "amd64", "7.88" gives "main/curl:amd64/7.88".
        /// </summary>
        public static string BuildDebianUrl(string feedName, string componentName, string packageName, string architecture, string version) => BuildUrl(feedName,
            Uri.EscapeDataString(componentName) + "/" + Uri.EscapeDataString(packageName) + ":" + Uri.EscapeDataString(architecture) + "/" + Uri.EscapeDataString(version)
        );

        /// <summary>
        /// The chart version is rendered with its "U" format string before it is escaped as data.
        /// </summary>
        public static string BuildHelmUrl(string feedName, string chartName, SemanticVersion2 version) => BuildUrl(feedName, $"{Uri.EscapeDataString(chartName)}/{Uri.EscapeDataString(version.ToString("U"))}");

        /// <summary>
        /// When the URL has no version and the feed type has versions, this looks up the latest
        /// version and redirects to the same path with it appended. Any exception is logged and
        /// swallowed, so the request falls through to normal initialization, and
        /// CreateChildControls then shows its not-found content.
        /// </summary>
        protected override async Task InitializeAsync()
        {
            try
            {
                // The feed object is disposed when the try block ends. Its usage is set to
                // browsing before the factory reads any package data.
                using var feed = Feed.GetFeed(this.getFeed.Value!);
                feed.Usage = PackageFilterUsage.Browsing;

                var factory = UnifiedFeedDataFactory.Create(feed);

                var packageId = factory.ParsePackageIdentifier(this.getUrlPackageVersionIdentifier.Value);

                if (string.IsNullOrEmpty(packageId.Version) && factory.HasVersions)
                {
                    // The third argument is true only when the query string has
                    // version=latest-stable, compared ignoring case; any other value or no value
                    // asks for the plain latest version.
                    var latestVersion = await factory.GetLatestVersionAsync(
                        feed,
                        packageId,
                        string.Equals(this.Context.Request.QueryString["version"], "latest-stable", StringComparison.OrdinalIgnoreCase)
                    );

                    // A null result means no version was found, so there is no redirect and the
                    // page goes on to render its not-found content.
                    if (latestVersion != null)
                    {
                        // A slash is added only when missing, so "/feeds/main/Some.Lib" plus
                        // "1.2.0" becomes "/feeds/main/Some.Lib/1.2.0". Because AbsolutePath is
                        // used, the query string, including the version=latest-stable flag, is not
                        // carried to the new URL.
                        var newUrl = this.Context.Request.Url.AbsolutePath;
                        if (!newUrl.EndsWith("/"))
                            newUrl += "/";

                        newUrl += Uri.EscapeDataString(latestVersion);

                        this.Context.Response.Redirect(newUrl);
                        // Returning here skips base initialization for the redirected request.
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                this.LogError("Error getting latest version of package.", ex);
            }

            // This is reached whenever no redirect was issued, including after a logged error.
            await base.InitializeAsync();
        }

        /// <summary>
        /// Builds the page body from a fresh feed and factory: a not-found banner when the
        /// identifier still has no version, otherwise a script container seeded with the page
        /// input.
        /// </summary>
        protected sealed override void CreateChildControls()
        {
            using var feed = Feed.GetFeed(this.getFeed.Value!);
            feed.Usage = PackageFilterUsage.Browsing;

            var factory = UnifiedFeedDataFactory.Create(feed);

            // This is the same test InitializeAsync used to decide on a redirect. Reaching it with
            // no version means the latest-version lookup failed or found nothing.
            if (factory.HasVersions && string.IsNullOrEmpty(factory.ParsePackageIdentifier(this.getUrlPackageVersionIdentifier.Value)?.Version))
            {
                this.Title = $"Package {this.getUrlPackageVersionIdentifier.Value} Not Found";
                this.MainContent.Add(
                    new Banner(
                        new BannerSection(
                            new Breadcrumb().Add("Feeds", FeedsOverviewPage.BuildUrl()).Add(this.getFeedName.Value, BrowseFeedPage.BuildUrl(this.getFeedName.Value)),
                            new H1(this.Title!)
                        )
                    ),
                    new ContentContainer(
                        InfoBox.Error(
                            $"Package {this.getUrlPackageVersionIdentifier.Value} could not be found.",
                            new ActionButtonContainer(new ButtonLink(BrowseFeedPage.BuildUrl(this.getFeedName.Value), "Browse Feed"))
                        )
                    )
                );

                // The status is set to 404 while the error banner is still rendered as the
                // response body.
                this.Context.Response.StatusCode = 404;

                return;
            }

            // The client entry point "PackageVersionPage.Init" receives the serialized
            // UnifiedPackageInput. The extra dependencies are a stylesheet found at the type's
            // resource path plus ".css", and the clipboard, modal, markdown and tree scripts that
            // the client code loads.
            this.MainContent.Add(
                new KnockoutContainer(this.GetType())
                {
                    EntryPoint = "PackageVersionPage.Init",
                    InputArguments = new UnifiedPackageInput(this.getFeed.Value!, this.getUrlPackageVersionIdentifier.Value, factory),
                    AdditionalDependencies =
                    {
                        new StylesheetResource(this.GetType().GetResourcePath() + ".css"),
                        Resources.ClientResources.dp_clipboardbox.dp_clipboardbox_js,
                        PrivobexLibWebCR.knockout_modal,
                        Resources.ClientResources.marked.marked_js,
                        Resources.ClientResources.js_tree.js_tree_js
                    }
                }
            );
        }

        /// <summary>
        /// This Ajax endpoint checks feed-view permission itself against the feed id sent by the
        /// client, then returns a GetPackageResult that holds either a Package or Messages. Every
        /// exception is logged and turned into an error message, so the client always receives that
        /// result shape.
        /// </summary>
        [AjaxMethod]
        [ForceManualTaskValidation]
        private static async Task<object?> GetPackageAsync(int feedId, string urlPackageVersionIdentifier)
        {
            try
            {
                WebUserContext.ValidatePrivileges(ProGetSecuredTask.FeedView, feedId);
                // The cast to StrongFeed throws when the feed is not one; the catch below then
                // reports the error to the client.
                using var packageFeed = (StrongFeed)Feed.GetFeed(feedId);
                packageFeed.Usage = PackageFilterUsage.Browsing;

                // For an inactive feed only a warning is returned, and no package lookup is made.
                if (!packageFeed.IsActive)
                {
                    return new GetPackageResult
                    {
                        Messages = new[]
                        {
                            new MessageData
                            {
                                Class = "warning",
                                Text = $"The {packageFeed.FeedName} feed is inactive, therefore no packages may be viewed or downloaded from it. Visit the Manage Feed page to re-activate it."
                            }
                        }
                    };
                }

                var factory = UnifiedFeedDataFactory.Create(packageFeed);
                var packageId = factory.ParsePackageIdentifier(urlPackageVersionIdentifier);

                var packageInfo = await factory.GetPackageAsync(packageFeed, packageId);
                // A null result means the feed has no such package version; the error names the
                // feed, its type, the package, any group and the requested version.
                if (packageInfo == null)
                {
                    return new GetPackageResult
                    {
                        Messages = new[]
                        {
                            new MessageData
                            {
                                Class = "error",
                                Text = $"The {packageFeed.FeedName} ({packageFeed.FeedType.ToString()}) feed does not contain a package named {packageId.Name}{AH.ConcatNE(" (group ", packageId.Group, ")")} with version {packageId.Version}."
                            }
                        }
                    };
                }

                // Each non-empty license string is looked up as a license rule. An unmatched
                // string gets an unresolved entry and is recorded as blockReason; a matched string
                // gets a resolved entry.
                var licenses = new List<LicenseInfo>();

                var packageUrl = $"packageid://{packageInfo.Id}/{packageInfo.Version}";
                string blockReason = null;

                foreach (var license in packageInfo.Licenses ?? Enumerable.Empty<string>())
                {
                    if (string.IsNullOrEmpty(license))
                        continue;

                    var licenseInfo = await packageFeed.GetLicenseRuleAsync(license);
                    if (licenseInfo == null)
                    {
                        licenses.Add(new LicenseInfo(license, packageInfo, packageFeed));
                        // blockReason is overwritten on each unmatched license, so it holds the
                        // last one seen.
                        blockReason = license;
                    }
                    else
                    {
                        licenses.Add(new LicenseInfo(licenseInfo, license));
                    }
                }

                // This is reached when the package lists no licenses or every entry is empty. A
                // rule keyed by the package itself is then shown if one exists.
                if (licenses.Count == 0)
                {
                    var licenseInfo = await packageFeed.GetLicenseRuleAsync(packageUrl);
                    if (licenseInfo != null)
                        licenses.Add(new LicenseInfo(licenseInfo, packageUrl));
                }

                var result = new UnifiedPackageInfo2(packageInfo, packageFeed.FeedId)
                {
                    Licenses = licenses
                };

                // Only users who may manage feed licenses get an assign link. It points at the
                // last unmatched license string, or at the package key when nothing was resolved
                // at all.
                if (blockReason != null && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedLicensesManage))
                {
                    result.AssignLicenseUrl = AssignLicensePage.BuildUrl(blockReason, feedId);
                }
                else if (licenses.Count == 0 && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedLicensesManage))
                {
                    result.AssignLicenseUrl = AssignLicensePage.BuildUrl(packageUrl, feedId);
                }

                // The download records for this package id in the feed are fetched once and
                // matched to versions below.
                var downloads = new DB.Context(false).PackageDownloads_GetDownloads(packageFeed.FeedName, packageInfo.Id, null, null);
                var otherVersionsCount = packageInfo.OtherVersions.Count();

                // In the free or invalid edition, download counts and dates show "-", the date
                // title is empty and no statistics link is built.
                var free = Licensing.LicensingInformation.IsFreeEditionOrInvalid;

                // Each listed version is joined with its download rows by version text, giving the
                // row count and the latest download date (null when there are none). The version's
                // own DownloadCount wins over the row count; for example, a null DownloadCount
                // with 3 rows shows "3". The statistics link appears only when at least one row
                // exists. The query is deferred and runs when the result is enumerated.
                result.VersionStatistics = packageInfo.OtherVersions
                   .GroupJoin(downloads, v => v.VersionNumber, d => d.Version_Text, (v, g) => new { v, g })
                   .Select(a => new { a, grouped = (v: a.v, count: a.g.Count(), max: a.g.DefaultIfEmpty().Max(x => x?.Download_Date)) })
                   .Select(
                        a => new PackageVersionInformation
                        {
                            Link = new Link
                            {
                                Href = a.grouped.v.ViewPackageUrl,
                                Text = a.grouped.v.VersionNumber,
                                Modal = a.grouped.v.ShowAsModal
                            },
                            Downloads = free ? "-" : (a.grouped.v.DownloadCount ?? a.grouped.count).ToString(),
                            LastDownload = new Link
                            {
                                Text = free ? "-" : AH.CoalesceString(AH.RelativeDate(DateTime.UtcNow, a.grouped.max), "-"),
                                Title = free ? "" : WUtil.FormatUtcDateTime(a.grouped.max, DateTimeFormat.Full)
                            },
                            VersionStatisticsUrl = !free && a.grouped.count > 0
                                ? PackageVersionStatisticsPage.BuildUrl(packageFeed.FeedId, packageId.Name, a.grouped.v?.VersionNumber, otherVersionsCount)
                                : null
                        }
                    );

                // The lookup passes the package id and version, the identifier name (falling back
                // to the id) and the group.
                result.Vulnerabilities = (await packageFeed.GetVulnerabilitiesForPackageAsync(
                    packageInfo.Id,
                    packageInfo.Version,
                    packageInfo.PackageIdentifier?.Name ?? packageInfo.Id,
                    packageInfo.PackageIdentifier?.Group)).Select(v => new PackageVulnerability(v));

                // A version that fails to parse becomes null instead of throwing, so sorting
                // dependents never fails on an odd version string.
                object ParseVersionOrNull(string versionText)
                {
                    try
                    {
                        return factory.ParseVersion(versionText);
                    }
                    catch
                    {
                        return null;
                    }
                }

                // Dependents are sorted by parsed version and then by version text, both
                // descending, and grouped by dependent group and name. GroupBy keeps source order
                // within each group, so First() is each dependent's highest version, and Count()
                // is how many of its versions depend on this package.
                if (ProGetConfig.Web.ShowDependenciesTab)
                {
                    result.Dependents = (await new DB.Context(false).PackageDependents_GetPackageDependentsAsync(packageFeed.FeedId, packageId.Name, packageId.Group, packageId.Version))
                        .OrderByDescending(d => ParseVersionOrNull(d.Dependent_Version_Text))
                        .ThenByDescending(d => d.Dependent_Version_Text)
                        .GroupBy(d => (d.Dependent_Group_Name, d.Dependent_Package_Name))
                        .Select(v => new PackageDependent(v.First(), v.Count()));
                }

                // The package key is used when the package lists no licenses. Any license without
                // a block reason clears the reason and stops the loop, so one allowed license is
                // enough. Otherwise the first block reason found is kept. For example,
                // ["MIT","GPL"] where MIT has no block reason leaves the reason null.
                foreach (var license in (packageInfo.Licenses ?? Enumerable.Empty<string>()).DefaultIfEmpty(packageUrl))
                {
                    var blockReasonDb = await packageFeed.GetLicenseRuleBlockReasonAsync(license);
                    if (blockReasonDb == null)
                    {
                        result.DownloadBlockReason = null;
                        break;
                    }
                    else if (result.DownloadBlockReason == null)
                        result.DownloadBlockReason = blockReasonDb;
                }

                // The vulnerability check runs only for a known version that no license has
                // blocked, so a license reason takes precedence.
                if (packageInfo.Version != null && string.IsNullOrEmpty(result.DownloadBlockReason))
                {
                    bool blockedDueToVulnerability = await packageFeed.IsBlockedDueToVulnerabilityAsync(
                        packageInfo.Id,
                        packageInfo.Version,
                        packageInfo.PackageIdentifier?.Name ?? packageInfo.Id,
                        packageInfo.PackageIdentifier?.Group
                    );

                    if (blockedDueToVulnerability)
                        result.DownloadBlockReason = "Package has a known security vulnerability.";
                }

                // The access policy is checked last and only when nothing else blocked the
                // download. A policy with an empty description falls back to a generic message.
                if (string.IsNullOrEmpty(result.DownloadBlockReason) && result.PackageIdentifier != null)
                {
                    var accessPolicy = await packageFeed.GetPackageAccessPolicyAsync(result.PackageIdentifier);
                    if (!accessPolicy.CanDownload)
                    {
                        result.DownloadBlockReason = accessPolicy.Description.CoalesceString("Package access policy is preventing download.");
                    }
                }

                return new GetPackageResult
                {
                    Package = result,
                };
            }
            catch (Exception ex)
            {
                // The full exception goes to the log, while only its message is sent to the
                // client.
                Logger.Log(MessageLevel.Error, ex.Message, "Web", ex.ToString(), ex);
                return new GetPackageResult
                {
                    Messages = new[]
                    {
                        new MessageData
                        {
                            Class = "error",
                            Text = $"An error occurred getting the package: {ex.Message}"
                        }
                    }
                };
            }
        }

        /// <summary>
        /// This Ajax endpoint returns the factory's history for the package after the same
        /// feed-view check. It returns null for an inactive feed and for any logged exception, so
        /// the client receives no data in either case.
        /// </summary>
        [AjaxMethod]
        [ForceManualTaskValidation]
        private static async Task<object?> GetHistoryAsync(int feedId, string urlPackageVersionIdentifier)
        {
            try
            {
                WebUserContext.ValidatePrivileges(ProGetSecuredTask.FeedView, feedId);
                using var packageFeed = (StrongFeed)Feed.GetFeed(feedId);
                packageFeed.Usage = PackageFilterUsage.Browsing;

                if (!packageFeed.IsActive)
                    return null;

                var factory = UnifiedFeedDataFactory.Create(packageFeed);
                var packageId = factory.ParsePackageIdentifier(urlPackageVersionIdentifier);
                
                return await factory.GetHistoryAsync(packageFeed, packageId);
            }
            catch (Exception ex)
            {
                Logger.Log(MessageLevel.Error, $"Failed to get repackage history for package {urlPackageVersionIdentifier}: {ex.Message}", "Web", ex.ToString(), ex);
                return null;
            }
        }

        /// <summary>
        /// IsPackageResult is always true. Messages defaults to an empty sequence, so successful
        /// responses carry an empty list rather than null.
        /// </summary>
        private sealed class GetPackageResult
        {
            public bool IsPackageResult => true;
            public UnifiedPackageInfo2 Package { get; set; }
            public IEnumerable<MessageData> Messages { get; set; } = Enumerable.Empty<MessageData>();
        }

        /// <summary>
        /// One row of the other-versions table; every value is preformatted text or a link.
        /// </summary>
        private sealed class PackageVersionInformation
        {
            public Link Link { get; set; }
            public string Downloads { get; set; }
            public Link LastDownload { get; set; }
            public string VersionStatisticsUrl { get; set; }
        }

        /// <summary>
        /// Wraps the package info with client-ready values. The download, pull, repackage, delete
        /// and unlist URLs are worked out on each read against the current user's rights for
        /// feedId, and they are null when a right is missing. The two download URLs are also null
        /// whenever DownloadBlockReason is not null, even if it is empty.
        /// </summary>
        private sealed class UnifiedPackageInfo2
        {
            private readonly UnifiedPackageInfo upi;
            private int feedId;

            public UnifiedPackageInfo2(UnifiedPackageInfo upi, int feedId)
            {
                this.upi = upi;
                this.feedId = feedId;
            }

            public string Id => this.upi.Id;
            public string Title => this.upi.Title;
            public string Version => this.upi.Version?.ToString();
            public string LatestVersion => this.upi.LatestVersion?.ToString();
            public string AbsoluteLatestVersion => this.upi.AbsoluteLatestVersion?.ToString();
            public FormattedText Description => this.upi.Description;
            public IEnumerable<TitledText> AdditionalInformation => this.upi.AdditionalInformation;
            public IEnumerable<InstallationInstructions> InstallationInstructions => this.upi.InstallationInstructions;
            public IEnumerable<DependencyGroup> DependencyGroups => this.upi.DependencyGroups;
            public IEnumerable<Link> Tags => this.upi.Tags;
            public IEnumerable<PackageVersionInformation> VersionStatistics { get; set; }
            public string ImageUrl => this.upi.ImageUrl;
            public string ProjectUrl => this.upi.ProjectUrl;
            public Link Organization => this.upi.Organization;
            public IEnumerable<LicenseInfo> Licenses { get; set; }
            public string LastUpdatedDate => WUtil.FormatUtcDateTime(this.upi.LastUpdatedDate, DateTimeFormat.Short);
            public bool Local => this.upi.Local;
            public bool Cached => this.upi.Cached;
            public int? DownloadCount => this.upi.DownloadCount;
            public bool HasSymbols => this.upi.HasSymbols;
            public string ViewSymbolsUrl => this.upi.ViewSymbolsUrl;
            public string DownloadWithSymbolsUrl => this.upi.DownloadWithSymbolsUrl;
            public string ListOrUnlist => this.upi.ListOrUnlist;
            /// <summary>
            /// These flags invert the package info's hide flags, so true means show.
            /// </summary>
            public bool ShowVulnerabilities => !this.upi.HideVulnerabilityList;
            public bool ShowFileBrowser => !this.upi.HideFileBrowser;
            public bool VulnerabilitiesConfigured { get; set; }
            /// <summary>
            /// The raw hash is rendered as hex, and a null hash stays null.
            /// </summary>
            public string SHA1Hash => this.upi.SHA1Hash == null ? null : new HexString(this.upi.SHA1Hash).ToString();
            /// <summary>
            /// The metadata is copied into an array, so the pairs are fixed at the time of this
            /// read.
            /// </summary>
            public IEnumerable<KeyValuePair<string, string>> Metadata => this.upi.Metadata?.ToArray();
            public string DownloadBlockReason { get; set; }
            public string AssignLicenseUrl { get; set; }
            public string DownloadUrl => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedDownload, this.feedId) && this.DownloadBlockReason == null ? this.upi.DownloadUrl : null;
            public string DownloadMetadataUrl => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedDownload, this.feedId) && this.DownloadBlockReason == null ? this.upi.DownloadMetadataUrl : null;
            public string PullUrl => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedPull, this.feedId) ? this.upi.PullUrl : null;
            public string RepackageUrl => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.PackageRepackage, this.feedId) ? this.upi.RepackageUrl : null;
            public string DeleteUrl => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.PackageDelete, this.feedId) ? this.upi.DeleteUrl : null;
            public string UnlistUrl => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.PackageVisibility, this.feedId) ? this.upi.UnlistUrl : null;
            public string StatisticsUrl => this.upi.StatisticsUrl;
            /// <summary>
            /// This link always covers every version of the package in this feed, whatever the
            /// current version is.
            /// </summary>
            public string AllVersionsStatisticsUrl => PackageStatisticsPage.BuildUrl(this.feedId, this.Id);
            public string EditUrl => this.upi.EditUrl;
            public string ViewTagsUrl => this.upi.ViewTagsUrl;
            public IEnumerable<PackageFile> PackageFiles => this.upi.PackageFiles;
            public IEnumerable<PackageVulnerability> Vulnerabilities { get; set; }
            public IEnumerable<PackageDependent> Dependents { get; set; }
            public Privobex.Feeds.IPackageIdentifier PackageIdentifier => this.upi.PackageIdentifier;
        }

        private sealed class LicenseInfo
        {
            /// <summary>
            /// Used for a license string that matched a rule. The link goes to the rule's external
            /// id, the title pairs the rule title with the string it matched, and the class follows
            /// Allow: true gives "success", false gives "error", and null gives "processing".
            /// </summary>
            public LicenseInfo(PackageLicenseInfo license, string url)
            {
                this.Url = LicensesOverviewPage.BuildUrl(license.ExternalId);
                this.Text = license.ExternalId;
                this.Title = $"{license.Title} ({url})";
                this.CssClass = (license.Allow == true ? InfoBlockType.Success : license.Allow == false ? InfoBlockType.Error : InfoBlockType.Processing).ToString().ToLowerInvariant();
            }
            public LicenseInfo(string url, UnifiedPackageInfo packageInfo, StrongFeed feed)
            {
                this.Title = url;
                if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    this.Url = url;
                    this.Text = "Unknown";
                }
                else if (url.StartsWith("package://", StringComparison.OrdinalIgnoreCase))
                {
                    var parts = url.Substring("package://".Length).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    var relativePath = string.Join("/", parts.Skip(2));
                    this.Url = $"/package-files/download?packageId={Uri.EscapeDataString(parts[0])}&version={Uri.EscapeDataString(parts[1])}&feedName={Uri.EscapeDataString(feed.FeedName)}&path={Uri.EscapeDataString(relativePath)}";
                    this.Text = relativePath;
                }
                else
                {
                    this.Url = $"/package-files/download?packageId={Uri.EscapeDataString(packageInfo.Id)}&version={Uri.EscapeDataString(packageInfo.Version.ToString())}&feedName={Uri.EscapeDataString(feed.FeedName)}&path={Uri.EscapeDataString(url)}";
                    this.Text = url;
                }

                // Unmatched licenses always use the "processing" style, whichever branch built the
                // link.
                this.CssClass = InfoBlockType.Processing.ToString().ToLowerInvariant();
            }

            public string Url { get; }
            public string Text { get; }
            public string Title { get; }
            public string CssClass { get; }
        }

        /// <summary>
        /// Initial data for the client script. A null identifier throws. A null feed only clears
        /// FeedExists and leaves every other value at its default.
        /// </summary>
        private sealed class UnifiedPackageInput
        {
            public UnifiedPackageInput(Privobex.ProGet.Data.Tables.Feeds feed, string urlPackageVersionIdentifier, UnifiedFeedDataFactory factory)
            {
                if (urlPackageVersionIdentifier == null)
                    throw new ArgumentNullException(nameof(urlPackageVersionIdentifier));

                if (feed == null)
                {
                    this.FeedExists = false;
                    return;
                }

                this.FeedName = feed.Feed_Name;
                this.FeedId = feed.Feed_Id;
                this.FeedType = feed.FeedType_Name;
                this.FeedActive = (bool)feed.Active_Indicator;
                this.FeedCanCache = (bool)feed.Cache_Connectors_Indicator;

                // The noun shown for the package depends on the feed type: Maven gives "Artifact",
                // Helm gives "Chart", RubyGems gives "Gem", and every other type gives "Package".
                this.PackageTypeName = feed.FeedType_Name == FeedTypes.Maven
                    ? "Artifact"
                    : feed.FeedType_Name == FeedTypes.Helm
                        ? "Chart"
                        : feed.FeedType_Name == FeedTypes.RubyGems ? "Gem" : "Package";
                
                this.UrlPackageVersionIdentifier = urlPackageVersionIdentifier;
                // The casts choose the delegate signature for each method group, so that
                // Ajax.GetUrl can build the URL the client calls with a feed id and an identifier.
                this.GetPackageUrl = Ajax.GetUrl((Func<int, string, Task<object?>>)GetPackageAsync);
                this.GetHistoryUrl = Ajax.GetUrl((Func<int, string, Task<object?>>)GetHistoryAsync);
                this.DeploymentsEnabled = ProGetConfig.Feeds.RecordPackageDeployments;
                this.StatisticsEnabled = ProGetConfig.Feeds.PackageStatisticsEnabled;
                this.IsFreeEdition = Licensing.LicensingInformation.IsFreeEditionOrInvalid;

                // The identifier is parsed again to get the name, group and version for the
                // vulnerability, promotion and deployment lookups below.
                var packageId = factory.ParsePackageIdentifier(urlPackageVersionIdentifier);

                // The link to add a vulnerability is offered only when the feed has a built-in
                // vulnerability source and the user may manage vulnerabilities.
                var builtInVulnerabilitySourceConfigured = new DB.Context(false).Feeds_GetVulnerabilitySources(feed.Feed_Id)
                    .Where(s => s.IsBuiltInSource())
                    .Any();

                this.IsVulnerabilitiesConfigured = new DB.Context(false).Feeds_GetVulnerabilitySources(feed.Feed_Id)
                    .Select(s => s)
                    .Any();

                this.VulnerabilitySources = new DB.Context(false).Feeds_GetVulnerabilitySources(feed.Feed_Id).AsEnumerable();
                // The source names are joined with commas and no spaces, for example "a,b".
                this.VulnerabilitySourcesString = string.Join(",",this.VulnerabilitySources.Select(x => x.VulnerabilitySource_Name));

                // The first scheduled task with the "VulnerabilityDownloader" type code supplies
                // the last and next download text. Both stay "never" when there is no such task,
                // and LastDownload becomes null when the task has never started.
                var scheduledTask = new DB.Context(false).ScheduledTasks_GetScheduledTasks(null)
                    .FirstOrDefault(x => x.ScheduledTaskType_Code == "VulnerabilityDownloader");

                this.LastDownload = "never";
                this.NextDownload = "never";
                if (scheduledTask != null)
                {
                    this.LastDownload = scheduledTask.LastExecution_Start_Date?.ToString();
                    this.NextDownload = scheduledTask.Format();
                }

                // The filter passed is "F" followed by the feed id, for example "F7".
                this.ScheduledTaskUrl = ScheduledTasksOverviewPage.BuildUrl("F" + this.FeedId);

                var userCanAddVulnerabilities = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.VulnerabilityManage);
                if (builtInVulnerabilitySourceConfigured && userCanAddVulnerabilities)
                    this.AddVulnerabilityUrl = CreateVulnerabilityPage.BuildUrl(feed.FeedType_Name, packageId.Name, packageId.Version);

                // Promotions, deployments and the promote link are filled in only for feed types
                // whose factory supports promotion; otherwise these properties stay null.
                if (factory.SupportsPackagePromotion)
                {
                    this.PromotionsAndDeploymentsSupported = true;

                    var promotions = new DB.Context(false).Packages_GetPackagePromotions(packageId.Name, packageId.Group, null, null, packageId.Version);

                    // Promotions are sorted by date and kept when this feed is on either side.
                    // They must also record no new version, or have a matching version on this
                    // feed's side: the original version when promoting from this feed, the new
                    // version when promoting into it. For example, a promotion from 1.0.0 to 1.0.1
                    // into this feed shows on the 1.0.1 page and not on the 1.0.0 page.
                    this.PackagePromotions = promotions
                        .OrderBy(p => p.Promoted_Date)
                        .Where(p => p.From_Feed_Id == this.FeedId || p.To_Feed_Id == this.FeedId)
                        .Where(p => string.IsNullOrEmpty(p.New_Version_Text) || ((p.From_Feed_Id == this.FeedId) ? p.Version_Text : p.New_Version_Text) == packageId.Version)
                        .Select(p => new PackagePromotion(p, packageId, factory))
                        .ToList();

                    // The promote link appears only when another feed of the same type exists that
                    // the user may promote into.
                    var feedsToPromoteTo = new DB.Context(false).Feeds_GetFeeds(false)
                        .Where(f => f.Feed_Id != feed.Feed_Id)
                        .Where(f => f.FeedType_Name == feed.FeedType_Name)
                        .Where(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedPromote, f.Feed_Id))
                        .Select(f => true);

                    this.PromotePackageUrl = feedsToPromoteTo.Any() ? PromotePackagePage.BuildUrl(packageId.Name, packageId.Group, packageId.Version, feed.Feed_Id) : null;

                    // For npm, a leading "@" is dropped from the group before the deployment
                    // lookup, so "@scope" becomes "scope". The promotion lookups above used the
                    // unchanged group.
                    if (this.FeedType == FeedTypes.Npm && !string.IsNullOrEmpty(packageId.Group) && packageId.Group.StartsWith("@"))
                        packageId.Group = packageId.Group.Substring(1);

                    var deployments = new DB.Context(false).Packages_GetPackageDeployments(feed.Feed_Id, packageId.Name, packageId.Group, packageId.Version);

                    this.PackageDeployments = deployments
                        .OrderBy(d => d.Deployment_Date)
                        .Select(d => new PackageDeployment(d))
                        .ToList();
                }

                this.DependenciesSupported = factory.SupportsDependencies;
            }

            public string GetPackageUrl { get; }
            public string GetHistoryUrl { get; }
            public string PromotePackageUrl { get; }
            public string AddVulnerabilityUrl { get; }
            public string UrlPackageVersionIdentifier { get; }
            public string FeedName { get; }
            public int FeedId { get; }
            public string FeedType { get; }
            /// <summary>
            /// This defaults to true and becomes false only when the constructor receives a null
            /// feed.
            /// </summary>
            public bool FeedExists { get; } = true;
            public string PackageName { get; }
            public string PackageTypeName { get; }
            public string BrowseFeedUrl => BrowseFeedPage.BuildUrl(FeedName);
            public bool FeedActive { get; }
            public bool FeedCanCache { get; }
            public bool PromotionsAndDeploymentsSupported { get; }
            public bool DependenciesSupported { get; }
            public bool DeploymentsEnabled { get; }
            public bool StatisticsEnabled { get; }
            public bool IsFreeEdition { get; }
            public bool IsVulnerabilitiesConfigured { get; set; }
            public string VulnerabilitySourcesString { get; set; }
            public string ScheduledTaskUrl { get; set; }
            public string LastDownload { get; set; }
            public string NextDownload { get; set; }
            public IEnumerable<VulnerabilitySources> VulnerabilitySources { get; set; }

            public IEnumerable<PackagePromotion> PackagePromotions { get; }
            public IEnumerable<PackageDeployment> PackageDeployments { get; }

        }

        private sealed class PackagePromotion
        {
            /// <summary>
            /// The from link uses the original version. The to link uses the new version, falling
            /// back to the original when no new version was recorded, and NewVersion follows the
            /// same fallback.
            /// </summary>
            public PackagePromotion(PackagePromotions_Extended p, CommonPackageId id, UnifiedFeedDataFactory factory)
            {
                this.FromFeedName = new Link { Text = p.From_Feed_Name, Href = BuildPackageUrl(p.From_Feed_Id, p.From_Feed_Name, new CommonPackageId { Group = id.Group, Name = id.Name, Version = p.Version_Text }, factory) };
                this.ToFeedName = new Link { Text = p.To_Feed_Name, Href = BuildPackageUrl(p.To_Feed_Id, p.To_Feed_Name, new CommonPackageId { Group = id.Group, Name = id.Name, Version = p.New_Version_Text.CoalesceString(p.Version_Text) }, factory) };
                this.OldVersion = p.Version_Text;
                this.NewVersion = p.New_Version_Text.CoalesceString(p.Version_Text);
                this.PromotedByUser = p.PromotedBy_User_Name;
                this.PromotedDate = WUtil.FormatUtcDateTime(p.Promoted_Date, DateTimeFormat.Full);
                this.Comments = p.Comments_Text;
            }

            /// <summary>
            /// Returns null when the user may not view the target feed, so the client shows the
            /// feed name as text without a link.
            /// </summary>
            private static string BuildPackageUrl(int feedId, string feedName, CommonPackageId id, UnifiedFeedDataFactory factory)
            {
                return (factory.SupportsPackagePromotion && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedView, feedId))
                    ? PackageVersionPage.BuildUrl(feedName, factory.GetRelativePackageUrl(id))
                    : null;
            }

            public Link FromFeedName { get; }
            public Link ToFeedName { get; }
            public string OldVersion { get; }
            public string NewVersion { get; }
            public string PromotedDate { get; }
            public string PromotedByUser { get; }
            public string Comments { get; }
        }

        /// <summary>
        /// A read-only view of one deployment row, with the date formatted in the short style.
        /// </summary>
        private sealed class PackageDeployment
        {
            private readonly PackageDeployments d;

            public PackageDeployment(PackageDeployments deployment)
            {
                this.d = deployment;
            }

            public string Application => this.d.Application_Name;
            public string UserName => this.d.DeployedBy_User_Name;
            public string Date => WUtil.FormatUtcDateTime(this.d.Deployment_Date, DateTimeFormat.Short);
            public string Target => this.d.DeploymentTarget_Name;
            public string Url => this.d.Url_Text;
            public string Description => this.d.Description_Text;
        }

        /// <summary>
        /// A read-only view of one vulnerability. A missing assessment type is rendered as
        /// "Unassessed" inside the assessment HTML, and a missing expiration is shown as "-".
        /// </summary>
        private sealed class PackageVulnerability
        {
            private readonly Vulnerabilities_Extended v;

            public PackageVulnerability(Vulnerabilities_Extended vulnerability)
            {
                this.v = vulnerability;
            }

            public string Title => this.v.Title_Text;
            public string Url => VulnerabilityDetailsPage.BuildUrl(this.v.Vulnerability_Id);
            public string AssessmentHtml => new AssessmentSpan(this.v.Severity_Code, this.v.Custom_Color, this.v.AssessmentType_Name ?? "Unassessed").ToString();
            public string ExpirationDays => this.v.Expiration_Days?.ToString() ?? "-";
        }

        /// <summary>
        /// One row per dependent package: the row for its highest version, plus the number of its
        /// versions that depend on this package.
        /// </summary>
        private sealed class PackageDependent
        {
            private readonly PackageDependents d;

            public PackageDependent(PackageDependents dependent, int versions)
            {
                // The link to the per-version list is built from this package's feed, group, name
                // and version together with the dependent's group and name.
                this.VersionsUrl = PackageDependentVersionsPage.BuildUrl(dependent.Feed_Id, dependent.Group_Name, dependent.Package_Name, dependent.Version_Text, dependent.Dependent_Group_Name, dependent.Dependent_Package_Name);
                this.d = dependent;
                this.Versions = versions;
            }

            /// <summary>
            /// The dependent's feed name is looked up on each read; it is null when the row has no
            /// dependent feed id or no feed is found for it.
            /// </summary>
            public string Feed => this.d.Dependent_Feed_Id == null ? null : Privobex.ProGet.Feeds.Feed.GetFeed(this.d.Dependent_Feed_Id.Value)?.FeedName;
            public string Group => this.d.Dependent_Group_Name;
            public string Name => this.d.Dependent_Package_Name;
            public string LatestVersion => this.d.Dependent_Version_Text;
            public int Versions { get; }
            public string VersionsUrl { get; }
            public FormattedText Notes => new FormattedText
            {
                Format = TextFormat.Markdown,
                Text = this.d.Notes_Text
            };
        }
    }
}
