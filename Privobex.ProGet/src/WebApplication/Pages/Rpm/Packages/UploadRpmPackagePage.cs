/*
 * Lets a user upload an RPM package file through the browser into one feed. The click handler
 * checks that a file arrived and then asks the feed to install it. On any failure it reveals a
 * hidden error box, whose detail text lives in a LiteralHtml shared between the box and the
 * handler. Only a successful install closes the modal.
 */
using System.Net;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Rpm;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Rpm.Packages;

[ModalPage]
[PageTitle("Upload from browser")]
[CanonicalUrl("/rpm-packages/add-package/upload")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
internal sealed class UploadRpmPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<UploadRpmPackagePage>(
        Arg(nameof(FeedId), feedId)
    );

    protected override void CreateChildControls()
    {
        // Created empty and embedded in the error box, so the handler can change the message after
        // the box has been built.
        LiteralHtml error = new(string.Empty);

        var ctlFileUploadError = new InfoBox(InfoBoxType.Error, new P(["The file you uploaded is not a valid RPM package: ", error]), new P("Please select a new file and try again."))
        {
            Visible = false
        };
        var ctlFile = new AhFileUpload();

        var btnUpload = new PostBackButtonLink
        {
            InnerText = "Upload File",
            ClickAsync = async () =>
            {
                // When no file was posted, the handler shows the box with a fixed message and
                // leaves the modal open.
                if (ctlFile.UploadedFile == null)
                {
                    ctlFileUploadError.Visible = true;
                    error.Text = "File bytes weren't uploaded";
                    return;
                }

                try
                {
                    using var feed = RpmFeed.GetRpmFeed(this.FeedId);
                    // Users authorized for tier-one package management on this feed install with
                    // Overwrite; everyone else installs with CreateOnly.
                    await feed.InstallPackageAsync(
                        ctlFile.UploadedFile,
                        WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageFeedTier1Packages, this.FeedId)
                            ? InstallPackageOptions.Overwrite
                            : InstallPackageOptions.CreateOnly
                    );
                }
                catch (Exception ex)
                {
                    // Every exception type is caught here, so a failed install only shows up in
                    // the error box and the modal stays open.
                    ctlFileUploadError.Visible = true;
                    // The message is HTML-encoded before it goes into LiteralHtml, so characters
                    // such as "<" in the exception text appear as text and aren't parsed as
                    // markup.
                    error.Text = WebUtility.HtmlEncode(ex.Message);
                    return;
                }

                // This line is reached only when the install returned without throwing.
                this.CloseModalWindow(true);
            },
        };

        this.MainContent.Add(
            ctlFileUploadError,
            new SlimFormField("Package file:", ctlFile),
            new ActionButtonContainer(btnUpload, new CloseModalButtonLink())
        );
    }
}
