/*
 * Shows a modal for uploading files into an asset feed through a FineUploader control, optionally
 * into a subdirectory. It looks up the feed and returns 404 when none exists. It then creates an
 * upload button and a subdirectory text box with fixed IDs and hands those IDs to the uploader so
 * it can find them in the page. The uploader posts to an endpoint built from the feed name, and
 * closing the dialog requests a refresh.
 */
using System;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Assets
{
    [PageTitle("Upload Files")]
    [ModalPage(MinimumHeight = 450, MinimumWidth = 700)]
    [CanonicalUrl("/asset-properties/upload-large-asset")]
    [SecuredTaskRequired(ProGetSecuredTask.UploadPackages)]
    internal sealed class UploadLargeAssetPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string Path { get; set; }

        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId, string path)
        {
            return HttpArgumentProvider.BuildUrl<UploadLargeAssetPage>
            (
                Arg(nameof(FeedId), feedId),
                Arg(nameof(Path), path)
            );
        }

        protected override void CreateChildControls()
        {
            using var feed = Feed.GetFeed(this.FeedId);
            // A missing feed ends the request with 404 before any control is built.
            if (feed == null) throw new HttpException(404, "Asset directory does not exist.");

            // The fixed ID "uploadFiles" is what the uploader receives as UploadButtonId, and the
            // "#" href keeps the link from leaving the page.
            var btnUpload = new ButtonLink("#", "Upload")
            {
                Color = ButtonColor.Green,
                Solid = true,
                IsIdRequired = true,
                ID = "uploadFiles",
                Classes = { "show-when-busy" }
            };

            // Starts from the Path query argument, and its fixed ID is handed to the uploader as
            // PathControlId.
            var txtSubdirectory = new AhTextInput()
            {
                Value = this.Path,
                ID = "txtSubdirectory"
            };

            var fineUploader = new FineUploader()
            {
                Endpoint = "/endpoints/" + Uri.EscapeDataString(feed.FeedName) + "/fine-uploader/",
                UploadButtonId = btnUpload.ID,
                PathControlId = txtSubdirectory.ID
            };

            // The close button has a fixed ID and TriggerRefresh set, unlike the plain close
            // buttons on the other asset pages.
            this.MainContent.Add
            (
                new SlimFormField("Subdirectory:", txtSubdirectory) { Style = "margin-bottom: 10px;" },
                fineUploader,
                new ActionButtonContainer(
                    btnUpload,
                    new CloseModalButtonLink
                    {
                        ID = "btn-close-dialog",
                        TriggerRefresh = true
                    }
                )
            );
        }
    }
}
