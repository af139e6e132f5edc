/*
 * Renders a browse page for one feed, addressed as /proget-feeds/{name} with an optional trailing
 * slash. The feed is looked up lazily from the request path, so the feed-scoping interface and
 * control creation share a single lookup per page instance. Control creation builds one box per
 * package, holding an icon, a title linked to its latest version and a description. It then places
 * a breadcrumb, a warning notice and the package list into the main content.
 */
using System;
using System.Web.UI;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.PageFree;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.ProGet.Data;
using Privobex.ProGet.ProGetRepository;
using System.Web;

namespace Privobex.ProGet.WebApplication.Pages.ProGetRepository.Feeds
{
    [RegexUrl("/proget-feeds", @"(?>/[^/]+/?)$")]
    [SecuredTaskRequired(SecuredTask.Feeds_ViewFeed)]
    internal sealed class BrowseProGetFeedPage : ProGetPageBase, IScopedByFeed
    {
        // /proget-feeds/[feedname]
        // /proget-feeds/[feedname]/
        private static readonly LazyRegex FeedUrlRegex = new LazyRegex(@"^/proget-feeds/(?<1>[^/]+)/?$", System.Text.RegularExpressions.RegexOptions.ExplicitCapture | System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>
        /// Built per page instance and resolved on first access, so FeedId and CreateChildControls
        /// reuse the same feed object.
        /// </summary>
        private Lazy<ProGetFeed> feed;

        public BrowseProGetFeedPage()
        {
            // Group 1 holds the raw path segment. Unescaping it reverses BuildUrl, so "my%20feed"
            // looks up the feed named "my feed".
            this.feed = new Lazy<ProGetFeed>(
                () => ProGetFeed.GetFeed(
                    Uri.UnescapeDataString(
                        FeedUrlRegex.Value.Match(
                            HttpContext.Current.Request.Url.AbsolutePath
                        ).Groups[1].Value
                    )
                )
            );
        }

        int? IScopedByFeed.FeedId
        {
            get { return this.feed.Value.FeedId; }
        }

        /// <summary>
        /// Escaping keeps names containing "/" or spaces inside the single path segment that the
        /// routing and FeedUrlRegex patterns expect.
        /// </summary>
        public static string BuildUrl(string feedName)
        {
            return "/proget-feeds/" + Uri.EscapeDataString(feedName);
        }

        protected override void CreateChildControls()
        {
            var feed = this.feed.Value;

            this.Title = string.Format("Browse {0} Feed", feed.FeedName);

            var packages = feed.EnumerateAllPackages();

            var packageContainer = new Div() { IsIdRequired = false, Class = "packages-container" };
            foreach (var package in packages)
            {
                // EscapeUriString leaves "/" unescaped, so a group path keeps its segments. The
                // slash is appended only for a non-empty group. For example, group "a/b", feed
                // "F", name "Pkg" and version "1.0" give "/proget/F/icons/a/b/Pkg/1.0". With no
                // group, the result is "/proget/F/icons/Pkg/1.0".
                var groupPath = Uri.EscapeUriString(package.Group);
                if (!string.IsNullOrEmpty(groupPath)) groupPath += "/";
                var iconUrl = string.Format(
                    "/proget/{0}/icons/{1}{2}/{3}",
                    Uri.EscapeDataString(feed.FeedName),
                    groupPath,
                    Uri.EscapeDataString(package.Name),
                    Uri.EscapeDataString(package.LatestVersion.ToString())
                );

                // A null title falls back to the package name, and a null description renders as
                // an empty paragraph.
                var packageBox = new Div(
                    new Div() { 
                        Class = "icon-container",
                        Style = string.Format("background-image: url('{0}');", iconUrl)
                    },
                    new Div(
                        new H3(new A((package.Title ?? package.Name) + " " + package.LatestVersion.ToString())
                        {
                            Href = ProGetPackageVersionPage.BuildUrl(feed.FeedName, package.Group, package.Name, package.LatestVersion.ToString())
                        }),
                        new P(package.Description ?? string.Empty)
                    ) { Class = "description" }
                ) { Class = "package-container" };
                packageContainer.Controls.Add(packageBox);
            }

            // Children render in this order: the breadcrumb, the notice, then the wrapped package
            // list.
            this.MainContent.Add(
                new SHIM_Breadcrumb(
                    Tuple.Create(feed.FeedName + " Feed", string.Empty)
                ),
                new InfoBox(InfoBoxType.Warning, new P("ProGet feeds are still in beta. This UI is not even remotely finished.")),
                new Div(new WhiteBox(packageContainer)) { Class = "feed-browser" }
            );
        }
    }
}
