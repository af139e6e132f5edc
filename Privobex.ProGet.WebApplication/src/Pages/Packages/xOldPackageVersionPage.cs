/*
 * Renders a package-version page for URLs of the form "/_feeds/{feed}/{identifier}" and provides
 * static builders that produce such URLs for each feed type. On a request, the feed name and
 * package identifier are cut from the request path once and cached in lazy fields. InitializeAsync
 * may redirect Docker feeds or version-less URLs. CreateChildControls then renders either a 404
 * banner or a Knockout container, whose input object carries the Ajax URLs of GetPackageAsync and
 * GetHistoryAsync. Those two static methods receive a feed id and identifier from the client,
 * check ManageFeeds for that feed, and return objects shaped by the nested helper classes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.Data.Tables;
using Privobex.Serialization;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.UnifiedFeedBrowsing;
using Privobex.Web.ClientResources;
using Privobex.ProGet.WebApplication.Resources.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Handlers;
using Privobex.Diagnostics;

namespace Privobex.ProGet.WebApplication.Pages.Packages
{
    /// <summary>
    /// The pattern asks for a non-empty segment, a slash and at least one more character, as in
    /// "/main/pkg", so a bare feed URL with nothing after the feed name is not routed here.
    /// </summary>
    [RegexUrl("/_feeds", @"(?>/[^/]+/.+)")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
    internal sealed class xOldPackageVersionPage : ProGetSimplePageBase, IScopedByFeed
    {
        /// <summary>
        /// Group 1 is the feed name, the segment after "/_feeds". Group 2 is the rest of the path
        /// up to any query string, e.g. "/_feeds/main/pkg/1.0" gives "main" and "pkg/1.0".
        /// </summary>
        private static readonly LazyRegex FeedNameRegex = new LazyRegex(@"/[^/]+/(?<1>[^/]+)/(?<2>[^?]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Each of these four values is computed at most once per page instance, on first read.
        /// getFeed reads getFeedName, which reads getMatch, so touching any of them parses the
        /// request path.
        /// </summary>
        private readonly Lazy<Data.Tables.Feeds> getFeed;
        /// <summary>
        /// A failed match is cached as well. Its groups then hold empty strings, so the feed name
        /// and identifier come out empty rather than null.
        /// </summary>
        private readonly Lazy<Match> getMatch;
        private readonly Lazy<string> getFeedName;
        /// <summary>
        /// Whitespace and then slashes are trimmed before unescaping. For example, "a%20b/1.0/"
        /// becomes "a b/1.0", while an escaped trailing "%2F" survives the trim and turns into "/"
        /// afterwards.
        /// </summary>
        private readonly Lazy<string> getUrlPackageVersionIdentifier;

        public xOldPackageVersionPage()
        {
            // The lookup is by name only; the result is null when no feed has that name, and that
            // null is cached like any other value.
            this.getFeed = new Lazy<Data.Tables.Feeds>(
                () =>
                {
                    string feedName = this.getFeedName.Value;
                    return Data.DB.Feeds_GetFeed(null, feedName);
                }
            );
            // AbsolutePath carries no query string and keeps the escaped form of the path. For
            // "/_feeds/main/pkg/1.0", group 1 is "main" and group 2 is "pkg/1.0".
            this.getMatch = new Lazy<Match>(() => FeedNameRegex.Match(HttpContextThatWorksOnLinux.Current.Request.Url.AbsolutePath));
            // Both captures are unescaped here because BuildUrl and its helpers escape every part.
            this.getFeedName = new Lazy<string>(() => Uri.UnescapeDataString(this.getMatch.Value.Groups[1].Value));
            this.getUrlPackageVersionIdentifier = new Lazy<string>(() => Uri.UnescapeDataString(this.getMatch.Value.Groups[2].Value.Trim().Trim('/')));
        }

        /// <summary>
        /// Null when no feed matches the URL name.
        /// </summary>
        int? IScopedByFeed.FeedId => this.getFeed.Value?.Feed_Id;

        /// <summary>
        /// Produces the shape that the RegexUrl attribute and FeedNameRegex parse back.
        /// Uri.EscapeUriString escapes a space in the feed name as "%20" but leaves reserved
        /// characters such as "/" unescaped.
        /// </summary>
        public static string BuildUrl(string feedName, string urlPackageVersionIdentifier)
        {
            // Only the feed name is escaped here, so callers must pass an identifier that is
            // already escaped.
            return "/_feeds/" + Uri.EscapeUriString(feedName) + "/" + urlPackageVersionIdentifier;
        }

        /// <summary>
        /// Unlike the other builders, a versioned NuGet link goes to PackageOverviewPage with a
        /// null group rather than to this page.
        /// </summary>
        public static string BuildNuGetUrl(string feedName, string packageId, string packageVersion) => PackageOverviewPage.BuildUrl(new FeedId(feedName), null, packageId, packageVersion);
        /// <summary>
        /// EscapeDataString turns any "/" in the id into "%2F", so the id stays a single path
        /// segment.
        /// </summary>
        public static string BuildNuGetUrl(string feedName, string packageId) => BuildUrl(feedName, Uri.EscapeDataString(packageId));
        public static string BuildNpmUrl(string feedName, string packageId, string packageVersion) => BuildUrl(feedName, Uri.EscapeUriString(packageId) + "/" + Uri.EscapeUriString(packageVersion));
        public static string BuildNpmUrl(string feedName, string packageId) => BuildUrl(feedName, Uri.EscapeUriString(packageId));
        /// <summary>
        /// The segments run architecture, name and version, e.g. "x86_64/pkg/1.0".
        /// </summary>
        public static string BuildRpmUrl(string feedName, string archName, string packageName, string packageVersion) => BuildUrl(feedName, Uri.EscapeUriString(archName) + "/" + Uri.EscapeUriString(packageName) + "/" + Uri.EscapeUriString(packageVersion));
        /// <summary>
        /// Bower links carry only the name, escaped as one segment, and never a version.
        /// </summary>
        public static string BuildBowerUrl(string feedName, string packageName) => BuildUrl(feedName, Uri.EscapeDataString(packageName));
        /// <summary>
        /// Group and version are both optional. For example, group "g", name "a b" and version
        /// "1.0" give "g/a%20b/1.0".
        /// </summary>
        public static string BuildUniversalUrl(string feedName, string groupName, string packageName, string packageVersion)
        {
            // Built step by step so that each optional part adds its own slash. Without a group,
            // the identifier starts directly with the name.
            var packageIdentifier = string.Empty;
            if (!string.IsNullOrEmpty(groupName))
            {
                // The group uses EscapeUriString, so a nested group "a/b" keeps its slashes. Name
                // and version use EscapeDataString and each stays a single segment.
                packageIdentifier += Uri.EscapeUriString(groupName) + "/";
            }

            packageIdentifier += Uri.EscapeDataString(packageName);

            if (!string.IsNullOrEmpty(packageVersion))
            {
                packageIdentifier += "/" + Uri.EscapeDataString(packageVersion);
            }

            return BuildUrl(feedName, packageIdentifier);
        }

        /// <summary>
        /// The name is escaped as one segment, so "library/nginx" becomes "library%2Fnginx".
        /// InitializeAsync later unescapes it and hands it to the Docker repository page.
        /// </summary>
        public static string BuildDockerUrl(string feedName, string packageName) => BuildUrl(feedName, Uri.EscapeDataString(packageName));
        /// <summary>
        /// A null version becomes empty, giving a trailing slash such as "pkg/". That slash is
        /// trimmed again when this page reads the identifier.
        /// </summary>
        public static string BuildPypiUrl(string feedName, string packageName, string packageVersion) => BuildUrl(feedName, Uri.EscapeUriString(packageName) + "/" + Uri.EscapeUriString(packageVersion ?? string.Empty));
        /// <summary>
        /// Id and version are each escaped with EscapeUriString and joined by one slash.
        /// </summary>
        public static string BuildVsixUrl(string feedName, string packageId, string packageVersion) => BuildUrl(feedName, Uri.EscapeUriString(packageId) + "/" + Uri.EscapeUriString(packageVersion));
        /// <summary>
        /// Dots in a Maven group id become path segments, so "org.foo" with "bar" and "1.0" gives
        /// "org/foo/bar/1.0". The version segment is left out when the version is empty.
        /// </summary>
        public static string BuildMavenUrl(string feedName, string groupId, string artifactId, string version) => BuildUrl(feedName, Uri.EscapeUriString(groupId).Replace('.', '/') + "/" + Uri.EscapeUriString(artifactId) + (string.IsNullOrEmpty(version) ? string.Empty : "/" + Uri.EscapeUriString(version)));
        public static string BuildRubyGemsUrl(string feedName, string packageName, string packageVersion, string platform = null)
        {
            // Uri.EscapeDataString throws ArgumentNullException on null, so packageName and
            // packageVersion are required here.
            var packageIdentifier = Uri.EscapeDataString(packageName) + "/" + Uri.EscapeDataString(packageVersion);
            // The default "ruby" platform is not added. Any other platform is added as a suffix,
            // e.g. "1.0-java".
            if (!string.IsNullOrEmpty(platform) && !string.Equals(platform, "ruby", StringComparison.OrdinalIgnoreCase))
            {
                packageIdentifier += "-" + Uri.EscapeDataString(platform);
            }

            return BuildUrl(feedName, packageIdentifier);
        }

        /// <summary>
        /// Architecture is joined to the name with ":", e.g. "main/pkg:amd64/1.0".
        /// </summary>
        public static string BuildDebianUrl(string feedName, string componentName, string packageName, string architecture, string version) => BuildUrl(feedName, Uri.EscapeDataString(componentName) + "/" + Uri.EscapeDataString(packageName) + ":" + Uri.EscapeDataString(architecture) + "/" + Uri.EscapeDataString(version));
        /// <summary>
        /// Formats the version with the "U" format string.
        /// </summary>
        public static string BuildHelmUrl(string feedName, string chartName, SemanticVersion2 version) => BuildUrl(feedName, Uri.EscapeDataString(chartName) + "/" + Uri.EscapeDataString(version.ToString("U")));

        /// <summary>
        /// Runs before the controls are built. Each path that redirects returns before
        /// base.InitializeAsync is reached.
        /// </summary>
        protected override async Task InitializeAsync()
        {
            // Any exception in this block, including one from reading the feed or querying
            // versions, is logged below. The page then continues with base.InitializeAsync as if
            // no redirect applied.
            try
            {
                // Docker feeds are sent to the repository overview before any version parsing,
                // since this page does not render them.
                if (string.Equals(this.getFeed.Value.FeedType_Name, "Docker", StringComparison.OrdinalIgnoreCase))
                {
                    // The identifier passed on is the unescaped one, e.g. "library/nginx",
                    // together with the feed id.
                    this.RedirectAndCompleteRequest(Docker.Repositories.RepositoryOverviewPage.BuildUrl(this.getFeed.Value.Feed_Id, this.getUrlPackageVersionIdentifier.Value));
                    return;
                }

                // The Feed object is disposed when the block ends, including when a redirect
                // returns early.
                using (var feed = Feed.GetFeed(this.getFeed.Value))
                {
                    // Filtered packages are hidden from browsing here. The same setting is used in
                    // every lookup in this class.
                    feed.PackageFilterUsage = Extensibility.PackageFilters.PackageFilterUsage.ExcludedFromPackageBrowsing;
                    var factory = UnifiedFeedDataFactory.Create(feed);
                    var id = factory.ParsePackageIdentifier(this.getUrlPackageVersionIdentifier.Value);
                    // A URL without a version redirects to the latest version, or to the latest
                    // stable one when ?version=latest-stable is given. When no latest version is
                    // found, the page renders normally and CreateChildControls shows the not-found
                    // banner.
                    if (string.IsNullOrEmpty(id.Version) && factory.HasVersions)
                    {
                        // The flag is true only for ?version=latest-stable, compared
                        // case-insensitively. Any other value, or no value at all, asks for the
                        // latest version.
                        var latestVersion = await factory.GetLatestVersionAsync(feed, id, string.Equals(this.Context.Request.QueryString["version"], "latest-stable", StringComparison.OrdinalIgnoreCase));
                        if (latestVersion != null)
                        {
                            // Built from AbsolutePath, so the query string, including
                            // ?version=latest-stable, is dropped from the redirect target.
                            var url = this.Context.Request.Url.AbsolutePath;
                            // Ensures exactly one slash before the version is appended, e.g.
                            // "/_feeds/f/pkg" becomes "/_feeds/f/pkg/1.0.0".
                            if (!url.EndsWith("/"))
                            {
                                url += "/";
                            }

                            // The version is escaped as one segment, so "1.0.0+build" is appended
                            // as "1.0.0%2Bbuild".
                            url += Uri.EscapeDataString(latestVersion);

                            this.Context.Response.Redirect(url);
                            return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only logged; the user is not shown this failure, and the page still renders.
                this.LogError("Error getting latest version of package.", ex);
            }

            // Reached when no redirect happened, either because a version was present, no latest
            // version was found, or an exception was caught.
            await base.InitializeAsync();
        }
        /// <summary>
        /// Opens the feed and parses the identifier again instead of sharing state with
        /// InitializeAsync. The same filter setting keeps both parses working on the same visible
        /// packages.
        /// </summary>
        protected sealed override void CreateChildControls()
        {
            using (var feed = Feed.GetFeed(this.getFeed.Value))
            {
                feed.PackageFilterUsage = Extensibility.PackageFilters.PackageFilterUsage.ExcludedFromPackageBrowsing;
                var factory = UnifiedFeedDataFactory.Create(feed);
                // For feeds whose factory reports no versions, the version check is skipped and
                // the client view is always rendered.
                if (factory.HasVersions)
                {
                    // The null-conditional read below treats a null parse result the same as a
                    // missing version.
                    var package = factory.ParsePackageIdentifier(this.getUrlPackageVersionIdentifier.Value);
                    // A versioned feed with no version in the URL gets a 404 page, not the client
                    // view.
                    if (string.IsNullOrEmpty(package?.Version))
                    {
                        // The title shows the unescaped identifier, e.g. "Package my pkg Not
                        // Found".
                        this.Title = "Package " + this.getUrlPackageVersionIdentifier.Value + " Not Found";

                        // The breadcrumb links back to the feed list and to this feed's browse
                        // page, and the error box repeats the browse link as a button.
                        this.MainContent.Add(
                            new Banner(
                                new BannerSection(
                                    new Breadcrumb
                                    {
                                        { "Feeds", Feeds.ListFeedsPage.BuildUrl() },
                                        { this.getFeedName.Value, Feeds.BrowseFeedPage_UNUSED.BuildUrl(this.getFeedName.Value) }
                                    },
                                    new H1(this.Title)
                                )
                            ),
                            new ContentContainer(
                                InfoBox.Error(
                                    "Package " + this.getUrlPackageVersionIdentifier.Value + " could not be found.",
                                    new ActionButtonContainer(new ButtonLink(Feeds.BrowseFeedPage_UNUSED.BuildUrl(this.getFeedName.Value), "Browse Feed"))
                                )
                            )
                        );
                        // The status is set after the content is added, and the return skips the
                        // Knockout container, so the client script never starts on this path.
                        this.Context.Response.StatusCode = 404;
                        return;
                    }
                }

                // The client script starts at PackageVersionPage.Init with the UnifiedPackageInput
                // object, which carries the Ajax URLs it uses to fetch the package data and
                // history. The stylesheet path is the type's resource path with ".css" appended.
                this.MainContent.Add(
                    new KnockoutContainer(typeof(xOldPackageVersionPage))
                    {
                        EntryPoint = "PackageVersionPage.Init",
                        InputArguments = new UnifiedPackageInput(this.getFeed.Value, this.getUrlPackageVersionIdentifier.Value, factory),
                        AdditionalDependencies =
                        {
                            new StylesheetResource(typeof(xOldPackageVersionPage).GetResourcePath() + ".css"),
                            dp_clipboardbox.dp_clipboardbox_js,
                            PrivobexLibWebCR.knockout_modal,
                            marked.marked_js,
                            js_tree.js_tree_js
                        }
                    }
                );
            }
        }

        #region Ajax methods

        /// <summary>
        /// The task attribute is enforced by hand below, with the feed id, because the feed is
        /// known only from the arguments.
        /// </summary>
        [Privobex.Web.Handlers.AjaxMethod]
        [Privobex.Security.ForceManualTaskValidation]
        private static async Task<object> GetPackageAsync(int feedId, string urlPackageVersionIdentifier)
        {
            // Any exception thrown inside the try is logged in the catch and returned as an error
            // message, so the client always receives a GetPackageResult.
            try
            {
                // feedId arrives from the client, so the check runs against that id before the
                // feed is opened.
                WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageFeeds, feedId);
                using (var feed = Feed.GetFeed(feedId))
                {
                    feed.PackageFilterUsage = Extensibility.PackageFilters.PackageFilterUsage.ExcludedFromPackageBrowsing;
                    // An inactive feed returns only a warning; its packages are never looked up.
                    if (!feed.IsActive)
                    {
                        // Only Messages is filled here, so Package stays null in the reply.
                        return new GetPackageResult
                        {
                            Messages = new[]
                            {
                                new MessageData
                                {
                                    Class = "warning",
                                    Text = "The " + feed.FeedName + " feed is inactive, therefore no packages may be viewed or downloaded from it. Visit the Manage Feed page to re-activate it."
                                }
                            }
                        };
                    }

                    var factory = UnifiedFeedDataFactory.Create(feed);
                    // The same identifier text that the page parsed is parsed again here, from the
                    // client's copy.
                    var id = factory.ParsePackageIdentifier(urlPackageVersionIdentifier);
                        
                    // A null result means no such package version in this feed under the current
                    // filter setting.
                    var packageVersionInfo = await factory.GetPackageAsync(feed, id);
                    if (packageVersionInfo == null)
                    {
                        // The message names the feed, its type, the package name and the requested
                        // version.
                        return new GetPackageResult
                        {
                            Messages = new[]
                            {
                                new MessageData
                                {
                                    Class = "error",
                                    Text = "The " + feed.FeedName + " (" + feed.FeedType + ") feed does not contain a package named " + id.Name + AH.ConcatNE(" (group ", id.Group, ")") + " with version " + id.Version + "."
                                }
                            }
                        };
                    }

                    // Filled in the order of packageVersionInfo.Licenses, one entry for each
                    // non-empty license text.
                    var licenses = new List<LicenseInfo>();

                    var lastLicenseAsked = string.Format("packageid://{0}/{1}", packageVersionInfo.Id, packageVersionInfo.Version);
                    // Each unknown license overwrites this value, so when two are unknown, only
                    // the later one is offered for assignment.
                    string missingLicense = null;

                    foreach (var license in packageVersionInfo.Licenses ?? Enumerable.Empty<string>())
                    {
                        // Null or empty entries add nothing here. The block-reason loop further
                        // down does not skip them.
                        if (string.IsNullOrEmpty(license))
                            continue;

                        // A null rule means the license is unknown to the server. It is shown from
                        // its raw text and remembered, so it can be offered for assignment.
                        var info = await feed.GetLicenseRuleAsync(license);
                        if (info == null)
                        {
                            // This constructor derives the link and text from the raw license
                            // string itself.
                            licenses.Add(new LicenseInfo(license, packageVersionInfo, feed));
                            missingLicense = license;
                        }
                        else
                        {
                            // The license text is passed as the second argument and shown in the
                            // title next to the rule's own title.
                            licenses.Add(new LicenseInfo(info, license));
                        }
                    }

                    // Reached when the package lists no licenses or only empty ones. A rule bound
                    // to the packageid key then becomes the single entry.
                    if (licenses.Count == 0)
                    {
                        var info = await feed.GetLicenseRuleAsync(lastLicenseAsked);
                        if (info != null)
                            licenses.Add(new LicenseInfo(info, lastLicenseAsked));
                    }

                    // The feed id is kept so that the wrapper's URL properties can check the
                    // current user's permissions for this feed.
                    var package = new UnifiedPackageInfo2(packageVersionInfo, feed.FeedId)
                    {
                        Licenses = licenses
                    };

                    // An unknown license takes precedence for the assign link. Only when no
                    // license entry exists at all is the packageid key offered instead, and in
                    // both cases only to users who may manage licenses.
                    if (missingLicense != null)
                    {
                        if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageLicenses))
                        {
                            package.AssignLicenseUrl = Licenses.AssignLicensePage.BuildUrl(missingLicense, feedId);
                        }
                    }
                    else if (licenses.Count == 0)
                    {
                        if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageLicenses))
                        {
                            package.AssignLicenseUrl = Licenses.AssignLicensePage.BuildUrl(lastLicenseAsked, feedId);
                        }
                    }

                    // Download rows for this package id in this feed. They are matched to versions
                    // below by exact version text.
                    var downloads =
                        new Data.DB.Context(false)
                        .PackageDownloads_GetDownloads(feed.FeedName, packageVersionInfo.Id, null, null);

                    // Computed once and passed to every statistics link.
                    var otherVersionsCount = packageVersionInfo.OtherVersions?.Count() ?? 0;

                    // The version-statistics query below is deferred, so it runs only when
                    // VersionStatistics is enumerated. Each other version is group-joined with the
                    // download rows whose Version_Text equals its VersionNumber. A version with no
                    // rows gets Count 0 and a null last date, because DefaultIfEmpty(null) gives
                    // Max a single null. For example, version "1.0" with rows on two dates gets
                    // Count 2 and the later date.
                    var free = Licensing.LicensingInformation.IsFreeEditionOrInvalid;

                    package.VersionStatistics = from v in packageVersionInfo.OtherVersions ?? Enumerable.Empty<UnifiedPackageVersion>()
                        join d in downloads on (v.VersionNumber) equals d.Version_Text into g
                        let grouped = (Version: v, Count: g.Count(), LastDownloadDate: g.DefaultIfEmpty(null).Max(x => x?.Download_Date))
                        select new PackageVersionInformation
                        {
                            // A download count that the feed supplies is preferred over the number
                            // of matched download rows. On the free edition the statistics are
                            // masked with "-".
                            Downloads = free ? "-" : (grouped.Version.DownloadCount ?? grouped.Count).ToString(),
                            Link = new Link
                            {
                                Href = grouped.Version.ViewPackageUrl,
                                Text = grouped.Version.VersionNumber,
                                Modal = grouped.Version.ShowAsModal
                            },
                            LastDownload = new Link
                            {
                                Text = free ? "-" : AH.CoalesceString(AH.RelativeDate(DateTime.UtcNow, grouped.LastDownloadDate), "-"),
                                Title = free ? "" : WUtil.FormatUtcDateTime(grouped.LastDownloadDate, DateTimeFormat.Full)
                            },
                            VersionStatisticsUrl = !free && grouped.Count > 0 ? Packages.xOldPackageVersionStatisticsPage.BuildUrl(feed.FeedId, id.Name, grouped.Version?.VersionNumber, otherVersionsCount) : null
                        };

                    // Docker feeds get no vulnerability list.
                    if (feed.FeedType != ProGetFeedType.Docker)
                    {
                        package.Vulnerabilities = (await feed.GetVulnerabilitiesForPackageAsync(packageVersionInfo.Id, packageVersionInfo.Version, packageVersionInfo.PackageIdentifier?.Name ?? packageVersionInfo.Id, packageVersionInfo.PackageIdentifier?.Group)).Select(v => new PackageVulnerability(v));
                    }

                    // Parse failures must not abort the sort, so any exception is turned into
                    // null.
                    object TryParseVersion(string versionText)
                    {
                        try
                        {
                            // The result is typed as object so that orderby can compare it with
                            // the default comparer. That comparer puts null below any value, so in
                            // descending order unparsable versions sort last.
                            return factory.ParseVersion(versionText);
                        }
                        catch
                        {
                            return null;
                        }
                    }

                    // Dependents are looked up for this exact name, group and version.
                    var dependents = await new Data.DB.Context(false).PackageDependents_GetPackageDependentsAsync(feed.FeedId, id.Name, id.Group, id.Version);
                    // Dependents stays null when there are none. Otherwise, the rows are sorted by
                    // version descending before grouping, and grouping keeps that order, so each
                    // group's first row holds the highest dependent version. For example, an "app"
                    // dependent at 2.0 and 1.5 yields one entry with 2.0 and a count of 2.
                    if (dependents.Count > 0)
                    {
                        package.Dependents = from d in dependents
                                             orderby TryParseVersion(d.Dependent_Version_Text) descending, d.Dependent_Version_Text descending
                                             group d by (d.Dependent_Group_Name, d.Dependent_Package_Name) into v
                                             select new PackageDependent(v.First(), v.Count());
                    }

                    // With no licenses, only the packageid key is checked. Any license without a
                    // block reason clears the reason and stops the loop; otherwise the first
                    // license's reason is kept. So a package is blocked only when every license
                    // blocks it: licenses A blocked and B allowed give no reason.
                    foreach (var license in (packageVersionInfo.Licenses ?? Enumerable.Empty<string>()).DefaultIfEmpty(lastLicenseAsked))
                    {
                        // A null reason from the rule means this license does not block the
                        // download.
                        var blockReason = await feed.GetLicenseRuleBlockReasonAsync(license);
                        if (blockReason == null)
                        {
                            package.DownloadBlockReason = null;
                            break;
                        }
                        else if (package.DownloadBlockReason == null)
                        {
                            package.DownloadBlockReason = blockReason;
                        }
                    }

                    // The vulnerability check runs only when no license reason is set, so a
                    // license reason always wins over the vulnerability message.
                    if (packageVersionInfo.Version != null && string.IsNullOrEmpty(package.DownloadBlockReason))
                    {
                        // The vulnerability check uses the identifier's name and group when
                        // available, and otherwise falls back to the package id with no group.
                        if (await feed.IsBlockedDueToVulnerabilityAsync(packageVersionInfo.Id, packageVersionInfo.Version, packageVersionInfo.PackageIdentifier?.Name ?? packageVersionInfo.Id, packageVersionInfo.PackageIdentifier?.Group))
                            package.DownloadBlockReason = "Package has a known security vulnerability.";
                    }

                    // The access policy is checked last and only when neither licenses nor
                    // vulnerabilities blocked the download; its own description is shown, or a
                    // default text when that is empty.
                    if (string.IsNullOrEmpty(package.DownloadBlockReason) && package.PackageIdentifier != null)
                    {
                        // package.PackageIdentifier forwards to the wrapped info, so this check is
                        // skipped when the feed gives no identifier.
                        var accessPolicy = await feed.GetPackageAccessPolicyAsync(package.PackageIdentifier);
                        if (!accessPolicy.CanDownload)
                            package.DownloadBlockReason = AH.CoalesceString(accessPolicy.Description, "Package access policy is preventing download.");
                    }

                    // Messages keeps its empty default here, so a success reply carries an empty
                    // list rather than null.
                    return new GetPackageResult { Package = package };
                }
            }
            catch (Exception ex)
            {
                // The full exception text is logged, while only its message reaches the client.
                Privobex.Diagnostics.Logger.Log(Privobex.Diagnostics.MessageLevel.Error, ex.Message, "Web", ex.ToString(), ex);
                // The reply has no Package, so the client sees only the error text built from
                // ex.Message.
                return new GetPackageResult
                {
                    Messages = new[]
                        {
                                new MessageData
                                {
                                    Class = "error",
                                    Text = "An error occurred getting the package: " + ex.Message
                                }
                            }
                };

            }
        }

        /// <summary>
        /// Follows the same pattern as GetPackageAsync: the privilege check is done by hand against
        /// the client-supplied feed id.
        /// </summary>
        [Privobex.Web.Handlers.AjaxMethod]
        [Privobex.Security.ForceManualTaskValidation]
        private static async Task<object> GetHistoryAsync(int feedId, string urlPackageVersionIdentifier)
        {
            try
            {
                // feedId comes from the client, so the check is made for that feed before it is
                // opened.
                WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageFeeds, feedId);
                using (var feed = Feed.GetFeed(feedId))
                {
                    feed.PackageFilterUsage = Extensibility.PackageFilters.PackageFilterUsage.ExcludedFromPackageBrowsing;
                    // For an inactive feed, null is returned instead of a message.
                    if (!feed.IsActive)
                        return null;

                    var factory = UnifiedFeedDataFactory.Create(feed);
                    // The identifier is parsed with the factory of the feed given by id, not the
                    // feed in the page URL.
                    var package = factory.ParsePackageIdentifier(urlPackageVersionIdentifier);
                    // The factory's history result is returned as it is, without any wrapping.
                    var history = await factory.GetHistoryAsync(feed, package);
                    return history;
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and return null, which the client receives as no history.
                Privobex.Diagnostics.Logger.Log(Privobex.Diagnostics.MessageLevel.Error, "Failed to get repackage history for package " + urlPackageVersionIdentifier + ": " + ex.Message, "Web", ex.ToString(), ex);
                return null;
            }
        }
        #endregion

        #region Helper Classes

        /// <summary>
        /// Reply of GetPackageAsync. Either Package is set with an empty message list, or only
        /// Messages is filled.
        /// </summary>
        private sealed class GetPackageResult
        {
            /// <summary>
            /// Always true, so the client can tell this result from other replies.
            /// </summary>
            public bool IsPackageResult => true;
            /// <summary>
            /// Null whenever a warning or error message is returned instead.
            /// </summary>
            public UnifiedPackageInfo2 Package { get; set; }
            /// <summary>
            /// Defaults to an empty sequence, so serialization yields an empty list rather than
            /// null.
            /// </summary>
            public IEnumerable<MessageData> Messages { get; set; } = Enumerable.Empty<MessageData>();
        }

        /// <summary>
        /// One row of the other-versions table. All values are preformatted strings or links.
        /// </summary>
        private sealed class PackageVersionInformation
        {
            public Link Link { get; set; }
            /// <summary>
            /// Either the feed-supplied count, the number of matched download rows, or "-" on the
            /// free edition.
            /// </summary>
            public string Downloads { get; set; }
            public Link LastDownload { get; set; }
            /// <summary>
            /// Null on the free edition or when no download rows matched this version.
            /// </summary>
            public string VersionStatisticsUrl { get; set; }
        }

        /// <summary>
        /// A wrapper over UnifiedPackageInfo. Most members forward to it, while the settable ones
        /// are filled in GetPackageAsync. The permission-gated URLs are computed on each read,
        /// against the current user and the stored feed id.
        /// </summary>
        private sealed class UnifiedPackageInfo2
        {
            private readonly UnifiedPackageInfo upi;
            /// <summary>
            /// Used both for the permission checks and for AllVersionsStatisticsUrl.
            /// </summary>
            private int feedId;

            public UnifiedPackageInfo2(UnifiedPackageInfo upi, int feedId)
            {
                this.upi = upi;
                this.feedId = feedId;
            }
            public string Id => this.upi.Id;
            public string Title => this.upi.Title;
            /// <summary>
            /// Versions are turned into strings, and a missing version stays null.
            /// </summary>
            public string Version => this.upi.Version?.ToString();
            public string LatestVersion => this.upi.LatestVersion?.ToString();
            public string AbsoluteLatestVersion => this.upi.AbsoluteLatestVersion?.ToString();
            public FormattedText Description => this.upi.Description;
            public IEnumerable<TitledText> AdditionalInformation => this.upi.AdditionalInformation;
            public IEnumerable<InstallationInstructions> InstallationInstructions => this.upi.InstallationInstructions;
            public IEnumerable<DependencyGroup> DependencyGroups => this.upi.DependencyGroups;
            public IEnumerable<Link> Tags => this.upi.Tags;
            public IEnumerable<Link> ContainerLinks => this.upi.ContainerLinks;
            public IEnumerable<PackageVersionInformation> VersionStatistics { get; set; }
            public string ImageUrl => this.upi.ImageUrl;
            public string ProjectUrl => this.upi.ProjectUrl;
            public Link Organization => this.upi.Organization;
            public IEnumerable<LicenseInfo> Licenses { get; set; }
            /// <summary>
            /// Shows the current time when no update date is known.
            /// </summary>
            public string LastUpdatedDate => WUtil.FormatUtcDateTime(this.upi?.LastUpdatedDate ?? DateTime.UtcNow, DateTimeFormat.Short);
            public bool Local => this.upi.Local;
            public bool Cached => this.upi.Cached;
            public int? DownloadCount => this.upi.DownloadCount;
            public bool HasSymbols => this.upi.HasSymbols;
            public string ViewSymbolsUrl =>this.upi.ViewSymbolsUrl;
            public string DownloadWithSymbolsUrl => this.upi.DownloadWithSymbolsUrl;
            public string ListOrUnlist => this.upi.ListOrUnlist;
            /// <summary>
            /// Inverts the wrapped hide flag, so the client reads a show flag.
            /// </summary>
            public bool ShowVulnerabilities => !this.upi.HideVulnerabilityList;
            public bool ShowFileBrowser => !this.upi.HideFileBrowser;
            public bool VulnerabilitiesConfigured { get; set; }
            /// <summary>
            /// Null when there is no hash; otherwise the bytes are written out as hex.
            /// </summary>
            public string SHA1Hash => this.upi.SHA1Hash == null ? null : new HexString(this.upi.SHA1Hash).ToString();
            /// <summary>
            /// Copied into an array on each read; null when the package has no metadata.
            /// </summary>
            public IEnumerable<KeyValuePair<string, string>> Metadata => this.upi.Metadata?.ToArray();
            public string DownloadBlockReason { get; set; }
            public string AssignLicenseUrl { get; set; }
            /// <summary>
            /// The download links depend on DownloadBlockReason being null, not empty, so an empty
            /// reason still hides them. They are read when the result is serialized, after the
            /// block checks above have run.
            /// </summary>
            public string DownloadUrl => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.DownloadPackage, feedId) && this.DownloadBlockReason == null ? this.upi.DownloadUrl : null;
            /// <summary>
            /// Follows the same rule as DownloadUrl: the DownloadPackage permission is needed and
            /// no block reason may be set.
            /// </summary>
            public string DownloadMetadataUrl => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.DownloadPackage, feedId) && this.DownloadBlockReason == null ? this.upi.DownloadMetadataUrl : null;
            /// <summary>
            /// This and the URLs below depend on their own task permission only, not on
            /// DownloadBlockReason.
            /// </summary>
            public string PullUrl => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.PullPackages, feedId) ? this.upi.PullUrl : null;
            public string RepackageUrl => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.RepackagePackages, feedId) ? this.upi.RepackageUrl : null;
            public string DeleteUrl => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.DeletePackages, feedId) ? this.upi.DeleteUrl : null;
            public string UnlistUrl => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ListOrUnlistPackages, feedId) ? this.upi.UnlistUrl : null;
            public string StatisticsUrl => this.upi.StatisticsUrl;
            /// <summary>
            /// Built here from the feed id and package id rather than taken from the wrapped info.
            /// </summary>
            public string AllVersionsStatisticsUrl => Packages.xOldPackageStatisticsPage.BuildUrl(this.feedId, this.Id);
            public string EditUrl => this.upi.EditUrl;
            public string ViewTagsUrl => this.upi.ViewTagsUrl;
            public IEnumerable<PackageFile> PackageFiles => this.upi.PackageFiles;
            public IEnumerable<PackageVulnerability> Vulnerabilities { get; set; }
            public IEnumerable<PackageDependent> Dependents { get; set; }
            /// <summary>
            /// GetPackageAsync passes this to the access-policy check.
            /// </summary>
            public Privobex.Feeds.IPackageIdentifier PackageIdentifier => this.upi.PackageIdentifier;
        }

        /// <summary>
        /// One license entry for display, with link, text, hover title and a CSS class for the
        /// badge.
        /// </summary>
        private sealed class LicenseInfo
        {
            /// <summary>
            /// Used when the server knows a rule for the license text. Allow true maps to "info",
            /// false to "error", and null to "notice", as lowercased InfoBlockType names.
            /// </summary>
            public LicenseInfo(Privobex.ProGet.Feeds.PackageLicenseInfo license, string url)
            {
                this.Url = Licenses.LicensesOverviewPage.BuildUrl(license.ExternalId, null);
                this.Text = license.ExternalId;
                // The title pairs the rule's title with the license text it was found by, in
                // parentheses.
                this.Title = license.Title + " (" + url + ")";

                if (license.Allow == true)
                    this.CssClass = Privobex.Web.Controls.InfoBlockType.Info.ToString().ToLowerInvariant();
                else if (license.Allow == false)
                    this.CssClass = Privobex.Web.Controls.InfoBlockType.Error.ToString().ToLowerInvariant();
                else
                    this.CssClass = Privobex.Web.Controls.InfoBlockType.Notice.ToString().ToLowerInvariant();
            }
            /// <summary>
            /// Used when no rule is known for the text. The text is read in one of three shapes,
            /// and each one gets the "notice" class.
            /// </summary>
            public LicenseInfo(string url, UnifiedPackageInfo packageInfo, Feed feed)
            {
                this.Title = url;
                // An http or https license is linked directly, and the link text is "Unknown".
                if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    this.Url = url;
                    this.Text = "Unknown";
                }
                else if (url.StartsWith("package://", StringComparison.OrdinalIgnoreCase))
                {
                    var packageUrl = url.Substring("package://".Length).Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    var path = string.Join("/", packageUrl.Skip(2));
                    this.Url = "/package-files/download?packageId=" + Uri.EscapeDataString(packageUrl[0])
                        + "&version=" + Uri.EscapeDataString(packageUrl[1])
                        + "&feedName=" + Uri.EscapeDataString(feed.FeedName)
                        + "&path=" + Uri.EscapeDataString(path);
                    this.Text = path;
                }
                else
                {
                    // Any other text is treated as a file path inside this package version, e.g.
                    // "LICENSE.txt" in the current package.
                    this.Url = "/package-files/download?packageId=" + Uri.EscapeDataString(packageInfo.Id)
                        + "&version=" + Uri.EscapeDataString(packageInfo.Version.ToString())
                        + "&feedName=" + Uri.EscapeDataString(feed.FeedName)
                        + "&path=" + Uri.EscapeDataString(url);
                    this.Text = url;
                }

                this.CssClass = Privobex.Web.Controls.InfoBlockType.Notice.ToString().ToLowerInvariant();
            }

            public string Url { get; }
            public string Text { get; }
            public string Title { get; }
            public string CssClass { get; }
        }

        /// <summary>
        /// The input object given to the client script. It describes the feed, the URLs the script
        /// calls, and the promotion, deployment and vulnerability details.
        /// </summary>
        private sealed class UnifiedPackageInput
        {
            /// <summary>
            /// Starts true and is set false only for a null feed, in which case every other member
            /// keeps its default.
            /// </summary>
            public bool FeedExists { get; } = true;
            public string GetPackageUrl { get; }
            public string GetHistoryUrl { get; }
            public string PromotePackageUrl { get; }
            public string AddVulnerabilityUrl { get; }
            public string UrlPackageVersionIdentifier { get; }
            public string FeedName { get; }
            public int FeedId { get; }
            public string FeedType { get; }
            public string PackageName { get; }
            public string PackageTypeName { get; }
            public string BrowseFeedUrl => Feeds.BrowseFeedPage_UNUSED.BuildUrl(this.FeedName);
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

            /// <summary>
            /// Called once from CreateChildControls with the page's feed row, identifier and
            /// factory.
            /// </summary>
            public UnifiedPackageInput(Data.Tables.Feeds feed, string urlPackageVersionIdentifier, UnifiedFeedDataFactory factory)
            {
                // A null identifier throws. A null feed still gives an object, flagged only as not
                // existing.
                if (urlPackageVersionIdentifier == null)
                    throw new ArgumentNullException(nameof(urlPackageVersionIdentifier));

                if (feed == null)
                {
                    this.FeedExists = false;
                    return;
                }

                // An empty or unreadable configuration falls back to a default FeedConfig, so
                // DeploymentRecordsEnabled takes that object's default.
                FeedConfig parsedConfig = null;
                if (!string.IsNullOrEmpty(feed.FeedConfiguration_Xml))
                {
                    try
                    {
                        // A failed cast throws inside the try as well and is swallowed the same
                        // way as a failed parse.
                        parsedConfig = (FeedConfig)Persistence.DeserializeFromPersistedObjectXml(feed.FeedConfiguration_Xml);
                    }
                    catch
                    {
                    }
                }

                parsedConfig = parsedConfig ?? new FeedConfig();

                this.FeedName = feed.Feed_Name;
                this.FeedId = feed.Feed_Id;
                this.FeedType = feed.FeedType_Name;
                this.FeedActive = feed.Active_Indicator;
                this.FeedCanCache = feed.Cache_Connectors_Indicator;
                // Maven feeds show "Artifact", Helm "Chart", RubyGems "Gem", and every other type
                // "Package".
                this.PackageTypeName = feed.FeedType_Name == Data.Domains.FeedTypes.Maven ? "Artifact" : feed.FeedType_Name == Data.Domains.FeedTypes.Helm ? "Chart": feed.FeedType_Name == Data.Domains.FeedTypes.RubyGems ? "Gem" : "Package";
                this.UrlPackageVersionIdentifier = urlPackageVersionIdentifier;
                // The cast gives the method group a delegate type, so Ajax.GetUrl can resolve the
                // static Ajax method.
                this.GetPackageUrl = Ajax.GetUrl((Func<int, string, Task<object>>)GetPackageAsync);
                this.GetHistoryUrl = Ajax.GetUrl((Func<int, string, Task<object>>)GetHistoryAsync);
                this.DeploymentsEnabled = parsedConfig.DeploymentRecordsEnabled;
                this.StatisticsEnabled = true;
                // This is the same free-edition flag that masks the download statistics in
                // GetPackageAsync.
                this.IsFreeEdition = Licensing.LicensingInformation.IsFreeEditionOrInvalid;

                // The parsed id feeds the vulnerability link, the promotion and deployment
                // lookups, and the promote link.
                var id = factory.ParsePackageIdentifier(urlPackageVersionIdentifier);
                this.IsVulnerabilitiesConfigured = new Data.DB.Context(false).Feeds_GetVulnerabilitySources(feed.Feed_Id).Select(s => s).Any();
                VulnerabilitySources = new Data.DB.Context(false).Feeds_GetVulnerabilitySources(feed.Feed_Id).AsEnumerable();
                // Source names are joined with commas, so sources "A" and "B" become "A,B".
                VulnerabilitySourcesString = string.Join(",", VulnerabilitySources.Select(x => x.VulnerabilitySource_Name));
                // Takes the first vulnerability-download task of any scope. Without one, both
                // times stay "never".
                var jobs = new Data.DB.Context(false).ScheduledTasks_GetScheduledTasks(null).FirstOrDefault(x => x.ScheduledTaskType_Code == "VulnerabilityDownloader");
                // Both values stay "never" unless a VulnerabilityDownloader task is found.
                LastDownload = "never";
                NextDownload = "never";
                if(jobs!=null)
                {
                    // A task that has never started gives null here rather than "never".
                    LastDownload = jobs.LastExecution_Start_Date?.ToString();
                    NextDownload = jobs.Format();
                }
                // The filter passed is "F" followed by the feed id, e.g. "F7" for feed 7.
                ScheduledTaskUrl = Administration.ScheduledTasks.ScheduledTasksOverviewPage.BuildUrl("F"+this.FeedId.ToString());
                // Checked without a feed id. Without this permission, AddVulnerabilityUrl stays
                // null.
                bool isAuthorized = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageScheduledJobs);
                if(isAuthorized)
                AddVulnerabilityUrl = Vulnerabilities.CreateVulnerabilityPage.BuildUrl(feed.Feed_Id, feed.FeedType_Name, id.Name, id.Version);

                // For factories without promotion support, the promotion flag stays false and both
                // lists stay null.
                if (factory.SupportsPackagePromotion)
                {
                    this.PromotionsAndDeploymentsSupported = true;

                    // Promotions are fetched by name, group and version, then ordered oldest
                    // first. For example, a promotion of 1.0 to 2.0 out of this feed appears on
                    // the 1.0 page, and in the target feed on the 2.0 page.
                    var promotions = new Data.DB.Context(false).Packages_GetPackagePromotions(id.Name, id.Group, null, null, id.Version);

                    // Only promotions into or out of this feed are kept. A promotion that renamed
                    // the version matches on its old version text when this feed is the source,
                    // and on the new one when this feed is the target. Promotions without a new
                    // version are kept whatever the version.
                    this.PackagePromotions = promotions.OrderBy(p => p.Promoted_Date)
                        .Where(p => p.From_Feed_Id == this.FeedId || p.To_Feed_Id == this.FeedId)
                        .Where(p => string.IsNullOrEmpty(p.New_Version_Text) || (p.From_Feed_Id == this.FeedId ? p.Version_Text : p.New_Version_Text) == id.Version)
                        .Select(p => new PackagePromotion(p, id, factory))
                        .ToList();

                    // The promote link is shown only if the user can promote into at least one
                    // other feed of the same type.
                    bool isAuthorizedToPromote = new Data.DB.Context(false).Feeds_GetFeeds((Data.YNIndicator?)false)
                        .Where(f => f.Feed_Id != feed.Feed_Id)
                        .Where(f => f.FeedType_Name == feed.FeedType_Name)
                        .Where(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.PromotePackages, f.Feed_Id))
                        .Where(f => true)
                        .Any();


                    // Null when the user cannot promote into any other feed of the same type.
                    this.PromotePackageUrl = isAuthorizedToPromote ? Packages.PromotePackagePage.BuildUrl(id.Name, id.Group, id.Version, feed.Feed_Id) : null;
                    // The npm scope's leading "@" is removed from the group before deployments are
                    // looked up. This happens after the promotion and promote-link lookups, which
                    // still use the group with "@".
                    if (this.FeedType == Data.Domains.FeedTypes.Npm && !string.IsNullOrEmpty(id.Group) && id.Group.StartsWith("@"))
                        id.Group = id.Group.Substring(1);

                    // This lookup uses the group after the "@" removal above, e.g. "scope" instead
                    // of "@scope".
                    var deployments = new Data.DB.Context(false).Packages_GetPackageDeployments(feed.Feed_Id, id.Name, id.Group, id.Version);

                    // Deployments are listed oldest first, each wrapped for display.
                    this.PackageDeployments = deployments.OrderBy(d => d.Deployment_Date).Select(d => new PackageDeployment(d)).ToList();
                }

                // Set whether or not promotions are supported.
                this.DependenciesSupported = factory.SupportsDependencies;

            }
        }

        /// <summary>
        /// One promotion history row, linking to the package in the source and target feeds.
        /// </summary>
        private sealed class PackagePromotion
        {
            public PackagePromotion(PackagePromotions_Extended p, UnifiedPackageId id, UnifiedFeedDataFactory factory)
            {
                // The source link uses the version text the package had before promotion.
                this.FromFeedName = new Link { Text = p.From_Feed_Name, Href = BuildPackageUrl(p.From_Feed_Id, p.From_Feed_Name, new UnifiedPackageId { Group = id.Group, Name = id.Name, Version = p.Version_Text }, factory) };
                this.ToFeedName = new Link { Text = p.To_Feed_Name, Href = BuildPackageUrl(p.To_Feed_Id, p.To_Feed_Name, new UnifiedPackageId { Group = id.Group, Name = id.Name, Version = AH.CoalesceString(p.New_Version_Text, p.Version_Text) }, factory) };
                this.OldVersion = p.Version_Text;
                this.NewVersion = AH.CoalesceString(p.New_Version_Text, p.Version_Text);
                this.PromotedByUser = p.PromotedBy_User_Name;
                this.PromotedDate = WUtil.FormatUtcDateTime(p.Promoted_Date, DateTimeFormat.Full);
                this.Comments = p.Comments_Text;
            }

            /// <summary>
            /// Builds a link to this page for the given feed, so the relative URL from the factory
            /// must already be escaped.
            /// </summary>
            private static string BuildPackageUrl(int feedId, string feedName, UnifiedPackageId id, UnifiedFeedDataFactory factory)
            {
                // No link is built when the user cannot view the feed.
                if (!factory.SupportsPackagePromotion || !WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ViewPackages, feedId))
                {
                    // No link is built either when promotions are unsupported.
                    return null;
                }

                return xOldPackageVersionPage.BuildUrl(feedName, factory.GetRelativePackageUrl(id));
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
        /// A read-only view of one deployment row; the date is formatted in the short UTC format on
        /// each read.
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
        /// One vulnerability entry, with a link to its details page and an assessment span rendered
        /// as HTML.
        /// </summary>
        private sealed class PackageVulnerability
        {
            private readonly Vulnerabilities_Extended v;

            public PackageVulnerability(Vulnerabilities_Extended vulnerability)
            {
                this.v = vulnerability;
            }

            public string Title => this.v.Title_Text;
            public string Url => Vulnerabilities.VulnerabilityDetailsPage.BuildUrl(this.v.Vulnerability_Id);
            /// <summary>
            /// The span is rendered to a string so that the client receives it as markup.
            /// </summary>
            public string AssessmentHtml => VulnerabilityAssessmentStatus.Span(this.v).ToString();

            /// <summary>
            /// Equality by vulnerability id lets set and distinct operations treat repeated entries
            /// as one.
            /// </summary>
            public override bool Equals(object obj)
            {
                // Two entries are equal when their vulnerability id matches, whatever else
                // differs, and the hash code follows the same id.
                return obj is PackageVulnerability pv && EqualityComparer<int>.Default.Equals(this.v.Vulnerability_Id, pv.v.Vulnerability_Id);
            }
            public override int GetHashCode()
            {
                // Uses the same id as Equals, so equal entries always share a hash code.
                return 238427441 + EqualityComparer<int>.Default.GetHashCode(this.v.Vulnerability_Id);
            }
            /// <summary>
            /// A set value is shown as its number, e.g. 30 becomes "30".
            /// </summary>
            public string ExpirationDays
            {
                get
                {
                    var expirationDays = v.Expiration_Days;
                    string assessmentExpirationDays = null;
                    if (expirationDays != null)
                        assessmentExpirationDays = expirationDays.ToString();

                    // Shows "-" when no expiration is set.
                    assessmentExpirationDays = assessmentExpirationDays ?? "-";

                    return assessmentExpirationDays;
                }
            }
        }

        /// <summary>
        /// One dependent package row for the dependents table, built from the first row of a group
        /// and the group's size.
        /// </summary>
        private sealed class PackageDependent
        {
            private readonly PackageDependents d;

            public PackageDependent(PackageDependents dependent, int versions)
            {
                // Built once, from both the depended-on package and the dependent's group and
                // name.
                this.VersionsUrl = PackageUsagePage.ConsumerVersionsPage.BuildUrl(dependent.Feed_Id, dependent.Group_Name, dependent.Package_Name, dependent.Version_Text, dependent.Dependent_Group_Name, dependent.Dependent_Package_Name);
                this.d = dependent;
                this.Versions = versions;
            }

            /// <summary>
            /// Looks the feed up on every read; null when there is no dependent feed id.
            /// </summary>
            public string Feed => this.d.Dependent_Feed_Id == null ? null : Privobex.ProGet.Feeds.Feed.GetFeed(this.d.Dependent_Feed_Id.Value)?.FeedName;

            public string Group => this.d.Dependent_Group_Name;
            public string Name => this.d.Dependent_Package_Name;
            /// <summary>
            /// Taken from the group's first row, which the descending sort in GetPackageAsync makes
            /// the highest version.
            /// </summary>
            public string LatestVersion => this.d.Dependent_Version_Text;
            /// <summary>
            /// The number of dependent version rows in the group.
            /// </summary>
            public int Versions { get; }
            public string VersionsUrl { get; }
            /// <summary>
            /// A new FormattedText object is created on each read, marked as Markdown.
            /// </summary>
            public FormattedText Notes => new FormattedText { Format = TextFormat.Markdown, Text = this.d.Notes_Text };
        }

        #endregion
    }
}
