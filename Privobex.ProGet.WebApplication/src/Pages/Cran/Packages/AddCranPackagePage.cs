/*
 * Shows a modal menu that sends the user to one of three CRAN add-package pages for the feed given
 * in the query string: browser upload, push via an R script, or pull from another CRAN repository.
 * Each link is built from the same FeedId, so the chosen page opens for that feed.
 */
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Cran.Packages;

[PageTitle("Add CRAN Package")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
[CanonicalUrl("/cran-packages/add-package")]
[SecuredTaskRequired(ProGetSecuredTask.DeployPackages)]
internal sealed class AddCranPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => FeedId;

    public static string BuildUrl(int feedId)
    {
        // The feed is passed as the FeedId query argument, which is the name of the property bound
        // by QueryStringArgument above.
        return HttpArgumentProvider.BuildUrl<AddCranPackagePage>(Arg("FeedId", feedId));
    }

    protected override void CreateChildControls()
    {
        this.MainContent.Add(
            new P("Select how you'd like to add a package to the local repository."),
            new PickList(
                new PickListItem(UploadCranPackagePage.BuildUrl(this.FeedId), "Upload CRAN Package", "Uploads a CRAN package using your browser."),
                new PickListItem(PushViaRPage.BuildUrl(this.FeedId), "Push via R", "Uploads a CRAN package using an R script."),
                new PickListItem(PullCranPackagePage.BuildUrl(this.FeedId), "Pull from External Repository", "Pulls a package from another CRAN repository.")
            ),
            new ActionButtonContainer(
                new CloseModalButtonLink()
            )
        );
    }
}
