/*
 * Lets a user pick a package file in a modal and adds it to the CRAN feed named by the
 * query-string id. The upload button's async handler is the only code that touches the feed. It
 * shows the hidden error box when no file was chosen or when adding fails, and it closes the modal
 * only after the add completes. The error box and its detail block are created once per render and
 * shared with that handler.
 */
using System;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Cran;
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

namespace Privobex.ProGet.WebApplication.Pages.Cran.Packages;

[ModalPage(Width = 640, Height = 480)]
[PageTitle("Upload CRAN Package")]
[CanonicalUrl("/cran-packages/add-package/upload")]
[SecuredTaskRequired(ProGetSecuredTask.PublishPackages)]
internal sealed class UploadCranPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public required int FeedId { get; init; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<UploadCranPackagePage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        var ctlErrorDetails = new Pre();
        // Hidden until the click handler finds a problem. The Pre inside it stays empty when no
        // file was chosen and holds the exception message when the add throws.
        var ctlFileUploadError = new InfoBox(InfoBoxType.Error, new P("The file you uploaded is not a valid CRAN package."), new P("Please select a new file and try again."), ctlErrorDetails) { Visible = false };
        var ctlFile = new AhFileUpload();

        this.MainContent.AhAdd(
            ctlFileUploadError,
            new SlimFormField("Package file:", ctlFile),
            new ActionButtonContainer(
                new PostBackButtonLink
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
                            // Anything thrown while loading the feed or adding the package is
                            // caught below and reported with the generic invalid-package text plus
                            // the exception message.
                            using var feed = CranFeed.GetCranFeed(this.FeedId);
                            await feed.AddPackageAsync(ctlFile.UploadedFile, InstallPackageOptions.Default, null, this.Context.CancellationToken);
                        }
                        catch (Exception ex)
                        {
                            ctlErrorDetails.InnerText = ex.Message;
                            ctlFileUploadError.Visible = true;
                            return;
                        }

                        // Reached only when the add returned without throwing.
                        this.CloseModalWindow();
                    }
                },
                new CloseModalButtonLink()
            )
        );
    }
}
