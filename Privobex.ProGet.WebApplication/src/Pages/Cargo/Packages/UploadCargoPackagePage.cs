/*
 * Modal form that uploads one crate file from the browser into the Cargo feed given by FeedId. The
 * Upload postback checks that a file was sent, opens the feed, adds the crate, and closes the
 * modal. Any failure keeps the modal open and shows a shared error box whose details block holds
 * the exception message.
 */
using System;
using System.IO;
using Privobex.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Cargo;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Cargo.Packages;

[ModalPage(Width = 640, Height = 480)]
[PageTitle("Upload Cargo Crate")]
[CanonicalUrl("/cargo-packages/add-package/upload")]
[SecuredTaskRequired(ProGetSecuredTask.ManagePackages)]
internal sealed class UploadCargoPackagePage : ProGetSimplePage, Privobex.ProGet.WebApplication.Security.IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<UploadCargoPackagePage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        // Filled with the exception message on failure; it stays empty when no file was sent, so
        // only the generic text shows.
        var ctlErrorDetails = new Pre();

        var ctlFileUploadError = new InfoBox(
            InfoBoxType.Error,
            new P("The file you uploaded is not a valid cargo crate."),
            new P("Please select a new file and try again."),
            ctlErrorDetails
        )
        {
            Visible = false
        };

        var ctlFile = new AhFileUpload();

        var submitButton = new PostBackButtonLink
        {
            InnerText = "Upload File",
            ClickAsync = async () =>
            {
                // With no file posted, the error box is shown without opening the feed.
                if (ctlFile.UploadedFile == null)
                {
                    ctlFileUploadError.Visible = true;
                    return;
                }

                try
                {
                    using (var feed = CargoFeed.GetCargoFeed(FeedId))
                    {
                        // Adds the crate with InstallPackageOptions.None and no install context,
                        // so the browser file name is not passed on as it is on the Composer page.
                        await feed.AddPackageAsync(ctlFile.UploadedFile, InstallPackageOptions.None, null, null, true, Context.CancellationToken);
                    }
                }
                catch (Exception ex)
                {
                    // Every exception from the feed lookup or the add lands here, so the user sees
                    // its message under the invalid-crate text whatever the cause.
                    ctlErrorDetails.InnerText = ex.Message;
                    ctlFileUploadError.Visible = true;
                    return;
                }

                CloseModalWindow(true);
            }
        };

        MainContent.Add(
            ctlFileUploadError,
            new SlimFormField("Crate file:", ctlFile),
            new ActionButtonContainer(
                submitButton,
                new CloseModalButtonLink()
            )
        );
    }
}
