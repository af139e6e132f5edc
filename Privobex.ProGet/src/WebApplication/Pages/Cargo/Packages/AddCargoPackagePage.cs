/*
 * Offers a modal choice between two ways of adding a crate to a Cargo feed: uploading the crate
 * file in the browser, or reading instructions for cargo publish. The feed id from the query
 * string is forwarded into both target pages' URLs, and this page itself writes nothing.
 */
using Privobex.ProGet.Feeds.Cargo;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Cargo.Packages;

[PageTitle("Add Cargo Crate")]
[CanonicalUrl("/cargo-packages/add-package")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
[ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
internal sealed class AddCargoPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => BuildUrl<AddCargoPackagePage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        AhControls.Add(
            this.MainContent,
            new SimpleHtml.P("Select how you'd like to add a package to the local repository."),
            new PickList(
            [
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
            ]),
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}
