/*
 * Uploads an existing universal package file to the feed named by FeedId, in a modal. On click, a
 * missing file shows the generic warning. Otherwise the stream goes straight to the feed's
 * AddPackageAsync. On failure the exception is logged, its encoded message is appended to the
 * warning, and the modal stays open; success closes it.
 */
using Privobex.Diagnostics;
using Privobex.ProGet.Feeds.Universal;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Universal.Packages;

using Web = Privobex.Web;

[ModalPage]
[PageTitle("Upload Universal Package")]
[CanonicalUrl("/universal-packages/add-package/upload")]
[SecuredTaskRequired(ProGetSecuredTask.UploadPackage)]
internal sealed class UploadPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => Web.HttpArgs.HttpArgumentProvider.BuildUrl<UploadPackagePage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        // Created with encode set to false, so whatever is assigned is written as raw HTML.
        var ctlErrorText = new LiteralHtml(string.Empty, encode: false);

        var ctlFileUploadError = new InfoBox(
            InfoBoxType.Warning,
            new P(
                "The file you uploaded is not a valid package. It must be a .upack file created according to the ",
                new A("https://docs.example/support/documentation/proget/reference/universal-feed-api-and-package-format", "Universal Package Format") { Target = "_blank" },
                " specification.",
                ctlErrorText
            )
        )
        {
            Visible = false
        };

        var ctlFile = new AhFileUpload();
        var btnSubmitFile = new PostBackButtonLink()
        {
            InnerText = "Upload File",
            ClickAsync = async () =>
            {
                // With no file, the warning appears without any specific error text.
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
                    // Encoded by hand because ctlErrorText does not encode. The leading space
                    // separates it from the preceding sentence.
                    ctlErrorText.Text = " The exact error is: " + System.Net.WebUtility.HtmlEncode(ex.Message);
                    // The full exception text is logged at Error level under "Web", while the user
                    // sees only the message.
                    Logger.Log(Privobex.Diagnostics.MessageLevel.Error, "Invalid package uploaded.", "Web", ex.ToString(), ex);
                    ctlFileUploadError.Visible = true;
                    return;
                }

                // Reached only when AddPackageAsync completed without throwing.
                this.CloseModalWindow();
            }
        };

        this.MainContent.Add(
            ctlFileUploadError,
            new SlimFormField("Package file:", ctlFile),
            new ActionButtonContainer(
                btnSubmitFile,
                new CloseModalButtonLink()
            )
        );
    }
}
