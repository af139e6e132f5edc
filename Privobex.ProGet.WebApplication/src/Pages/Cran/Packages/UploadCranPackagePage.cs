/*
 * Uploads a package file into a CRAN feed from a modal. One error box serves both a missing file
 * and a rejected package. The Upload handler passes the posted file to the feed. It then either
 * shows that box, with the exception text in a pre block, or closes the modal and refreshes the
 * parent.
 */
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
using System;

namespace Privobex.ProGet.WebApplication.Pages.Cran.Packages
{
    [ModalPage(Width = 640, Height = 480)]
    [PageTitle("Upload CRAN Package")]
    [CanonicalUrl("/cran-packages/add-package/upload")]
    [SecuredTaskRequired(ProGetSecuredTask.Promote)]
    internal sealed class UploadCranPackagePage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<UploadCranPackagePage>(Arg(nameof(FeedId), feedId));

        protected override void CreateChildControls()
        {
            // Filled with the exception message when the add fails; it stays empty when the error
            // is only a missing file.
            var ctlErrorDetails = new Pre();
            var ctlFileUploadError = new InfoBox(
                    InfoBoxType.Error,
                    new P("The file you uploaded is not a valid CRAN package."),
                    new P("Please select a new file and try again."),
                    ctlErrorDetails
                )
            { 
                Visible = false
            };

            var ctlFile = new AhFileUpload();

            AhControls.Add(
                this.MainContent,
                ctlFileUploadError,
                new SlimFormField("Package file:", ctlFile),
                new ActionButtonContainer(
                    new PostBackButtonLink
                    {
                        InnerText = "Upload File",
                        ClickAsync = async () =>
                        {
                            // With no file chosen, the same "not a valid CRAN package" message is
                            // shown and the feed is never opened.
                            if (ctlFile.UploadedFile is null)
                            {
                                ctlFileUploadError.Visible = true;
                                return;
                            }

                            // Any exception from opening the feed or adding the package is caught
                            // and shown, so the modal stays open for another try instead of
                            // failing the request.
                            try
                            {
                                // The feed is opened per click and disposed at the end of the try
                                // block, before the modal closes.
                                using var feed = CranFeed.GetCranFeed(this.FeedId);
                                await feed.AddPackageAsync(ctlFile.UploadedFile, cancellationToken: this.Context.CancellationToken);
                            }
                            catch (Exception ex)
                            {
                                ctlErrorDetails.InnerText = ex.Message;
                                ctlFileUploadError.Visible = true;
                                return;
                            }

                            this.CloseModalWindow(updateParent: true);
                        }
                    },
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
