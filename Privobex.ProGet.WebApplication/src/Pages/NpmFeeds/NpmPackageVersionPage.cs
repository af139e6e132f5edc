/*
 * Shows one version of an npm package, taking the feed name, package name and version from the
 * request path. GetPackageInfo matches the path against FeedUrlRegex, unescapes the three
 * segments, loads the feed and the package's metadata without the cache, and moves that metadata
 * to the requested version. CreateChildControls passes the result to a Knockout container as plain
 * values and URLs. The client can later call GetFullPackageInfo through the data URL, which
 * repeats the view-permission check itself. When the feed has no such package, Package is null and
 * every value taken from it is null too.
 */
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Help;
using Privobex.ProGet.WebApplication.Pages.NpmPackages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using System;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;

namespace Privobex.ProGet.WebApplication.Pages.NpmFeeds
{
    /// <summary>
    /// Routes paths under /npm-feeds that have exactly three more segments and an optional trailing
    /// slash. GetPackageInfo reads FeedUrlRegex's groups directly, so the two patterns must accept
    /// the same shape.
    /// </summary>
    [RegexUrl("/npm-feeds", "/[^/]+/[^/]+/[^/]+/?$")]
    internal sealed class NpmPackageVersionPage : ProGetPageBase
    {
        /// <summary>
        /// Built on first use. With ExplicitCapture only the numbered groups 1 to 3 capture, and
        /// IgnoreCase lets "/NPM-Feeds/..." match as well.
        /// </summary>
        private static readonly Lazy<Regex> FeedUrlRegex = new Lazy<Regex>(() => new Regex("^/npm-feeds/(?<1>[^/]+)/(?<2>[^/]+)/(?<3>[^/]+)/?$", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture));

        public static string BuildUrl(string feedName, string packageName, string packageVersion)
        {
            return "/npm-feeds/" + Uri.EscapeDataString(feedName) + "/" + Uri.EscapeDataString(packageName) + "/" + Uri.EscapeDataString(packageVersion);
        }

        protected override void CreateChildControls()
        {
            var packageInfo = this.GetPackageInfo();

            // The title and breadcrumb use the version parsed from the URL, so they still render
            // when Package is null.
            var versionString = packageInfo.Version.ToString();
            this.Title = packageInfo.Name + " " + versionString;

            var package = packageInfo.Package;
            var feed = packageInfo.Feed;

            // The last breadcrumb has an empty URL because it is the current page. downloadCount
            // is formatted as "#,##0", so 12345 becomes "12,345". deleteUrl is set only for local
            // packages. The tarball URL follows /npm/{feed}/{name}/-/{name}-{version}.tgz. Each
            // entry in the reversed AllVersions list gets a null url when it is the current
            // version, so that entry is not linked.
            this.MainContent.Add(
                new Breadcrumb(Tuple.Create(packageInfo.Feed.FeedName + " Feed", BrowseNpmFeedPage.BuildUrl(packageInfo.Feed.FeedName)), Tuple.Create(packageInfo.Name + " " + versionString, string.Empty)),
                new KnockoutContainer<NpmPackageVersionPage>
                {
                    InputArguments = new
                    {
                        feedId = packageInfo.Feed.FeedId,
                        name = packageInfo.Name,
                        version = versionString,
                        downloadCount = package?.DownloadCount?.ToString("#,##0"),
                        deleteUrl = package?.IsLocal == true ? DeleteNpmPackagePage.BuildUrl(feed.FeedId, package.Name, versionString) : null,
                        downloadUrl = string.Format("/npm/{0}/{1}/-/{1}-{2}.tgz", Uri.EscapeUriString(packageInfo.Feed.FeedName), Uri.EscapeUriString(packageInfo.Name), Uri.EscapeUriString(versionString)),
                        published = package?.Published.ToLocalTime().ToString(),
                        getDetailsUrl = DynamicHttpHandling.GetJavascriptDataUrl<int, string, string, object>(GetFullPackageInfo),
                        pullUrl = PullNpmPackagePage.BuildUrl(packageInfo.Feed.FeedId, packageInfo.Name, versionString),
                        addConnectorUrl = NpmConfigHelpPage.BuildUrl(packageInfo.Feed.FeedName),
                        description = package?.Description,
                        readme = package?.Readme,
                        dependencies = package?.Dependencies.Select(d => new { name = d.Key, version = d.Value }),
                        versions = package?.AllVersions.AsEnumerable().Reverse().Select(v => new { value = v.Version.ToString(), url = (v.Version != package.CurrentVersion) ? BuildUrl(feed.FeedName, package.Name, v.Version.ToString()) : null })
                    }
                }
            );

            this.IncludeClientResource(
                new StylesheetResource
                {
                    ResourcePath = "~/Resources/Styles/PackageDetails.css",
                    CompatibleVersions = { PrivobexLibCR.Versions.jq171 }
                }
            );

            // Loads marked, a Markdown parser, for the client view; the client receives the raw
            // readme text.
            this.IncludeClientResource(Resources.ClientResources.marked.marked_js);
            this.IncludeClientResource(PrivobexLibCR.inedojq.inedojq_frameddialog);
        }        

        private PackageInfo GetPackageInfo()
        {
            // AbsolutePath keeps the segments percent-encoded, so each group is unescaped
            // separately below.
            var match = FeedUrlRegex.Value.Match(this.Request.Url.AbsolutePath);
            var feedName = Uri.UnescapeDataString(match.Groups[1].Value);
            var packageName = Uri.UnescapeDataString(match.Groups[2].Value);
            var version = Npm.NpmVersion.Parse(Uri.UnescapeDataString(match.Groups[3].Value));

            var feed = Npm.NpmFeed.GetFeed(feedName);
            // Reads without the cache so the page reflects the feed as it is now. A null result
            // means the feed has no package by this name.
            var package = feed.TryGetPackage(packageName, useCache: false);
            if (package != null)
                package.ChangeVersion(version);

            return new PackageInfo(feed, packageName, version, package);
        }

        /// <summary>
        /// Script-facing, so access is checked here. Unlike the page, this reads the package with
        /// the cache and does not check for null, so the package must exist in the feed.
        /// </summary>
        [AjaxMethod]
        private static object GetFullPackageInfo(int feedId, string name, string version)
        {
            // The feed id comes from the client, so the call fails with SecurityException unless
            // the current user may view that feed.
            if (!WebUserContext.IsAuthorizedForTask(SecuredTask.Feeds_ViewFeed, feedId))
                throw new SecurityException();

            var feed = Npm.NpmFeed.GetFeed(feedId);
            var package = feed.TryGetPackage(name, true);
            package = package.ChangeVersion(Npm.NpmVersion.Parse(version));

            return new
            {
                description = package.Description,
                homepage = package.Homepage,
                readme = package.Readme,
                published = package.Published.ToLocalTime().ToString(),
                dependencies = package.Dependencies.Select(d => new { name = d.Key, version = d.Value }),
                versions = package.AllVersions.AsEnumerable().Reverse().Select(v => new { value = v.Version.ToString(), url = (v.Version != package.CurrentVersion) ? BuildUrl(feed.FeedName, package.Name, v.Version.ToString()) : null }),
            };
        }
        
        /// <summary>
        /// Holds the parsed URL parts together with the loaded feed and metadata. Package may be
        /// null.
        /// </summary>
        private sealed class PackageInfo
        {
            public PackageInfo(Npm.NpmFeed feed, string name, Npm.NpmVersion version, Npm.NpmPackageMetadata package)
            {
                this.Feed = feed;
                this.Name = name;
                this.Version = version;
                this.Package = package;
            }

            public Npm.NpmFeed Feed { get; private set; }
            public string Name { get; private set; }
            public Npm.NpmVersion Version { get; private set; }
            public Npm.NpmPackageMetadata Package { get; private set; }
        }
    }
}
