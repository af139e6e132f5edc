/*
 * Uploads an RPM package file from the browser into the feed given by the FeedId query-string
 * argument. The upload button's async handler either installs the file and closes the modal or
 * shows an error box holding the reason. Whether an existing package may be overwritten depends on
 * the user's permission for that feed.
 */
using System;
using System.Linq;
using Privobex.Diagnostics;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Rpm;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.HttpArgs;
using Privobex.Web.Controls.Layout;

namespace Privobex.ProGet.WebApplication.Pages.Rpm.Packages
{
    [ModalPage]
    [PageTitle("Upload from browser")]
    [CanonicalUrl("/rpm-packages/add-package/upload")]
    [SecuredTaskRequired(ProGetSecuredTask.UploadRpmPackages)]
    internal sealed class UploadRpmPackagePage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<UploadRpmPackagePage>(Arg("FeedId", feedId));

        protected override void CreateChildControls()
        {
            // One literal is shared by the error box and the click handler, so setting its Text
            // changes the message the box shows.
            var error = (LiteralHtml)"";

            // Hidden until the handler hits a failure.
            var ctlFileUploadError = new InfoBox(
                InfoBoxType.Error,
                new SimpleHtml.P(
                    "The file you uploaded is not a valid RPM package: ",
                    error
                ),
                new SimpleHtml.P("Please select a new file and try again.")
            ) { Visible = false };

            var ctlFile = new AhFileUpload();
            var btnUploadFile = new PostBackButtonLink
            {
                InnerText = "Upload File",
                ClickAsync = async () =>
                {
                    // Without this check a missing file would reach the feed install.
                    if (ctlFile.UploadedFile == null)
                    {
                        ctlFileUploadError.Visible = true;
                        error.Text = "File bytes weren't uploaded";
                        return;
                    }

                    try
                    {
                        // The feed is disposed once the install finishes. DenyOverwrite applies
                        // unless the user may overwrite existing packages in this feed.
                        using (var feed = RpmFeed.GetRpmFeed(this.FeedId))
                            await feed.InstallPackageAsync(ctlFile.UploadedFile, WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.OverwriteExistingPackages, this.FeedId) ? InstallPackageOptions.None : InstallPackageOptions.DenyOverwrite);
                    }
                    catch (Exception e)
                    {
                        // The exception message is shown as the reason and the modal stays open,
                        // so the user can pick another file.
                        ctlFileUploadError.Visible = true;
                        error.Text = e.Message;
                        return;
                    }

                    // Reached only after a successful install.
                    CloseModalWindow(true);
                }
            };

            this.MainContent.AhControls(
                ctlFileUploadError,
                new SlimFormField("Package file:", ctlFile),
                new ActionButtonContainer(
                    btnUploadFile,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
