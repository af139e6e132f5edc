/*
 * Shows the details of one package in a Bower feed, with the feed and package names taken from the
 * request path. The server side only resolves the feed row and passes ids, names and the related
 * page URLs to a Knockout container. The package data itself is fetched afterwards by client
 * script through the GetPackageInfo AJAX method.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.BowerPackages;
using Privobex.ProGet.WebApplication.Pages.Help;
using Privobex.Web.ClientResources;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.BowerFeeds
{
    [RegexUrl("/bower-feeds", "/[^/]+/[^/]+/?$")]
    internal sealed class BowerPackageDetailsPage : ProGetPageBase
    {
        /// <summary>
        /// For "/bower-feeds/main/jquery/", group 1 is "main" and group 2 is "jquery". Matching
        /// ignores case, and the trailing slash is optional.
        /// </summary>
        private static readonly LazyRegex FeedUrlRegex = new LazyRegex("^/bower-feeds/(?<1>[^/]+)/(?<2>[^/]+)/?$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        public static string BuildUrl(string feedName, string packageName)
        {
            // Names are escaped here and decoded again with UnescapeDataString in
            // CreateChildControls. For example, "my feed" becomes "my%20feed" in the URL and "my
            // feed" again on the page.
            return "/bower-feeds/" + Uri.EscapeUriString(feedName) + "/" + Uri.EscapeUriString(packageName);
        }

        protected override void CreateChildControls()
        {
            var match = FeedUrlRegex.Match(this.Request.Url.AbsolutePath);
            var feedName = Uri.UnescapeDataString(match.Groups[1].Value);
            var packageName = Uri.UnescapeDataString(match.Groups[2].Value);

            // First throws InvalidOperationException when no feed has that name.
            var feed = StoredProcs.Feeds_GetFeedByName(feedName).Execute().Feeds.First();

            this.Title = packageName;

            this.MainContent.Add(
                new Breadcrumb
                (
                    Tuple.Create(feed.Feed_Name + " Feed", BrowseBowerFeedPage.BuildUrl(feed.Feed_Name)),
                    Tuple.Create(packageName, string.Empty)
                ),
                new KnockoutContainer<BowerPackageDetailsPage>
                {
                    InputArguments = new
                    {
                        feedId = feed.Feed_Id,
                        name = packageName,
                        url = DynamicHttpHandling.GetJavascriptDataUrl(
                        new Func<int, string, object>(GetPackageInfo)),

                        deletePageUrl = DeleteBowerPackagePage.BuildUrl(feed.Feed_Id, packageName),
                        pullPageUrl = PullBowerPackagePage.BuildUrl(feed.Feed_Id, packageName),
                        helpPageUrl = BowerConfigHelpPage.BuildUrl(feed.Feed_Name),
                        editPageUrl = CreateOrEditBowerPackagePage.BuildUrl(feed.Feed_Id, packageName)
                    }
                }
            );

            // Adds the package-details stylesheet for the jq171 resource version, plus the framed
            // dialog resource for the page's delete, pull and edit links.
            var css = new StylesheetResource();
            css.ResourcePath = "~/Resources/Styles/PackageDetails.css";
            css.CompatibleVersions.Add(PrivobexLibCR.Versions.jq171);

            this.IncludeClientResource(css);
            this.IncludeClientResource(PrivobexLibCR.inedojq.inedojq_frameddialog);
        }

        /// <summary>
        /// Returns null when the feed has no package by that name. Hits are formatted with group
        /// separators for the current culture, so 12345 becomes "12,345" under an English culture.
        /// </summary>
        [AjaxMethod]
        private static object GetPackageInfo(int feedId, string name)
        {
            var feed = new global::Privobex.ProGet.Bower.BowerFeed(feedId);
            var package = feed.TryGetPackage(name);
            if (package != null)
            {
                return new 
                { 
                    name = package.Name, 
                    source = package.RepositoryUrl, 
                    hits = package.Hits.ToString("#,##0"), 
                    isLocal = package.IsLocal
                };
            }
            else
            {
                return null;
            }
        }
    }
}
