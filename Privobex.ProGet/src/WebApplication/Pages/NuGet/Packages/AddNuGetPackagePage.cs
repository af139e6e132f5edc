/*
 * Offers a modal pick list of ways to add a package to a NuGet-style feed. The choices depend on
 * the feed's type and, for anonymous visitors, on what anonymous access allows. For anonymous
 * users it checks push and view permissions across all feeds returned by the data layer except npm
 * feeds. Those results decide whether an item links straight to the upload page or to the login
 * page with a return URL back here. The push item's wording follows the feed's type name, and the
 * item is hidden for PowerShell feeds.
 */
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.NuGet.Packages;

[PageTitle("Add NuGet Package")]
[CanonicalUrl("/packages/nuget/add-package")]
[SecuredTaskRequired(ProGetSecuredTask.PushPackages)]
[ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
internal sealed class AddNuGetPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<AddNuGetPackagePage>(SimplePageBase.Arg(nameof(FeedId), feedId));
    protected override void CreateChildControls()
    {
        // Both flags stay false for signed-in users. Those users therefore see the direct upload
        // link and neither login item.
        var anonCanViewFeeds = false;
        var anonCanUploadPackages = false;

        if (WebUserContext.IsAnonymous)
        {
            var feeds = DB.Feeds_GetFeeds((YNIndicator)false)
                .Where(f => f.FeedType_Name != "npm");

            // This is true when anonymous access grants PushPackages on none of the scanned feeds.
            // In that case the login-redirect upload item replaces the direct one.
            anonCanUploadPackages = !feeds.Any(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.PushPackages, f.Feed_Id));
            anonCanViewFeeds = !feeds.Any(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ViewFeed, f.Feed_Id));
        }

        var feedType = DB.Feeds_GetFeed(this.FeedId).FeedType_Name;

        this.MainContent.Add(
            new P("Select how you'd like to add a package to the local repository."),
            new PickList(
                new PickListItem(
                    UploadPackagePage.BuildUrl(this.FeedId),
                    "Upload from Disk",
                    "Upload a pre-packaged NuGet package (.nupkg) from disk.") { Visible = !anonCanUploadPackages },
                new PickListItem(
                    LogInPage.BuildUrl(true) + "?returnUrl=" + Uri.EscapeDataString(BuildUrl(this.FeedId)),
                    "Upload from Disk",
                    "Upload a pre-packaged NuGet package (.nupkg) from disk.") { Visible = anonCanUploadPackages },
                new PickListItem(
                    PushViaNuGetPage.BuildUrl(this.FeedId),
                    "Push via " + (feedType != "Chocolatey" ? "NuGet" : "Chocolatey") + " Command Line Utility",
                    "Uses the " + (feedType != "Chocolatey" ? "nuget.exe" : "Chocolatey") + " command line to add a package to the local repository.") { Visible = feedType != "PowerShell" },
                new PickListItem(
                    LogInPage.BuildUrl(true) + "?returnUrl=" + Uri.EscapeDataString(BuildUrl(this.FeedId)),
                    "Pull From Another Repository",
                    "Pulls a package from another NuGet feed (such as nuget.org)."){ Visible = anonCanViewFeeds }
            ),
            new ActionButtonContainer(new CloseModalButtonLink { InnerText = "Close" })
        );
    }
}
