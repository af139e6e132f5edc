/*
 * Renders the detail page for one package version in a feed. The server side builds a breadcrumb
 * and a Knockout container whose input arguments carry the route values, feed-type flags and
 * script URLs for two AJAX methods. The script then calls GetPackageDetails for display data,
 * links and an install command, and GetVersions for the version list. Both AJAX methods resolve
 * the feed by the name they receive and check view access themselves. OnInit sends deploy feeds
 * elsewhere before base initialization runs.
 */
using static Privobex.PrivobexLib;
using Privobex.NuGet;
using Privobex.ProGet;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.WebApplication.SimpleHandlers;
using Privobex.Web.Controls;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using System;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Privobex.Web.ClientResources;

namespace Privobex.ProGet.WebApplication.Pages.Feeds
{
    /// <summary>
    /// URL shape is /feeds/{FeedName}/{PackageId}/{PackageVersion}, with an optional trailing
    /// slash; the three groups match argument indexes 0 to 2.
    /// </summary>
    [RegexUrl("/feeds", "/(?<FeedName>[^/]+)/(?<PackageId>[^/]+)/(?<PackageVersion>[^/]+)/?")]
    [PageTitle("Package Details"), SecuredTaskRequired(SecuredTask.Feeds_ViewFeed)]
    internal sealed class NuGetPackageVersionPage : FeedPageBase
    {
        /// <summary>
        /// Filled from URL argument 1, the PackageId group of the route pattern.
        /// </summary>
        [FeedUrlArgument(1)]
        public string PackageId { get; set; }

        /// <summary>
        /// Filled from URL argument 2, the PackageVersion group.
        /// </summary>
        [FeedUrlArgument(2)]
        public string PackageVersion { get; set; }
        
        /// <summary>
        /// The argument names passed here must match the group names in the RegexUrl pattern so
        /// each value lands in its own URL segment.
        /// </summary>
        public static string BuildUrl(string feedName, string packageId, string packageVersion)
        {
            return BuildBaseUrl<NuGetPackageVersionPage>(Arg("FeedName", feedName), Arg("PackageId", packageId), Arg("PackageVersion", packageVersion));
        }

        protected override void CreateChildControls()
        {
            // The title is the id and version joined by a space, such as "Foo 1.2.3". It is reused
            // as the last breadcrumb entry, which has an empty URL because it is the current page.
            this.Title = PackageId + " " + PackageVersion;

            // Everything in InputArguments is handed to the client script. IsVersioned sets the
            // NuGet flag or the Chocolatey flag only for those feed types, and both are false for
            // any other type.
            this.MainContent.Add(
                new Breadcrumb(new Tuple<string, string>(this.FeedName + " Feed", BrowseFeedPage.BuildUrl(this.FeedName)), new Tuple<string, string>(this.Title, string.Empty)),
                new KnockoutContainer<NuGetPackageVersionPage>
                {
                    InputArguments = new
                    {
                        FeedName = FeedName,
                        PackageId = PackageId,
                        PackageVersion = PackageVersion,
                        GetPackageDetailsUrl = DynamicHttpHandling.GetJavascriptDataUrl<string, string, string, object>(GetPackageDetails),
                        GetVersionsUrl = DynamicHttpHandling.GetJavascriptDataUrl<string, string, string, object>(GetVersions),
                        IsVersioned = new
                        {
                            NuGet = this.Feed.FeedType_Code == FeedTypes.NuGet,
                            Chocolatey = this.Feed.FeedType_Code == FeedTypes.Chocolatey
                        }
                    },
                    AdditionalDependencies = 
                    { 
                        PrivobexLibCR.inedojq.inedojq_frameddialog,
                        new StylesheetResource
                        {
                            ResourcePath = "~/Resources/Styles/PackageDetails.css",
                            CompatibleVersions = { 
                                PrivobexLibCR.Versions.jq171 
                            }
                        }
                    }
                }
            );
        }

        /// <summary>
        /// Runs before FeedPageBase.OnInit, so deploy feeds are sent on before the npm and bower
        /// checks there.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            // Insert(1, "deploy-") puts the text just after the leading slash, so
            // "/feeds/x/Foo/1.0" becomes "/deploy-feeds/x/Foo/1.0". Redirect with a single
            // argument ends the response, so base.OnInit is not reached for these feeds.
            if (this.Feed.FeedType_Code == FeedTypes.ProGetDeploy)
            {
                // any requests that still go to /feeds/deploy should be redirected to /deploy-feeds
                this.Response.Redirect(this.Context.Request.RawUrl.Insert(1, "deploy-"));
            }
            
            base.OnInit(e);
        }

        /// <summary>
        /// Called straight from script, so it checks feed access itself rather than relying on the
        /// page attribute.
        /// </summary>
        [Privobex.Web.Handlers.AjaxMethod]
        private static object GetPackageDetails(string feedName, string packageId, string packageVersion)
        {
            // The feed comes from the name the script sends, not from the page's Feed property,
            // because this static method runs without a page instance.
            var context = Privobex.ProGet.Packages.PackageContext.GetFeedPackageContext(feedName);
            if (!WebUserContext.IsAuthorizedForTask(SecuredTask.Feeds_ViewFeed, context.FeedId))
                throw new SecurityException();

            // Returns null when the id and version match no package in the feed.
            var feedPackage = context.Query(new Privobex.NuGet.Packages.PackageQueryOptions { PropertyValues = { { "Id", packageId }, { "Version", packageVersion } } }).FirstOrDefault();
            // A null result goes back to the script unchanged, and the symbols lookup below is
            // skipped.
            if (feedPackage == null)
                return null;

            // Symbols come from a separate stored-procedure lookup, not from the query result.
            var hasSymbols = StoredProcs.Packages_GetPackage(context.FeedId, packageId, packageVersion).Execute().Symbols.Any();

            var installCommand = new StringBuilder();
            installCommand.Append(feedPackage.Id);
            installCommand.Append(' ');
            installCommand.Append("-Version ");
            installCommand.Append(feedPackage.Version.OriginalString);
            installCommand.Append(' ');

            var odataBaseUrl = ProGetConfig.ODataBaseUrl;
            if (string.IsNullOrEmpty(odataBaseUrl))
            {
                odataBaseUrl = HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority) + "/nuget/";
            }

            installCommand.Append("-Source ");
            installCommand.Append(odataBaseUrl);
            // No separator is added before the feed name, so a configured base URL needs its own
            // trailing slash.
            installCommand.Append(Uri.EscapeUriString(feedName));

            // This is a site-relative path with each segment escaped. The symbols download link
            // below reuses it and adds a query flag.
            var packageDownloadUrl = string.Format(
                "/api/v2/package/{0}/{1}/{2}",
                Uri.EscapeUriString(feedName),
                Uri.EscapeUriString(packageId),
                Uri.EscapeUriString(packageVersion)
            );

            // This anonymous object is serialized for the script. The title falls back to the Id
            // when empty, and the description falls back to the Summary. Release notes are split
            // on LF or CRLF, each line is trimmed and blank lines are dropped, so "a\r\n\r\n b"
            // becomes "a" and "b". Each dependency links through the default-feed redirect handler
            // by package id alone.
            return new
            {
                title = Util.CoalesceStr(feedPackage.Title, feedPackage.Id),
                description = Util.Coalesce(feedPackage.Description, feedPackage.Summary),
                downloadCount = feedPackage.DownloadCount.ToString("#,##0"),
                lastUpdated = feedPackage.LastUpdated.ToLocalTime().ToString(),
                iconUrl = feedPackage.IconUrl,
                projectUrl = feedPackage.ProjectUrl,
                isLocalPackage = feedPackage.IsLocalPackage,
                isCachedPackage = feedPackage.IsCached,
                packageDownloadUrl = packageDownloadUrl,
                manageSymbolsUrl = PackageSymbolsPage.BuildUrl(context.FeedId, feedPackage.Id, packageVersion),
                hasSymbols = hasSymbols,
                symbolsDownloadUrl = packageDownloadUrl + "?includeSymbols=y",
                statisticsUrl = PackageStatisticsPage.BuildUrl(feedName, packageId, packageVersion),
                deletePackageUrl = DeletePackagePage.BuildUrl(context.FeedId, packageId, packageVersion),
                pullUrl = PullFromRepositoryPage.BuildUrl(context.FeedId, packageId, packageVersion),
                installCommand = installCommand.ToString(),
                releaseNotes = from r in Regex.Split(feedPackage.ReleaseNotes ?? string.Empty, @"\r?\n")
                               select r.Trim() into r
                               where r != string.Empty
                               select r,
                dependencies = from d in feedPackage.Dependencies
                               select new
                               {
                                   id = d.PackageId,
                                   version = d.VersionRange.ToString(),
                                   framework = d.TargetFramework,
                                   url = DefaultFeedPackageRedirectHandler.BuildUrl(feedName, d.PackageId)
                               }
            };
        }
        /// <summary>
        /// Also checks access itself, since it is reachable from script.
        /// </summary>
        [Privobex.Web.Handlers.AjaxMethod]
        private static object GetVersions(string feedName, string packageId, string packageVersion)
        {
            // This is the same per-feed authorization as GetPackageDetails. Without it, any caller
            // of the script URL could list versions.
            var context = Privobex.ProGet.Packages.PackageContext.GetFeedPackageContext(feedName);
            if (!WebUserContext.IsAuthorizedForTask(SecuredTask.Feeds_ViewFeed, context.FeedId))
                throw new SecurityException();

            // The query asks for newest-first order, but the result is sorted again after the
            // requested version is merged in, so the final order does not depend on this option.
            var items = context.FindPackagesById(
                new Privobex.NuGet.Packages.PackageQueryOptions { OrderBy = "Version desc" },
                packageId
            );

            // Adds the requested version to the list so it appears even if the feed does not
            // return it; Union drops the duplicate when it is present.
            return from v in items.Select(p => p.Version).Union(new[] { new SemanticVersion(packageVersion) }).OrderByDescending(v => v)
                   select v.OriginalString;
        }
    }
}
