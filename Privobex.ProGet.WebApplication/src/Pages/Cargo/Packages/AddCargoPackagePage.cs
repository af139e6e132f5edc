/*
 * Modal menu offering two ways to add a Cargo crate to the feed given by FeedId: uploading the
 * file in the browser or publishing with the cargo command. Both links carry the same feed id into
 * the target page's BuildUrl. ManagePackages is required and is scoped to the feed through
 * IScopedByFeed.
 */
using Privobex.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Cargo.Packages;

[PageTitle("Add Cargo Crate")]
[CanonicalUrl("/cargo-packages/add-package")]
[SecuredTaskRequired(ProGetSecuredTask.ManagePackages)]
[ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
internal sealed class AddCargoPackagePage : ProGetSimplePage, Privobex.ProGet.WebApplication.Security.IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    /// <summary>
    /// The explicit implementation passes the non-nullable query id to the feed-scoped security
    /// check as an int?.
    /// </summary>
    int? IScopedByFeed.FeedId => FeedId;

    /// <summary>
    /// Builds the URL that other pages use to open this modal for a given feed.
    /// </summary>
    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<AddCargoPackagePage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        this.MainContent.Add(
            new P("Select how you'd like to add a package to the local repository."),
            new PickList(
                new PickListItem(
                    UploadCargoPackagePage.BuildUrl(this.FeedId),
                    "Upload Crate",
                    "Uploads a cargo crate using your browser."
                ),
                new PickListItem(
                    PushPackageViaCargoPage.BuildUrl(this.FeedId),
                    "Upload Using Cargo",
                    "Uploads a crate to ProGet using the cargo publish command."
                )
            ),
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}
