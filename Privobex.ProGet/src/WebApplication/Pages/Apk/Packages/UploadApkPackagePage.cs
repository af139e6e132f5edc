/*
 * Uploads a single file into an APK feed from a modal page. The page builds a hidden error box, a
 * file input and an upload button. The button's async handler checks for a file, reopens the feed
 * by FeedId and adds the package. Any failure makes the error box visible and keeps the modal
 * open. Only a successful add closes the modal and refreshes the parent page.
 */
using System;
using Privobex.Diagnostics;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Apk;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Apk.Packages
{
    [CanonicalUrl("/apk-packages/add-package/upload"), ModalPage(Width = 640, Height = 480)]
    [PageTitle("Upload APK Package"), SecuredTaskRequired(ProGetSecuredTask.ManagePackages)]
    internal sealed class UploadApkPackagePage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId)
        {
            return HttpArgumentProvider.BuildUrl<UploadApkPackagePage>(Arg("FeedId", feedId));
        }

        protected override void CreateChildControls()
        {
            // Left empty when no file was chosen, so in that case the box shows only its two fixed
            // paragraphs.
            var ctlErrorDetails = new Pre();
            var ctlFileUploadError = new InfoBox(InfoBoxType.Error,
                new P("The file you uploaded is not a valid APK package."),
                new P("Please select a new file and try again."),
                ctlErrorDetails
            )
            { Visible = false };

            var ctlFile = new AhFileUpload();
            var ctlUpload = new PostBackButtonLink
            {
                InnerText = "Upload File",
                ClickAsync = async () =>
                {
                    // Clicking upload without selecting a file shows the error box and skips the
                    // feed entirely.
                    if (ctlFile.UploadedFile == null)
                    {
                        ctlFileUploadError.Visible = true;
                        return;
                    }

                    try
                    {
                        using var feed = ApkFeed.GetApkFeed(this.FeedId);
                        // The request's cancellation token is passed, so an aborted request can
                        // stop the add partway through.
                        await feed.AddPackageAsync(ctlFile.UploadedFile, InstallPackageOptions.Default, null, this.Context.CancellationToken);
                    }
                    catch (Exception ex)
                    {
                        // Every exception type lands here, and its message appears under the fixed
                        // "not a valid APK package" text.
                        ctlErrorDetails.InnerText = ex.Message;
                        ctlFileUploadError.Visible = true;
                        return;
                    }

                    // Reached only when AddPackageAsync completed without throwing.
                    this.CloseModalWindow(refreshParent: true);
                }
            };

            this.MainContent.Add(
                ctlFileUploadError,
                new SlimFormField("Package file:", ctlFile),
                new ActionButtonContainer(
                    ctlUpload,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
