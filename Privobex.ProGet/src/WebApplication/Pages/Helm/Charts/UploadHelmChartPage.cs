/*
 * Renders a modal form where a user picks a chart archive and uploads it to one Helm feed. The
 * upload button's click handler first checks that a file was chosen. It then opens the feed by the
 * query-string id, adds the file as a package, and closes the modal on success. A missing file or
 * any exception only reveals the hidden error box and leaves the modal open.
 */
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Helm;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Helm.Charts;

[PageTitle("Upload Helm Chart")]
[ModalPage(Width = 640, Height = 480)]
[Privobex.Web.PageFree.CanonicalUrl("/helm-charts/add-chart/upload")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeedSecurity)]
internal sealed class UploadHelmChartPage: ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<UploadHelmChartPage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        // Hidden until the handler finds no file or catches an exception.
        var ctlFileUploadError = new InfoBox(
            InfoBoxType.Error,
            new P("The file you uploaded is not a Helm chart."),
            new P("Please select a new file and try again.")
        )
        {
            Visible = false,
        };

        var txtTags = new AhTextInput()
        {
            Value = "latest"
        };
        var ctlFile = new AhFileUpload();
        var btnUpload = new PostBackButtonLink
        {
            InnerText = "Upload File",
            ClickAsync = async () =>
            {
                // No file chosen: show the error and return before any feed is opened.
                if (ctlFile.UploadedFile == null)
                {
                    ctlFileUploadError.Visible = true;
                    return;
                }

                // Splits the comma-separated text, drops blank entries and trims the rest, so
                // 'latest, ,v1 ' yields latest and v1. A null value leaves tags null.
                var tags = txtTags.Value?.Split(',').Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim());
                try
                {
                    using (var feed = HelmFeed.GetHelmFeed(FeedId))
                    {
                        var installOptions = InstallPackageOptions.Default;
                        // Users lacking the UploadForReview task for this feed get the CreateOnly
                        // flag added to the default install options.
                        if (!WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.UploadForReview, this.FeedId))
                            installOptions |= InstallPackageOptions.CreateOnly;

                        await feed.AddPackageAsync(ctlFile.UploadedFile, installOptions);
                    }
                }
                catch(Exception ex)
                {
                    // bail out
                    ctlFileUploadError.Visible = true;
                    return;
                }


                // Reached only after AddPackageAsync finishes without throwing; closes the modal,
                // passing true.
                this.CloseModalWindow(true);
            }
        };

        this.MainContent.Add(
            ctlFileUploadError,
            new SlimFormField("Chart file:", ctlFile),
            new ActionButtonContainer(btnUpload, new CloseModalButtonLink())
        );
    }

}
