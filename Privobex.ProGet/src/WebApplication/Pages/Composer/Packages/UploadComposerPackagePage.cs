/*
 * Accepts a Composer package file uploaded through the browser and adds it to a Composer feed. The
 * Upload button's async handler checks that a file was sent, opens the feed and adds the file. The
 * install options depend on whether the user may overwrite packages in this feed, and the uploaded
 * file's name is passed along as install metadata. Any exception is shown in the error box and
 * keeps the modal open.
 */
using System;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Composer;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Composer.Packages;

/// <summary>
/// Modal page for uploading a single Composer package file into a feed; callers need the
/// AddPackages task and must supply a FeedId.
/// </summary>
[ModalPage(Width = 640, Height = 480), PageTitle("Upload Composer Package")]
[CanonicalUrl("/composer-packages/add-package/upload")]
[SecuredTaskRequired(ProGetSecuredTask.AddPackages)]
internal sealed class UploadComposerPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => BuildUrl<UploadComposerPackagePage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        // Holds the exception message after a failed add. It stays empty when the only error is a
        // missing file.
        var ctlErrorDetails = new SimpleHtml.Pre();
        var ctlFileUploadError = new InfoBox(
            InfoBoxType.Error,
            new SimpleHtml.P("The file you uploaded is not a valid Composer package."),
            new SimpleHtml.P("Please select a new file and try again."),
            ctlErrorDetails
        )
        {
            Visible = false
        };

        var ctlFile = new AhFileUpload();

        var btnUpload = new PostBackButtonLink
        {
            InnerText = "Upload File",
            ClickAsync = async () =>
            {
                // A missing file reuses the invalid-package box without details.
                if (ctlFile.UploadedFile == null)
                {
                    ctlFileUploadError.Visible = true;
                    return;
                }

                try
                {
                    using var feed = ComposerFeed.GetComposerFeed(this.FeedId);
                    // Users who hold the OverwritePackages task on this feed get the Default
                    // install options; everyone else gets CreateOnly. Any exception from the add
                    // lands in the error box below.
                    await feed.AddPackageAsync(
                        ctlFile.UploadedFile,
                        WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.OverwritePackages, this.FeedId) ? InstallPackageOptions.Default : InstallPackageOptions.CreateOnly,
                        new PackageInstallMetadata { FileName = ctlFile.FileName },
                        this.Context.CancellationToken
                    );
                }
                catch(Exception ex)
                {
                    ctlErrorDetails.InnerText = ex.Message;
                    ctlFileUploadError.Visible = true;
                    return;
                }

                // Reached only when the add finished without throwing.
                this.CloseModalWindow(true);
            }
        };

        AhControls.Add(
            this.MainContent,
            ctlFileUploadError,
            new SlimFormField("Composer Package file:", ctlFile),
            new ActionButtonContainer(btnUpload, new CloseModalButtonLink())
        );
    }
}
