/*
 * Shows a modal form that uploads a .vsix file into an Open VSX feed. The upload button's click
 * handler is created along with the controls and captures them. It reads the chosen file, hands it
 * to the feed named by the FeedId query argument and closes the modal on success. On any failure
 * it reveals a hidden error box instead, so the user stays on the form.
 */
using Privobex.Diagnostics;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.OpenVsx;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.OpenVsx.Packages;

[ModalPage]
[PageTitle("Upload Open VSX Package")]
[CanonicalUrl("/openvsx-packages/add-package/upload")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeed)]
internal sealed class UploadPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    protected override void CreateChildControls()
    {
        // Filled only when adding the package throws; encode: true makes the exception message
        // render as text, not markup.
        LiteralHtml ctlErrorText = new(string.Empty, encode: true);
        var ctlFileUploadError = new InfoBox(
            InfoBoxType.Error,
            new P(
                "The file you uploaded is not a valid package. It must be a .vsix Visual Studio extension file. ",
                ctlErrorText)
        )
        {
            Visible = false
        };

        var ctlFile = new AhFileUpload();

        PostBackButtonLink postBack = new()
        {
            InnerText = "Upload File",
            ClickAsync = async () =>
            {
                // With no file chosen, the error box appears without any exception detail, because
                // ctlErrorText is still empty at this point.
                if (ctlFile.UploadedFile == null)
                {
                    ctlFileUploadError.Visible = true;
                    return;
                }

                try
                {
                    // Any exception from here on lands in the catch below and is shown as an
                    // invalid package, including the cast failing on a feed that is not an Open
                    // VSX feed; the using disposes the feed at the end of the try.
                    using var feed = (OpenVsxFeed)Feed.GetFeed(this.FeedId)!;

                    await feed.AddPackageAsync(ctlFile.UploadedFile);
                }
                catch (Exception ex)
                {
                    ctlErrorText.Text = " The exact error is: " + ex.Message;
                    Logger.Log(MessageLevel.Error, "Invalid package uploaded.", "Web", ex.ToString(), ex);

                    ctlFileUploadError.Visible = true;
                    return;
                }

                this.CloseModalWindow(true);
            }
        };

        AhControls.Add(
            this.MainContent,

            ctlFileUploadError,

            new SlimFormField("Package file:", ctlFile),

            new ActionButtonContainer(
                postBack,
                new CloseModalButtonLink()
            )
        );
    }

    public static string BuildUrl(int feedId)
    {
        return HttpArgumentProvider.BuildUrl<UploadPackagePage>(
            Arg("FeedId", feedId)
        );
    }
}
