/*
 * Shows a modal choice of four ways to add a package to one universal feed, each entry linking to
 * the page that handles that method. The feed id arrives as a query-string argument and is exposed
 * to feed-scoped logic through IScopedByFeed. The same id is passed into every linked page's URL,
 * so the chosen page works on the same feed.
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

namespace Privobex.ProGet.WebApplication.Pages.Universal.Packages;

[PageTitle("Add Package")]
[CanonicalUrl("/universal-packages/add-package")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
[SecuredTaskRequired(ProGetSecuredTask.Feeds_AddPackage)]
internal sealed class AddPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    /// <summary>
    /// Widens the required int to the nullable form the interface expects, so this value is never
    /// null.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<AddPackagePage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        AhControls.Add(
            this.MainContent,
            new P("Select how you'd like to add a package to the local repository."),
            new PickList(
                new PickListItem(UploadPackagePage.BuildUrl(this.FeedId), "Upload Package", "Upload a package file from your computer using your browser."),
                new PickListItem(CreateUniversalPackagePage.BuildUrl(this.FeedId), "Create a Package", "Create a new universal package using a UI."),
                new PickListItem(PushViaProGetExePage.BuildUrl(this.FeedId), "Push via upack.exe", "Upload a package file from the upack.exe client executable."),
                new PickListItem(PushViaCurlPage.BuildUrl(this.FeedId), "Push via cURL", "Upload a package file from the cURL executable.")
            ),
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}
