/*
 * Uploads a .upack file chosen in the modal to the universal feed named by FeedId. The uploaded
 * stream goes to the feed's AddPackageAsync unchanged. A failure is logged with its full exception
 * and shown in an error box that includes the HTML-encoded message. Success closes the modal.
 */
using System;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Universal;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Universal.Packages;

[ModalPage]
[PageTitle("Upload Universal Package")]
[CanonicalUrl("/universal-packages/add-package/upload")]
[SecuredTaskRequired(ProGetSecuredTask.UploadPackage)]
internal sealed class UploadPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<UploadPackagePage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        // Sits inside the error paragraph and stays empty until a failure. raw:true means its text
        // is not encoded by the control, which is why the message is HTML-encoded before it is
        // assigned.
        var ctlErrorText = new LiteralHtml(string.Empty, raw: true);

        var ctlFileUploadError = new InfoBox(
            InfoBoxType.Error,
            new P(
                "The file you uploaded is not a valid package. It must be a .upack file created according to the ",
                new A(
                    "https://docs.example/universal-feed-api-and-package-format",
                    "Universal Package Format"
                ) { Target = "_blank" },
                " specification.",
                ctlErrorText
            )
        )
        {
            Visible = false
        };

        var ctlFile = new AhFileUpload();

        var b = new PostBackButtonLink
        {
            InnerText = "Upload File",
            ClickAsync = async () =>
            {
                // A missing file shows the same invalid-package message with no detail text.
                if (ctlFile.UploadedFile == null)
                {
                    ctlFileUploadError.Visible = true;
                    return;
                }

                try
                {
                    using var feed = UPackFeed.GetUniversalFeed(this.FeedId);
                    await feed.AddPackageAsync(ctlFile.UploadedFile);
                }
                catch (Exception ex)
                {
                    // Assignment replaces any earlier text, so after repeated failures only the
                    // latest error is shown.
                    ctlErrorText.Text = " The exact error is: " + System.Net.WebUtility.HtmlEncode(ex.Message);
                    // Logs the full exception text at Error level under "Web", while the user sees
                    // only the message.
                    Logger.Log(MessageLevel.Error, "Invalid package uploaded.", "Web", ex.ToString(), ex);
                    ctlFileUploadError.Visible = true;
                    return;
                }

                // Reached only when the add completed without throwing.
                this.CloseModalWindow(true);
            }
        };

        this.MainContent.Add(
            ctlFileUploadError,
            new SlimFormField(
                "Package file:",
                ctlFile
            ),
            new ActionButtonContainer(
                b,
                new CloseModalButtonLink()
            )
        );
    }
}
