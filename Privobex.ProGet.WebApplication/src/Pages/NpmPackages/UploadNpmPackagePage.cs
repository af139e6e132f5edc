/*
 * Modal form that installs an uploaded npm package file into one feed. Clicking Upload posts back.
 * A missing file, or any exception while loading the feed or installing the package, shows the
 * same error box and keeps the modal open. Only a successful install closes the modal.
 */
using Privobex.ProGet.Npm;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System;
using System.Web.UI;

namespace Privobex.ProGet.WebApplication.Pages.NpmPackages
{
    [CanonicalUrl("/npm-packages/add-package/upload")]
    [PageTitle("Upload npm Package")]
    [SecuredTaskRequired(SecuredTask.Feeds_AddPackage)]
    [ModalPage(Width = 640, Height = 480)]
    internal sealed class UploadNpmPackagePage : ProGetPageBase, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }

        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId)
        {
            return BuildBaseUrl<UploadNpmPackagePage>(Arg(nameof(FeedId), feedId));
        }

        protected override void CreateChildControls()
        {
            // Hidden at first and shown on any failure. The message always says the file is not a
            // valid npm package, whatever the real cause was.
            var ctlFileUploadError = new InfoBox(
                InfoBox.InfoBoxTypes.Error,
                new P("The file you uploaded is not a valid npm package.") { IsIdRequired = false },
                new P("Please select a new file and try again.") { IsIdRequired = false }
            )
            {
                Visible = false
            };

            // Supplies HasFile and FileContent to the click handler.
            var ctlStyledFileUpload = new StyledFileUpload();

            var btnUploadFile = new PostBackButtonLink { InnerText = "Upload File" };
            btnUploadFile.Click += new EventHandler((s, e) =>
            {
                // Checked first, so an empty submission never reaches the feed.
                if (!ctlStyledFileUpload.HasFile)
                {
                    ctlFileUploadError.Visible = true;
                    return;
                }

                try
                {
                    // The feed is loaded inside the try, so a failure to find it is reported like
                    // a bad file.
                    var feed = NpmFeed.GetFeed(this.FeedId);
                    feed.InstallPackage(ctlStyledFileUpload.FileContent);
                }
                catch
                {
                    ctlFileUploadError.Visible = true;
                    return;
                }

                // Reached only after InstallPackage returns without throwing.
                this.CloseModalWindow();
            });

            this.MainContent.Add(
                ctlFileUploadError,
                new SlimFormField("File on disk:", ctlStyledFileUpload),
                new ActionButtonContainer(
                           btnUploadFile,
                           new CloseModalButtonLink()
                       )
            );
        }
    }
}
