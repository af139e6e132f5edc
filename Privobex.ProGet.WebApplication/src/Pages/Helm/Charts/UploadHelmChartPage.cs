/*
 * Modal page that uploads a Helm chart file chosen in the browser into one feed. The upload
 * button's handler runs on postback and adds the file through the feed, then closes the modal on
 * success. If no file was chosen or any exception occurs, it reveals a shared error box and leaves
 * the modal open.
 */
using System.Linq;
using Privobex.Diagnostics;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Helm;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Helm.Charts;

[PageTitle("Upload Helm Chart")]
[ModalPage(Width = 640, Height = 480)]
[CanonicalUrl("/helm-charts/add-chart/upload")]
[SecuredTaskRequired(ProGetSecuredTask.FeedManageContents)]
internal sealed class UploadHelmChartPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<UploadHelmChartPage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        // Hidden until the click handler hits a failure; the same message appears whatever the
        // cause.
        var ctlFileUploadError = new InfoBox(
            InfoBoxType.Error,
            new P("The file you uploaded is not a Helm chart."),
            new P("Please select a new file and try again.")
        )
        {
            Visible = false
        };

        var txtTags = new AhTextInput
        {
            Value = "latest"
        };

        var ctlFile = new AhFileUpload();

        var btnUpload = new PostBackButtonLink
        {
            InnerText = "Upload File",
            ClickAsync = async () =>
            {
                // No file selected counts as a failed upload and shows the same error.
                if (ctlFile.UploadedFile == null)
                {
                    ctlFileUploadError.Visible = true;
                    return;
                }

                var tags = from t in txtTags.Value?.Split(',')
                           where !string.IsNullOrWhiteSpace(t)
                           select t.Trim();

                try
                {
                    using var feed = HelmFeed.GetHelmFeed(this.FeedId);
                    var options = InstallPackageOptions.None;
                    // Callers lacking FeedManageKeys on this feed upload with signature validation
                    // skipped; callers who have it keep the default options.
                    if (!WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedManageKeys, this.FeedId))
                        options |= InstallPackageOptions.SkipPackageSignatureValidation;
                    await feed.AddPackageAsync(ctlFile.UploadedFile, options);
                }
                catch
                {
                    // Reached for any exception from loading the feed or adding the package, so
                    // different errors are not told apart.
                    ctlFileUploadError.Visible = true;
                    return;
                }

                // Runs only after AddPackageAsync completes without throwing.
                this.CloseModalWindow();
            }
        };

        // The error box comes first, so it appears above the file field when made visible.
        this.MainContent.Add(
            ctlFileUploadError,
            new SlimFormField("Chart file:", ctlFile),
            new ActionButtonContainer(
                btnUpload,
                new CloseModalButtonLink()
            )
        );
    }
}
