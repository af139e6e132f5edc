/*
 * Accepts a crate file uploaded through the browser and adds it to a Cargo feed. The Upload
 * button's async handler checks that a file was sent, opens the feed and hands the file to the
 * feed's add routine. Any exception is caught, and its message is shown in an error box that
 * starts hidden and is revealed by the handler. The modal closes only after a successful add.
 */
using System;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Cargo;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Cargo.Packages;

[ModalPage(Width = 640, Height = 480), PageTitle("Upload Cargo Crate")]
[CanonicalUrl("/cargo-packages/add-package/upload")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
internal sealed class UploadCargoPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => BuildUrl<UploadCargoPackagePage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        // Filled with the exception message when adding fails. It is left empty when no file was
        // chosen, so the box then shows only its fixed text.
        var ctlErrorDetails = new SimpleHtml.Pre();
        var ctlFileUploadError = new InfoBox(
            InfoBoxType.Error,
            new SimpleHtml.P("The file you uploaded is not a valid cargo crate."),
            new SimpleHtml.P("Please select a new file and try again."),
            ctlErrorDetails
        )
        {
            Visible = false
        };

        var ctlFile = new AhFileUpload();

        var btnUpload = new PostBackButtonLink
        {
            InnerText = "Upload File",
            ClickAsync = async () =>
            {
                // Without a file, the same invalid-crate box is shown, with no details.
                if (ctlFile.UploadedFile == null)
                {
                    ctlFileUploadError.Visible = true;
                    return;
                }

                try
                {
                    using var feed = CargoFeed.GetCargoFeed(this.FeedId);
                    // The request's cancellation token is passed so that an aborted request can
                    // stop the add.
                    await feed.AddPackageAsync(ctlFile.UploadedFile, InstallPackageOptions.Default!, null, this.Context.CancellationToken);
                }
                catch(Exception ex)
                {
                    ctlErrorDetails.InnerText = ex.Message;
                    ctlFileUploadError.Visible = true;
                    return;
                }

                this.CloseModalWindow(true);
            }
        };

        AhControls.Add(
            this.MainContent,
            ctlFileUploadError,
            new SlimFormField("Crate file:", ctlFile),
            new ActionButtonContainer(btnUpload, new CloseModalButtonLink())
        );
    }
}
