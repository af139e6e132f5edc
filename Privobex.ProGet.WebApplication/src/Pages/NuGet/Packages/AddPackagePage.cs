/*
 * Modal page that lists the ways to add a package to the feed named by the FeedId query-string
 * argument. For anonymous users, it first checks permissions across every non-npm feed to decide
 * whether the upload and pull options should route through the login page. It then reads the
 * feed's type to adjust the labels and the visibility of the command-line option.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.NuGet.Packages
{
    /// <summary>
    /// The page requires the ManagePackages task and opens as a modal at least 640 by 480.
    /// </summary>
    [PageTitle("Add Package")]
    [CanonicalUrl("/packages/add-package")]
    [SecuredTaskRequired(ProGetSecuredTask.ManagePackages)]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
    internal sealed class AddPackagePage : ProGetSimplePage, IScopedByFeed
    {
        /// <summary>
        /// This value is bound from the query string, and BuildUrl writes it under the same
        /// "FeedId" name.
        /// </summary>
        [QueryStringArgument]
        public int FeedId { get; set; }

        /// <summary>
        /// The explicit interface implementation exposes the feed as a nullable id, so feed-scoped
        /// code sees this page as scoped to that feed.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        /// <summary>
        /// The URL built here is also escaped and used as the return URL after login, so the user
        /// comes back to this same page.
        /// </summary>
        public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<AddPackagePage>(Arg("FeedId", feedId));

        protected override void CreateChildControls()
        {
            // Both flags stay false for signed-in users, which shows the direct upload item and
            // hides the pull-via-login item.
            bool showPullFromAnotherRepo = false;
            bool showLogInToUpload = false;
            if (WebUserContext.IsAnonymous)
            {
                // The query is deferred, so each Any call below enumerates the filtered feeds
                // again.
                var feeds = from f in DB.Feeds_GetFeeds()
                            where f.FeedType_Name != "npm" // npm API supports anonymous uploads so no need to require login
                            select f;
                // This is true only when the anonymous user can manage packages on none of the
                // non-npm feeds. For example, manage rights on a single non-npm feed make it
                // false, and the direct upload item is shown.
                showLogInToUpload = !feeds.Any(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManagePackages, f.Feed_Id));
                // This uses the same feed set as above but checks PullPackages, so it becomes true
                // only when no non-npm feed allows anonymous pulls.
                showPullFromAnotherRepo = !feeds.Any(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.PullPackages, f.Feed_Id));
            }

            // The feed type is read from this record to pick labels and visibility below, and
            // FeedType_Name is read without a null check.
            var feed = DB.Feeds_GetFeed(this.FeedId);
            var feedType = feed.FeedType_Name;

            // Visibility on each item decides which options appear, and the two "Upload from Disk"
            // items have opposite conditions, so exactly one of them is visible.
            AhControls.Add(
                this.MainContent,

                new P("Select how you'd like to add a package to the local repository."),

                new PickList(
                    new PickListItem(
                        text: "Upload from Disk",
                        description:"Upload a pre-packaged NuGet package (.nupkg) from disk.",
                        url: UploadPackagePage.BuildUrl(this.FeedId)
                    )
                    {
                        Visible = !showLogInToUpload
                    },
                    new PickListItem(
                        text: "Upload from Disk",
                        description: "Upload a pre-packaged NuGet package (.nupkg) from disk.",
                        url: LogInPage.BuildUrl(true) + "?returnUrl=" + Uri.EscapeDataString(AddPackagePage.BuildUrl(this.FeedId))
                    )
                    {
                        // This item links to the login page with a return URL, and it appears only
                        // when an anonymous user may manage packages on no non-npm feed.
                        Visible = showLogInToUpload
                    },
                    new PickListItem(
                        text: $"Push via {(feedType != "Chocolatey" ? "NuGet" : "Chocolatey")} Command Line Utility",
                        description: $"Uses the {(feedType != "Chocolatey" ? "nuget.exe" : "Chocolatey")} command line to add a package to the local repository.",
                        url: PushViaNuGetPage.BuildUrl(this.FeedId)
                    )
                    {
                        Visible = (feedType != "PowerShell")
                    },
                    new PickListItem(
                        text:"Pull From Another Repository",
                        description: "Pulls a package from another NuGet feed (such as nuget.org).",
                        url: LogInPage.BuildUrl(true) + "?returnUrl=" + Uri.EscapeDataString(AddPackagePage.BuildUrl(this.FeedId))
                    )
                    {
                        // This item's URL is the login link with a return URL to this page, and it
                        // appears only when anonymous users can pull from no non-npm feed.
                        Visible = showPullFromAnotherRepo
                    },
                    new PickListItem(
                        text: "Bulk Package Import/File Copy",
                        description: "Import multiple existing packages at once from a folder on the server or network share.",
                        url: ImportFromPathPage.BuildUrl(this.FeedId)
                    ),
                    new PickListItem(
                        text: "Bulk Import Packages From Another Feed",
                        description: "Perform a one-time migration of packages from ProGet, Artifactory, Azure DevOps, etc.",
                        url: ImportPackagesPage.BuildUrl(this.FeedId)
                    )
                ),

                new ActionButtonContainer(
                    new CloseModalButtonLink { InnerText = "Close" }
                )
            );
        }
    }
}
