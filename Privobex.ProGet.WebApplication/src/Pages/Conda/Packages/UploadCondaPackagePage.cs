/*
 * Uploads a Conda package file from the browser into a feed. The page builds a hidden error box, a
 * file input and an Upload button. The button's postback picks overwrite behaviour from the user's
 * permissions and adds the file to the feed. A missing file or any failure reveals the error box
 * and keeps the modal open, and success closes it.
 */
using System;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Conda;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Conda.Packages
{
    [ModalPage]
    [PageTitle("Upload Conda Package")]
    [CanonicalUrl("/conda-packages/add-package/upload")]
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.ProGetSecuredTask.AddPackage)]
    internal sealed class UploadCondaPackagePage : ProGetSimplePage, Security.IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }

        int? Security.IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<UploadCondaPackagePage>(Arg(nameof(FeedId), feedId));

        protected override void CreateChildControls()
        {
            // Starts hidden and is shown only by the upload handler, so a first render shows no
            // error.
            var ctlFileUploadError = new InfoBox(
                InfoBoxType.Error,
                new P("The file you uploaded is not a valid Conda package."),
                new P("Please select a new file and try again.")
            )
            {
                Visible = false
            };

            var ctlFile = new AhFileUpload();

            var ctlInstallButton = new PostBackButtonLink()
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
                        using var feed = CondaFeed.GetCondaFeed(this.FeedId);
                        // Existing packages are not overwritten unless the user is authorized for
                        // OverwriteExistingPackage on this feed.
                        var installOptions = InstallPackageOptions.DoNotOverwrite;
                        if (WebUserContext.IsAuthorizedForTask(Privobex.Security.ProGetSecuredTask.OverwriteExistingPackage, this.FeedId))
                        {
                            installOptions = InstallPackageOptions.None;
                        }
                        await feed.AddPackageAsync(ctlFile.UploadedFile, installOptions);
                    }
                    catch
                    {
                        // Every exception from opening the feed or adding the package lands here,
                        // so the user sees only the generic invalid-package message.
                        ctlFileUploadError.Visible = true;
                        return;
                    }

                    this.CloseModalWindow(true);

                    return;
                }
            };

            this.MainContent.Add(
                ctlFileUploadError,
                new SlimFormField("File on disk:", ctlFile),
                new ActionButtonContainer(
                    ctlInstallButton,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
