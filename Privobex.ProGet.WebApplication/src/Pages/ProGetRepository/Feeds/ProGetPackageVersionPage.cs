/*
 * Renders the detail page for one package version, addressed by a path under /proget-feeds. The
 * feed name and the package path are read lazily from the request path through a shared regex.
 * CreateChildControls resolves the version or responds with 404, then builds a breadcrumb, an
 * icon, metadata, a download link and a newest-first list of every version of the package. Each
 * entry in that list links back to this page through BuildUrl. ParsedPackage turns the rest of the
 * path into group, name and version.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using Privobex.ProGet.ProGetRepository;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.ProGetRepository.Feeds
{
    /// <summary>
    /// The route needs a feed segment, a second segment and a non-empty remainder, so the shortest
    /// accepted path is /proget-feeds/feed/name/version.
    /// </summary>
    [RegexUrl("/proget-feeds", "(?>/[^/]+/[^/]+/.+)")]
    [SecuredTaskRequired(Privobex.ProGet.WebApplication.Security.SecuredTask.Feeds_ViewFeed)]
    internal sealed class ProGetPackageVersionPage : ProGetPageBase, IScopedByFeed
    {
        /// <summary>
        /// Group 1 is the feed segment and group 2 is everything after it, still escaped. For
        /// /proget-feeds/main/lib/Foo/1.0 this gives "main" and "lib/Foo/1.0".
        /// </summary>
        private static readonly LazyRegex FeedUrlRegex = new LazyRegex("^/proget-feeds/(?<1>[^/]+)/(?<2>.*)$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private Lazy<ProGetFeed> feed;
        private Lazy<ParsedPackage> package;

        public ProGetPackageVersionPage()
        {
            // Both lookups run only on first use, either from FeedId or from CreateChildControls.
            // The feed name is unescaped here, while ParsedPackage unescapes each package segment
            // itself.
            this.feed = new Lazy<ProGetFeed>(() => Privobex.ProGet.ProGetRepository.ProGetFeed.GetFeed(Uri.UnescapeDataString(FeedUrlRegex.Match(HttpContext.Current.Request.Url.AbsolutePath).Groups[1].Value)));
            this.package = new Lazy<ParsedPackage>(() => new ParsedPackage(FeedUrlRegex.Match(HttpContext.Current.Request.Url.AbsolutePath).Groups[2].Value));
        }

        /// <summary>
        /// Reading FeedId forces the feed lookup.
        /// </summary>
        int? IScopedByFeed.FeedId => this.feed.Value.FeedId;

        /// <summary>
        /// Each segment is escaped on its own, and a null or empty group is left out. For example,
        /// ("main", "", "Foo", "1.0") gives "/proget-feeds/main/Foo/1.0", which ParsedPackage reads
        /// back as group "", name "Foo" and version "1.0".
        /// </summary>
        public static string BuildUrl(string feedName, string groupName, string packageName, string packageVersion)
        {
            var url = "/proget-feeds/" + Uri.EscapeDataString(feedName);
            if (!string.IsNullOrEmpty(groupName))
                url += "/" + Uri.EscapeDataString(groupName);
            url += "/" + Uri.EscapeDataString(packageName) + "/" + Uri.EscapeDataString(packageVersion);
            return url;
        }

        protected override void CreateChildControls()
        {
            var feed = this.feed.Value;
            // A path naming a missing version fails here with a not-found response rather than
            // rendering an empty page.
            var package = feed.TryGetPackageVersion(this.package.Value.Group, this.package.Value.Name, this.package.Value.Version);
            if (package == null)
                throw new HttpException(404, "Package not found.");

            this.Title = package.Name + " " + package.Version;

            // EscapeUriString leaves '/' unescaped, so a group such as "a/b" stays as path
            // segments. The trailing slash is added only for a non-empty group, which keeps the
            // URLs below free of a double slash.
            var group = Uri.EscapeUriString(package.Group);
            if (!string.IsNullOrEmpty(group))
                group += "/";

            // The icon and download URLs share the layout
            // /proget/{feed}/{icons|files}/{group/}{name}/{version}.
            var iconUrl = $"/proget/{Uri.EscapeDataString(feed.FeedName)}/icons/{group}{Uri.EscapeDataString(package.Name)}/{Uri.EscapeDataString(package.Version.ToString())}";
            var downloadUrl = $"/proget/{Uri.EscapeDataString(feed.FeedName)}/files/{group}{Uri.EscapeDataString(package.Name)}/{Uri.EscapeDataString(package.Version.ToString())}";

            var deleteLink = new PostBackButtonLink { InnerText = "Delete Package" };
            
            // In the version list, versions are sorted descending by their parsed Version value
            // rather than by text, and each link is built with BuildUrl using this package's
            // group.
            this.MainContent.Add(
                new SHIM_Breadcrumb(
                    Tuple.Create(feed.FeedName + " Feed", BrowseProGetFeedPage.BuildUrl(feed.FeedName)),
                    Tuple.Create(package.Name + " " + package.Version, string.Empty)
                ),
                new Div(
                    new Div(
                        new Div
                        {
                            Class = "package-icon",
                            Style = $"background-image: url('{iconUrl}');"
                        },
                        new Div(
                            new H2("Version"),
                            new P(package.Version.ToString()),
                            new H2("Last Updated"),
                            new P(WUtil.FormatUtcDateTime(package.PublishedDate, DateTimeFormat.Full))
                        ),
                        new Div(
                            new H2("Package Source"),
                            new P("ProGet Hosted")
                        ),
                        new Div(
                            new H2("Download Count"),
                            new P(package.DownloadCount.ToString()),
                            new ButtonLink
                            {
                                InnerText = "Download",
                                Href = downloadUrl
                            }
                        ),
                        new P(deleteLink)
                    ) { Class = "left" },
                    new Div(
                        new Div(new H2(package.Name + " " + package.Version.ToString())) { Class = "top" },
                        new P(package.Description ?? string.Empty),
                        new Div(
                            new H2("All Versions"),
                            new Ul(
                                from v in feed.EnumeratePackageVersions(package.Group, package.Name).OrderByDescending(v => v.Version)
                                select new Li(new A(v.Version.ToString()) { Href = BuildUrl(feed.FeedName, package.Group, package.Name, v.Version.ToString()) })
                            )
                        )
                    ) { Class = "right" },
                    new Div { Class = "clear" }
                ) { Class = "white-box padded-box package-details", IsIdRequired = false }
            );
            // The stylesheet supplies the package-details layout used by the left, right and clear
            // classes above.
            this.IncludeClientResource(new StylesheetResource("/Resources/Styles/PackageDetails.css"));
        }

        private sealed class ParsedPackage
        {
            public ParsedPackage(string url)
            {
                // The path is split on raw '/' before each part is unescaped. A trailing slash
                // therefore leaves an empty last segment, and that empty segment is what gets
                // parsed as the version.
                var parts = url.Trim().Split('/').Select(Uri.UnescapeDataString).ToArray();
                if (parts.Length < 2) throw new ArgumentException("Invalid URL format.");

                // The segments are read from the end, so the version is last, the name is
                // second-to-last and the group is whatever precedes them. For example,
                // "lib/sub/Foo/1.0" gives Version 1.0, Name "Foo" and Group "lib/sub", while
                // "Foo/1.0" gives an empty Group.
                this.Version = ProGetPackageVersion.Parse(parts[parts.Length - 1]);
                this.Name = parts[parts.Length - 2];
                if (parts.Length > 2)
                    this.Group = string.Join("/", parts.Take(parts.Length - 2));
                else
                    this.Group = string.Empty;
            }

            public string Group { get; }
            public string Name { get; }
            public ProGetPackageVersion Version { get; }
        }
    }
}
