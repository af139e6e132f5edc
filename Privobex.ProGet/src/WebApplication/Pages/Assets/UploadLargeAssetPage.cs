/*
 * Renders a modal page where a user types a subdirectory and uploads files into an asset feed
 * through a client-side uploader control. The upload button, the subdirectory text box and the
 * uploader are linked only by control IDs. The uploader is given the button's ID to start uploads
 * and the text box's ID to read the target path, so those IDs must stay in step. Files go to an
 * endpoint built from the feed's name rather than its id.
 */
using Privobex.Web.Controls.SimpleHtml;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;

namespace Privobex.ProGet.WebApplication.Pages.Assets;

[PageTitle("Upload Files")]
[ModalPage(MinimumHeight = 450, MinimumWidth = 700)]
[CanonicalUrl("/asset-properties/upload-large-asset")]
[SecuredTaskRequired(ProGetSecuredTask.ManageAssetContent)]
internal sealed class UploadLargeAssetPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument] public int FeedId { get; set; }
    [QueryStringArgument(IsOptional = true)] public string? Path { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId, string path) => BuildUrl<UploadLargeAssetPage>(Arg(nameof(FeedId), feedId), Arg(nameof(Path), path));

    protected override void CreateChildControls()
    {
        using var feed = Feed.GetFeed(this.FeedId);

        // IsIdRequired with a fixed ID makes sure the ID given to the uploader is the one actually
        // rendered.
        var uploadButton = new ButtonLink("#", "Upload")
        {
            Color = ButtonColor.Primary,
            Solid = true,
            IsIdRequired = true,
            ID = "uploadFiles"
        };
        uploadButton.Classes.Add("show-when-busy");

        // Starts with the folder passed in the query string, and the user can still change it
        // before uploading.
        var subdirTextInput = new AhTextInput { Value = Path, ID = "txtSubdirectory" };

        // The feed name is escaped as one path segment. For example, "my feed" gives
        // "/endpoints/my%20feed/fine-uploader/".
        var uploader = new FineUploader
        {
            Endpoint = "/endpoints/" + Uri.EscapeDataString(feed.FeedName) + "/fine-uploader/",
            UploadButtonId = uploadButton.ID,
            PathControlId = subdirTextInput.ID
        };

        AhControls.Add(
            this.MainContent,
            new SlimFormField("Subdirectory:", subdirTextInput)
            {
                Style = "margin-bottom: 10px;"
            },
            uploader,
            new ActionButtonContainer(
                uploadButton,
                new CloseModalButtonLink
                {
                    ID = "btn-close-dialog",
                    TriggerRefresh = true
                }
            )
        );

    }
}
