/*
 * Shows a modal page where a user allowed to add packages chooses how to add a Conda package to a
 * feed. The choice is between a browser upload and instructions for pushing with cURL. Both
 * options are links built from the same required FeedId query string argument, which IScopedByFeed
 * also exposes.
 */
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Conda.Packages;

[PageTitle("Add Conda Package")]
[CanonicalUrl("/packages/add-conda-package")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
[SecuredTaskRequired(ProGetSecuredTask.AddPackages)]
internal sealed class AddCondaPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// Unlike PushViaCurlPage.BuildUrl, this takes a non-null id.
    /// </summary>
    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl(typeof(AddCondaPackagePage), Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        // The cURL item has an empty description string, so only its title is shown.
        this.MainContent.Add(
            new P("Select how you'd like to add a package to the local repository."),
            new PickList(
                new PickListItem(
                    UploadCondaPackagePage.BuildUrl(this.FeedId),
                    "Upload Conda Package",
                    "Uploads a Conda package using your browser."
                ),
                new PickListItem(
                    PushViaCurlPage.BuildUrl(this.FeedId),
                    "Push via cURL (command line)",
                    ""
                )
            ),
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}
