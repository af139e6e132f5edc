/*
 * Shows a modal page offering ways to add a package to an Open VSX feed. Its single pick-list
 * entry links to the upload page for the same feed, and a close button dismisses the modal. The
 * feed id comes in through the FeedId query string and is passed on into the upload page's URL.
 */
using Privobex.ProGet.Feeds.OpenVsx;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.OpenVsx.Packages;

[PageTitle("Add Package")]
[CanonicalUrl("/openvsx-packages/add-package")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeed)]
[ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
internal sealed class AddPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    protected override void CreateChildControls()
    {
        AhControls.Add(
            this.MainContent,

            new P("Select how you'd like to add a package to the local repository."),
            new PickList(
                new PickListItem(UploadPackagePage.BuildUrl(this.FeedId), "Upload Package", "Upload a package file from your computer using your browser.")
            ),

            new ActionButtonContainer(
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// Builds this page's URL with the feed id as the FeedId query-string argument, which is the
    /// argument the FeedId property binds from.
    /// </summary>
    public static string BuildUrl(int feedId)
    {
        return HttpArgumentProvider.BuildUrl<AddPackagePage>(
            Arg("FeedId", feedId)
        );
    }
}
