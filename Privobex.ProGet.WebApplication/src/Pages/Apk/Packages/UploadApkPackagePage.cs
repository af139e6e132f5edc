/*
 * Provides a modal for uploading an APK package file into the feed named by FeedId. The upload
 * button's async handler first checks that a file was chosen. It then hands the file to the feed's
 * AddPackageAsync with the request's cancellation token, and closes the modal only if that call
 * completes. A missing file or any exception reveals a hidden error box and keeps the modal open,
 * so the user can pick another file.
 */
using System;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Apk;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Virtualization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Apk.Packages;

/// <summary>
/// Modal for uploading a APK package to a feed.
/// </summary>
[ModalPage(Width = 640, Height = 480)]
[PageTitle("Upload APK Package")]
[CanonicalUrl("/apk-packages/add-package/upload")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeed)]
internal sealed class UploadApkPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<UploadApkPackagePage>(
        Arg(nameof(FeedId), feedId)
    );

    protected override void CreateChildControls()
    {
        var ctlErrorDetails = new Pre();
        // Built hidden and always added to the page, so the click handler only has to flip Visible
        // to report a failure.
        var ctlFileUploadError = new InfoBox(
            InfoBoxType.Error,
            new P("The file you uploaded is not a valid APK package."),
            new P("Please select a new file and try again."),
            ctlErrorDetails
        )
        {
            Visible = false
        };

        var ctlFile = new AhFileUpload();

        var ctlUploadButton = new PostBackButtonLink
        {
            InnerText = "Upload File",
            ClickAsync = async () =>
            {
                // With no file chosen, the box shows its generic text only, because
                // ctlErrorDetails is left empty.
                if (ctlFile.UploadedFile is null)
                {
                    ctlFileUploadError.Visible = true;
                    return;
                }

                // Any exception is reported in the same "not a valid APK package" box, with its
                // message shown in the Pre block. That includes a failure to load the feed or a
                // cancelled request.
                try
                {
                    using var feed = ApkFeed.GetApkFeed(this.FeedId);
                    await feed.AddPackageAsync(ctlFile.UploadedFile, InstallPackageOptions.None, cancellationToken: this.Context.CancellationToken);
                }
                catch (Exception ex)
                {
                    ctlErrorDetails.InnerText = ex.Message;
                    ctlFileUploadError.Visible = true;
                    return;
                }

                // Reached only when the package was added without an exception.
                CloseModalWindow();
            }
        };

        AhControls.Add(
            this.MainContent,

            ctlFileUploadError,
            new SlimFormField("Package file:", ctlFile),
            new ActionButtonContainer(ctlUploadButton, new CloseModalButtonLink())
        );
    }
}
