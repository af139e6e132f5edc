/*
 * Provides a modal form that uploads one VSIX file from the browser into a feed. The button's
 * callback checks that a file arrived and adds it through VsixFeed.AddPackageAsync with default
 * install options. On success it closes the modal; on failure it reveals a hidden error box. That
 * box and its inner text control are created up front and shared with the callback, which fills in
 * the text and toggles visibility.
 */
using Privobex.Diagnostics;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Vsix;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Vsix.Packages;

[ModalPage]
[PageTitle("Upload VSIX Package")]
[CanonicalUrl("/vsix-packages/add-package/upload")]
[SecuredTaskRequired(ProGetSecuredTask.AddPackage)]
internal sealed class UploadPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<UploadPackagePage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        var ctlErrorText = new LiteralHtml(string.Empty, true);
        var ctlFileUploadError = new InfoBox(InfoBoxType.Error, new P("The file you uploaded is not a valid package. It must be a .vsix Visual Studio extension file. ", ctlErrorText))
        {
            Visible = false
        };

        var ctlFile = new AhFileUpload();
        var ctlButton = new PostBackButtonLink()
        {
            InnerText = "Upload File",
            ClickAsync = async () =>
            {
                // Clicking with no file selected shows the generic error without any exception
                // detail.
                if (ctlFile.UploadedFile == null)
                {
                    ctlFileUploadError.Visible = true;
                    return;
                }

                // Any failure, whether opening the feed or adding the package, is reported as an
                // invalid package: the message is appended to the error box, the full exception is
                // logged as a warning, and the modal stays open.
                try
                {
                    using var feed = VsixFeed.GetVsixFeed(this.FeedId);
                    await feed.AddPackageAsync(ctlFile.UploadedFile, InstallPackageOptions.Default);
                }
                catch (Exception ex)
                {
                    ctlErrorText.Text = " The exact error is: " + ex.Message;
                    Logger.Log(MessageLevel.Warning, "Invalid package uploaded.", details: ex.ToString(), exception: ex);
                    ctlFileUploadError.Visible = true;
                    return;
                }

                // Reached only after the package was added without an exception.
                this.CloseModalWindow(true);
            }
        };

        this.MainContent.Add(
            ctlFileUploadError,
            new SlimFormField("Package file:", ctlFile),
            new ActionButtonContainer(ctlButton, new CloseModalButtonLink())
        );
    }
}
