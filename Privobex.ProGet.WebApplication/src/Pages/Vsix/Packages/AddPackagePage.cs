/*
 * Shows a modal menu with two ways to add a VSIX package to the feed named by FeedId. The page
 * does no work of its own: it passes FeedId into the URLs of the upload page and the PowerShell
 * page, and both of those require ManageFeeds themselves.
 */
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Security;
using static Privobex.Web.PageFree.SimplePageBase;

namespace Privobex.ProGet.WebApplication.Pages.Vsix.Packages;

[PageTitle("Add Package")]
[CanonicalUrl("/vsix-packages/add-package")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
[ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
internal sealed class AddPackagePage : ProGetSimplePage, IScopedByFeed
{
    /// <summary>
    /// FeedId is required in the query string, unlike an optional argument.
    /// </summary>
    [QueryStringArgument]
    public int FeedId { get; set; }

    /// <summary>
    /// FeedId is exposed through IScopedByFeed, and since the property is non-nullable this value
    /// is never null.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<AddPackagePage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        this.MainContent.Add(
            new P("Select how you'd like to add a package to the local repository."),
            new PickList(
                new PickListItem(
                    UploadPackagePage.BuildUrl(this.FeedId),
                    "Upload Package",
                    "Upload a package file from your computer using your browser."
                ),
                new PickListItem(
                    PushViaPowerShellPage.BuildUrl(this.FeedId),
                    "Push via PowerShell",
                    "Upload a package using PowerShell."
                )
            ),
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}
