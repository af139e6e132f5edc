/*
 * Presents a modal menu for adding a package to a VSIX feed, with two routes that each link to
 * their own page for the same feed: a browser upload and a PowerShell push command. The feed id
 * arrives in the query string and is exposed through IScopedByFeed, and the page requires the
 * AddPackage task.
 */
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Vsix.Packages;

[PageTitle("Add Package")]
[CanonicalUrl("/vsix-packages/add-package")]
[SecuredTaskRequired(ProGetSecuredTask.AddPackage)]
[ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
internal sealed class AddPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<AddPackagePage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        // Both items pass the same FeedId on, so the chosen page acts on the feed this menu was
        // opened for.
        this.MainContent.Add(
            new P("Select how you'd like to add a package to the local repository."),
            new PickList(
                new PickListItem(UploadPackagePage.BuildUrl(this.FeedId), "Upload Package", "Upload a package file from your computer using your browser."),
                new PickListItem(PushViaPowerShellPage.BuildUrl(this.FeedId), "Push via PowerShell", "Upload a package using PowerShell.")
            ),
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}
