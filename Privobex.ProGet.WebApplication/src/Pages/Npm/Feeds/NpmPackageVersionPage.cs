/*
 * Renders the detail page for one npm package version in a feed, reached at
 * /npm-feeds/{feed}/{name}/{version} or /npm-feeds/{feed}/{part}/{part}/{version}. GetPackageInfo
 * parses the request path, resolves the feed, loads the package metadata and moves it to the
 * requested version; a Lazy wrapper runs it at most once per page instance, and both the
 * feed-scoping check and CreateChildControls share that result. CreateChildControls passes the
 * values to a Knockout container, including a getInfo URL that lets the client call
 * GetFullPackageInfo, which reloads the metadata by feed id.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using Privobex.ProGet.Feeds;
using Privobex.Web;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Help;
using Privobex.ProGet.WebApplication.Pages.Npm.Packages;
using Privobex.ProGet.WebApplication.Resources;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Handlers;

namespace Privobex.ProGet.WebApplication.Pages.Npm.Feeds
{
    using Web = Privobex.Web;

    /// <summary>
    /// Accepts three or four path segments after the prefix; FeedUrlRegex below captures the same
    /// segments from the full path.
    /// </summary>
    [Web.PageFree.RegexUrl("/npm-feeds", @"(?>/[^/]+/[^/]+/[^/]+(/[^/]+)?/?)$")]
    [SecuredTaskRequired(SecuredTask.Feeds_ViewFeed)]
    internal sealed class NpmPackageVersionPage : ProGetSimplePageBase, IScopedByFeed
    {
        private static readonly LazyRegex FeedUrlRegex = new LazyRegex(@"^/npm-feeds/(?<1>[^/]+)/(?<2>[^/]+)/(?<3>[^/]+)(/(?<4>[^/]+))?/?$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled);

        /// <summary>
        /// Deferred so the path parsing and package fetch happen once, on first use by either the
        /// FeedId property or CreateChildControls.
        /// </summary>
        private Lazy<PackageInfo> getPackageInfo;

        public NpmPackageVersionPage()
        {
            this.getPackageInfo = new Lazy<PackageInfo>(this.GetPackageInfo);
        }

        /// <summary>
        /// Reading this forces the full lookup, including the package fetch, not just the feed.
        /// </summary>
        int? IScopedByFeed.FeedId => this.getPackageInfo.Value.Feed.FeedId;

        /// <summary>
        /// EscapeUriString leaves '/' as is, so a name containing a slash becomes two segments and
        /// the URL takes the four-segment form that GetPackageInfo recombines.
        /// </summary>
        public static string BuildUrl(string feedName, string packageName, string packageVersion)
        {
            return "/npm-feeds/" + Uri.EscapeUriString(feedName) + "/" + Uri.EscapeUriString(packageName) + "/" + Uri.EscapeUriString(packageVersion);
        }

        protected override void CreateChildControls()
        {
            var pageInfo = this.getPackageInfo.Value;
            // Taken from the URL rather than the metadata, because Package can be null when the
            // lookup found nothing.
            var version = pageInfo.Version.ToString();

            this.Title = pageInfo.Name + " " + version;

            var package = pageInfo.Package;
            var feed = pageInfo.Feed;

            // Every package-derived value is null-conditional so the page still renders for an
            // unknown package. local is true only when IsCached is true, delete gets a URL only
            // when IsLocal is true, and in the version list the current version gets a null url so
            // it is not a link to itself.
            this.MainContent.Add(
                new Banner(
                    new BannerSection(
                        new Breadcrumb { { "Feeds", "/feeds" }, { pageInfo.Feed.FeedName + " Feed", BrowseNpmFeedPage.BuildUrl(pageInfo.Feed.FeedName) } },
                        new Web.Controls.SimpleHtml.H1(this.Title)
                    )
                ),
                new KnockoutContainer(this)
                {
                    InputArguments = new
                    {
                        feedId = pageInfo.Feed.FeedId,
                        name = pageInfo.Name.ToString(),
                        version = version,
                        @local = package?.IsCached == true,
                        downloads = package?.DownloadCount?.ToString("#,##0"),
                        delete = (package?.IsLocal ?? false) ? DeleteNpmPackagePage.BuildUrl(feed.FeedId, pageInfo.Name.ToString(), version) : null,
                        tarballUrl = pageInfo.TarballUrl,
                        published = WUtil.FormatUtcDateTime(package?.Published.ToLocalTime(), DateTimeFormat.Full),
                        getInfo = DynamicHttpHandling.GetJavascriptDataUrl(new Func<int, string, string, object>(GetFullPackageInfo)),
                        pull = PullNpmPackagePage.BuildUrl(pageInfo.Feed.FeedId, pageInfo.Name.ToString(), version),
                        helpAutoconfig = NpmConfigHelpPage.BuildUrl(pageInfo.Feed.FeedName),
                        description = package?.Description,
                        readme = package?.Readme,
                        dependencies = package?.Dependencies.Select(d => new { id = d.Key, version = d.Value }),
                        versions = package?.AllVersions.AsEnumerable().Reverse().Select(v => new
                        {
                            version = v.Version.ToString(),
                            url = v.Version == package.CurrentVersion ? null : BuildUrl(feed.FeedName, pageInfo.Name.ToString(), v.Version.ToString())
                        })
                    }
                }
            );

            this.IncludeClientResource(new StylesheetResource("/Resources/Styles/PackageDetails.css"));
            this.IncludeClientResource(ClientResources.marked.marked_js);
            this.IncludeClientResource(PrivobexLibWebCR.inedojq_frameddialog);
        }

        [AjaxMethod]
        private static async Task<object> GetFullPackageInfo(int feedId, string name, string version)
        {
            var feed = NpmFeed.GetNpmFeed(feedId);
            var packageId = NpmPackageId.Parse(name);
            var package = await feed.TryGetPackageAsync(packageId, true);
            package = package.ChangeVersion(NpmVersion.Parse(version));
            return new
            {
                description = package.Description,
                homepage = package.Homepage,
                readme = package.Readme,
                published = package.Published.ToLocalTime().ToString(),
                dependencies = package.Dependencies.Select(d => new { id = d.Key, version = d.Value }),
                versions = package.AllVersions.AsEnumerable().Reverse().Select(v => new
                {
                    version = v.Version.ToString(),
                    url = v.Version == package.CurrentVersion ? null : BuildUrl(feed.FeedName, packageId.ToString(), v.Version.ToString())
                })
            };
        }

        private PackageInfo GetPackageInfo()
        {
            // AbsolutePath is still percent-encoded, so each captured group is unescaped on its
            // own after matching.
            var match = FeedUrlRegex.Value.Match(HttpContext.Current.Request.Url.AbsolutePath);
            var feedName = Uri.UnescapeDataString(match.Groups[1].Value);

            NpmPackageId packageName;
            NpmVersion packageVersion;
            // A non-empty group 4 means the two middle segments together form the package name,
            // joined with '/' before parsing.
            if (!string.IsNullOrEmpty(match.Groups[4].Value))
            {
                packageName = NpmPackageId.Parse(Uri.UnescapeDataString(match.Groups[2].Value) + "/" + Uri.UnescapeDataString(match.Groups[3].Value));
                packageVersion = NpmVersion.Parse(Uri.UnescapeDataString(match.Groups[4].Value));
            }
            else
            {
                packageName = NpmPackageId.Parse(Uri.UnescapeDataString(match.Groups[2].Value));
                packageVersion = NpmVersion.Parse(Uri.UnescapeDataString(match.Groups[3].Value));
            }

            var feed = NpmFeed.GetNpmFeed(feedName);
            // CreateChildControls is synchronous, so the async lookup is started on the thread
            // pool and its result is awaited by blocking.
            var package = TaskExtensions.Result(Task.Run(() => feed.TryGetPackageAsync(packageName, false)));
            // When the package is not found, PackageInfo is still built with a null Package and
            // the version taken from the URL.
            if (package != null)
                package = package.ChangeVersion(packageVersion);

            return new PackageInfo(feed, packageName, packageVersion, package);
        }

        /// <summary>
        /// Immutable bundle of the parsed URL values, the resolved feed and the possibly null
        /// metadata.
        /// </summary>
        private sealed class PackageInfo
        {
            public PackageInfo(NpmFeed feed, NpmPackageId name, NpmVersion version, NpmPackageMetadata package)
            {
                this.Feed = feed;
                this.Name = name;
                this.Version = version;
                this.Package = package;
            }
            public NpmFeed Feed { get; }
            public NpmPackageId Name { get; }
            public NpmVersion Version { get; }
            public NpmPackageMetadata Package { get; }
            public string TarballUrl
            {
                get
                {
                    // Builds the tarball path under the feed's base URL. Unscoped: "lodash"
                    // 4.17.21 gives "lodash/-/lodash-4.17.21.tgz". Scoped: scope "types", name
                    // "node", 1.0.0 gives "@types/node/-/node-1.0.0.tgz". Each part is escaped
                    // with EscapeDataString.
                    var url = this.Feed.ProGetBaseUrl;
                    if (string.IsNullOrEmpty(this.Name.Scope))
                    {
                        url += string.Format("{0}/-/{0}-{1}.tgz", Uri.EscapeDataString(this.Name.Name), Uri.EscapeDataString(this.Version.ToString()));
                    }
                    else
                    {
                        url += string.Format("@{0}/{1}/-/{1}-{2}.tgz", Uri.EscapeDataString(this.Name.Scope), Uri.EscapeDataString(this.Name.Name), Uri.EscapeDataString(this.Version.ToString()));
                    }

                    return url;
                }
            }
        }
    }
}
