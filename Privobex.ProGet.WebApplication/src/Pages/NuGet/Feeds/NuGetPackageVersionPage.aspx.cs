/*
 * Shows one version of a package in a NuGet-style feed, with feed name, package id and version
 * bound from path segments by FeedUrlArgument. The page renders only a banner and a Knockout
 * container. Details, the version list and listing changes come from three static Ajax endpoints
 * whose URLs are handed to the script. Each endpoint resolves the feed by name and validates
 * permissions itself before reading or changing data.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Web.UI;
using Privobex.NuGet;
using Privobex.NuGet.Packages;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.NuGet.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.WebApplication.SimpleHandlers;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.NuGet.Feeds
{
    [Privobex.Web.PageFree.PageTitle("Package Details")]
    [Privobex.Web.PageFree.RegexUrl("/feeds", "(?>/(?<FeedName>[^/]+)/(?<PackageId>[^/]+)/(?<PackageVersion>[^/]+)/?)")]
    [SecuredTaskRequired(SecuredTask.Feeds_ViewFeed)]
    internal sealed class NuGetPackageVersionPage : FeedPageBase
    {
        /// <summary>
        /// Index 1 is the second segment after /feeds, because the feed name occupies index 0.
        /// </summary>
        [Privobex.ProGet.WebApplication.Pages.NuGet.Feeds.FeedPageBase.FeedUrlArgument(1)]
        public string PackageId
        {
            get;
            set;
        }
        [Privobex.ProGet.WebApplication.Pages.NuGet.Feeds.FeedPageBase.FeedUrlArgument(2)]
        public string PackageVersion
        {
            get;
            set;
        }

        public static string BuildUrl(string feedName, string packageId, string packageVersion)
        {
            return HttpArgumentProvider.BuildUrl<Privobex.ProGet.WebApplication.Pages.NuGet.Feeds.NuGetPackageVersionPage>(
                global::Privobex.Web.PageFree.SimplePageBase.Arg("FeedName", feedName),
                global::Privobex.Web.PageFree.SimplePageBase.Arg("PackageId", packageId),
                global::Privobex.Web.PageFree.SimplePageBase.Arg("PackageVersion", packageVersion)
            );
        }

        protected override void CreateChildControls()
        {
            // The same title is reused as the H1 inside the banner below.
            this.Title = this.PackageId + " " + this.PackageVersion;

            // Each endpoint reaches the script as a data URL built from a delegate whose type
            // matches its signature: three strings, or three strings and a bool for listing.
            this.MainContent.Add(
                new Banner(new BannerSection(new Breadcrumb { { "Feeds", RootUrl }, { this.FeedName, BrowseFeedPage.BuildUrl(this.FeedName) } }, new H1(this.Title))),
                new ContentContainer(
                    new KnockoutContainer(this)
                    {
                        InputArguments = new
                        {
                            this.FeedName,
                            this.PackageId,
                            this.PackageVersion,
                            GetPackageDetailsUrl = DynamicHttpHandling.GetJavascriptDataUrl(new Func<string, string, string, object>(GetPackageDetails)),
                            GetVersionsUrl = DynamicHttpHandling.GetJavascriptDataUrl(new Func<string, string, string, object>(GetVersions)),
                            SetPackageListedUrl = DynamicHttpHandling.GetJavascriptDataUrl(new Action<string, string, string, bool>(SetPackageListed)),
                            FeedType = new
                            {
                                IsNuGet = this.Feed.FeedType_Name == Data.Domains.FeedTypes.NuGet,
                                IsChocolatey = this.Feed.FeedType_Name == Data.Domains.FeedTypes.Chocolatey,
                                IsDeployment = this.Feed.FeedType_Name == Data.Domains.FeedTypes.Deployment,
                                IsPowerShell = this.Feed.FeedType_Name == Data.Domains.FeedTypes.PowerShell
                            }
                        },
                        AdditionalDependencies =
                        {
                            PrivobexLibWebCR.inedojq_frameddialog,
                            new StylesheetResource("/Resources/Styles/PackageDetails.css")
                        }
                    }
                )
            );
        }

        [AjaxMethod]
        [ForceManualTaskValidation]
        private static async Task<object> GetPackageDetails(string feedName, string packageId, string packageVersion)
        {
            ProGetFeedPackage package;
            bool hasSymbols;
            int feedId;
            // The feed context is disposed at the end of this block, so the package, symbol flag
            // and feed id are first captured into locals.
            using (var packageContext = NuGetFeed.GetNuGetFeed(feedName))
            {
                // Permission is checked against the feed id resolved from the name, before any
                // package data is read.
                WebUserContext.ValidatePrivileges(SecuredTask.Feeds_ViewFeed, packageContext.FeedId);

                var result = await packageContext.QueryAsync(new PackageQueryOptions
                {
                    PropertyValues =
                    {
                        { "Id", packageId },
                        { "Version", packageVersion }
                    }
                });

                package = result.FirstOrDefault();
                // A missing id and version pair returns null rather than an error.
                if (package == null)
                    return null;

                using (var db = new Data.DB.Context())
                {
                    var results = await db.NuGetPackages_GetPackageAsync(packageContext.FeedId, packageId, packageVersion);
                    // Symbols come from a separate database query; any symbol row marks the
                    // version as having symbols.
                    hasSymbols = results.NuGetPackageSymbols.Any();
                }

                feedId = packageContext.FeedId;
            }

            var installCommand = new StringBuilder();
            installCommand.Append(package.Id);
            installCommand.Append(' ');
            installCommand.Append("-Version ");
            installCommand.Append(package.Version.OriginalString);
            installCommand.Append(' ');

            string baseUrl = AH.CoalesceStr(ProGetConfig.Web.BaseUrl, HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority)).TrimEnd('/') + "/nuget/";
            installCommand.Append("-Source ");
            installCommand.Append(baseUrl);
            installCommand.Append(Uri.EscapeDataString(feedName));

            // Each segment is escaped separately, so feed My Feed gives
            // /nuget/My%20Feed/package/Foo/1.2.0.
            string exportUrl = string.Format("/nuget/{0}/package/{1}/{2}", Uri.EscapeDataString(feedName), Uri.EscapeDataString(packageId), Uri.EscapeDataString(packageVersion));

            // Packages that are not local are always reported as listed. Download counts use the
            // current culture's grouping, so 1234567 shows as 1,234,567 under an English culture.
            // Release notes are split into trimmed lines with blanks dropped, and null notes give
            // an empty list. Dependencies link by package id alone, without a version.
            return new
            {
                Title = AH.CoalesceStr(package.Title, package.Id),
                Description = AH.CoalesceStr(package.Description, package.Summary),
                DownloadCount = package.DownloadCount.ToString("#,##0"),
                LastUpdated = package.LastUpdated.ToLocalTime().ToString(),
                CanDelete = WebUserContext.IsAuthorizedForTask(SecuredTask.Feeds_DeletePackage, feedId),
                Icon = package.IconUrl,
                ProjectUrl = package.ProjectUrl,
                IsLocal = package.IsLocalPackage,
                IsCached = package.IsCached,
                Listed = !package.IsLocalPackage || package.Listed,
                DownloadUrl = exportUrl,
                ContentUrl = PackageSymbolsPage.BuildUrl(feedId, package.Id, packageVersion),
                HasSymbols = hasSymbols,
                InstallPackageUrl = exportUrl + "?includeSymbols=y",
                StatisticsPageUrl = PackageStatisticsPage.BuildUrl(feedId, packageId, packageVersion),
                DeletePageUrl = DeletePackagePage.BuildUrl(feedId, packageId, packageVersion),
                PushPageUrl = PullFromRepositoryPage.BuildUrl(feedId, packageId, packageVersion),
                InstallCommand = installCommand.ToString(),
                ReleaseNotes = Regex.Split(package.ReleaseNotes ?? string.Empty, @"\r?\n").Select(r => r.Trim()).Where(r => r != string.Empty),
                Dependencies = package.Dependencies
                    .Select(d => new
                    {
                        PackageId = d.PackageId,
                        VersionRange = d.VersionRange.ToString(),
                        TargetFramework = d.TargetFramework,
                        DownloadUrl = DefaultFeedPackageRedirectHandler.BuildUrl(feedName, d.PackageId)
                    })
            };
        }

        [AjaxMethod]
        [ForceManualTaskValidation]
        private static async Task<object> GetVersions(string feedName, string packageId, string packageVersion)
        {
            using (var packageContext = NuGetFeed.GetNuGetFeed(feedName))
            {
                WebUserContext.ValidatePrivileges(SecuredTask.Feeds_ViewFeed, packageContext.FeedId);

                // The requested version is unioned in so it appears even if the feed query does
                // not return it, and duplicates collapse. The final descending sort decides the
                // order, and versions are sent as originally written.
                var allVersions = await packageContext.FindPackagesByIdAsync(new PackageQueryOptions { OrderBy = "Version desc" }, packageId);

                var versions = allVersions.Select(p => p.Version).Union(new[] { new SemanticVersion(packageVersion) })
                    .OrderByDescending(v => v);

                return versions.Select(v => v.OriginalString);
            }
        }

        [AjaxMethod]
        [ForceManualTaskValidation]
        private static void SetPackageListed(string feedName, string packageId, string packageVersion, bool listed)
        {
            // Unlike the other endpoints, changing the listed flag requires the delete-package
            // task rather than view access.
            var feed = Data.DB.Feeds_GetFeed(null, feedName);
            WebUserContext.ValidatePrivileges(SecuredTask.Feeds_DeletePackage, feed.Feed_Id);

            Data.DB.NuGetPackages_SetListed(feed.Feed_Id, packageId, packageVersion, listed);
        }
    }
}
