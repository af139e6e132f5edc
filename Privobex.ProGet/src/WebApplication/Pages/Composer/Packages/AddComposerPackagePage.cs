/*
 * Shows a modal page where a user allowed to add packages picks one of two ways to put a Composer
 * package into a feed. Each choice is a link to another page, built from the same feed id. The
 * feed id comes in as a required query string argument. It is also exposed as a nullable value
 * through IScopedByFeed. BuildUrl gives other pages the link to this one.
 */
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Composer;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Composer.Packages;

[PageTitle("Add Composer Package")]
[CanonicalUrl("/composer-packages/add-package")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
[SecuredTaskRequired(ProGetSecuredTask.AddPackages)]
internal sealed class AddComposerPackagePage : ProGetSimplePage, IScopedByFeed
{
    /// <summary>
    /// Required, so a request without a usable FeedId is not handled as a valid request; both links
    /// below are built from it.
    /// </summary>
    [QueryStringArgument]
    public int FeedId { get; set; }

    /// <summary>
    /// Explicit implementation: the interface sees the same id widened to int?, and here it is
    /// never null.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl(typeof(AddComposerPackagePage), Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        // The pgutil option comes first and the browser upload second; order matters because the
        // pick list renders them in the order given.
        this.MainContent.Add(
            new P("Select how you'd like to add a package to the local repository."),
            new PickList(
                new PickListItem(
                    UploadPackageUsingPgutilPage.BuildUrl(this.FeedId),
                    "Upload Using pgutil",
                    "Uploads a composer package using pgutil."
                ),
                new PickListItem(
                    UploadComposerPackagePage.BuildUrl(this.FeedId),
                    "Upload Package",
                    "Uploads a composer package using your browser."
                )
            ),
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}
