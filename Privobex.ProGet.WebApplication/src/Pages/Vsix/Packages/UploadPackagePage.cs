/*
 * Renders a modal form that uploads a .vsix file into the feed named by FeedId. The button's async
 * handler shows one shared error box when no file was chosen or when opening the feed or adding
 * the package throws. On an exception, the handler puts the exception message into the box and
 * logs the full exception. Only a successful add closes the modal with true.
 */
using Privobex.ProGet.Data.Tables;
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
using Privobex.Web.Security;
using static Privobex.Web.PageFree.SimplePageBase;

namespace Privobex.ProGet.WebApplication.Pages.Vsix.Packages;

[PageTitle("Upload VSIX Package")]
[CanonicalUrl("/vsix-packages/add-package/upload")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
[ModalPage]
internal sealed class UploadPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<UploadPackagePage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        // The detail text starts empty, so a missing file shows only the generic sentence; the
        // catch block is the only place that fills it.
        var ctlErrorText = new LiteralHtml(string.Empty, true);
        // The error box is hidden until a handler sets Visible; both failure paths use it.
        var ctlFileUploadError = new InfoBox(InfoBoxType.Error, new P("The file you uploaded is not a valid package. It must be a .vsix Visual Studio extension file. ", ctlErrorText)) { Visible = false };
        var ctlFile = new AhFileUpload();

        var ctlUploadButton = new PostBackButtonLink()
        {
            InnerText = "Upload File",
            ClickAsync = async () =>
            {
                if (ctlFile.UploadedFile == null)
                {
                    ctlFileUploadError.Visible = true;
                    return;
                }

                try
                {
                    // A feed is opened on each click and disposed when the try block exits,
                    // including when the add throws.
                    using var feed = VsixFeed.GetVsixFeed(this.FeedId);
                    await feed.AddPackageAsync(ctlFile.UploadedFile, InstallPackageOptions.None);
                }
                catch (Exception ex)
                {
                    ctlErrorText.Text = " The exact error is: " + ex.Message;
                    Privobex.Diagnostics.Logger.Log(
                        Privobex.Diagnostics.MessageLevel.Error,
                        "Invalid package uploaded.",
                        "Web",
                        ex.ToString(),
                        ex
                    );
                    ctlFileUploadError.Visible = true;
                    return;
                }

                // This line is reached only after AddPackageAsync completes without throwing.
                this.CloseModalWindow(true);
            }
        };

        this.MainContent.Add(
            ctlFileUploadError,
            new SlimFormField("Package file:", ctlFile),
            new ActionButtonContainer(ctlUploadButton, new CloseModalButtonLink())
        );
    }
}
