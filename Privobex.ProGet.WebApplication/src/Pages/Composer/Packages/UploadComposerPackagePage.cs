/*
 * Modal form that adds one uploaded Composer package file to a feed. The Upload postback rejects a
 * missing file, then opens the feed and adds the package. The options depend on the user's
 * overwrite rights, and the install context carries the browser file name. Errors are caught and
 * their message is shown in the error box while the modal stays open; success closes it.
 */
using System;
using System.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Composer;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Composer.Packages;

/// <summary>
/// Modal page that takes one Composer package file from the browser and adds it to the feed given
/// by FeedId; requires the add-package task for that feed.
/// </summary>
[ModalPage(Width = 640, Height = 480)]
[PageTitle("Upload Composer Package")]
[CanonicalUrl("/composer-packages/add-package/upload")]
[SecuredTaskRequired(ProGetSecuredTask.AddPackages)]
internal sealed class UploadComposerPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    /// <summary>
    /// Exposes the feed to the security check so the AddPackages requirement is evaluated
    /// against this feed rather than globally.
    /// </summary>
    int? IScopedByFeed.FeedId => FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<UploadComposerPackagePage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        // Details block for the exception message; it stays empty when the failure is a missing
        // file.
        var ctlErrorDetails = new Pre();

        var ctlFileUploadError = new InfoBox(
            InfoBoxType.Error,
            new P("The file you uploaded is not a valid Composer package."),
            new P("Please select a new file and try again."),
            ctlErrorDetails
        )
        {
            Visible = false
        };

        var ctlFile = new AhFileUpload();

        var submitButton = new PostBackButtonLink
        {
            InnerText = "Upload File",
            ClickAsync = async () =>
            {
                // A missing upload shows the error box and returns before the feed is opened.
                if (ctlFile.UploadedFile == null)
                {
                    ctlFileUploadError.Visible = true;
                    return;
                }

                try
                {
                    using (var feed = ComposerFeed.GetComposerFeed(FeedId))
                    {
                        // A user with OverwritePackages on this feed adds with None; anyone else
                        // gets CreateOnly, with the right checked on each upload against this
                        // FeedId. The browser file name goes into the install context.
                        await feed.AddPackageAsync(
                            ctlFile.UploadedFile,
                            WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.OverwritePackages, FeedId) ? InstallPackageOptions.None : InstallPackageOptions.CreateOnly,
                            new PackageInstallContext()
                            {
                                FileName = ctlFile.FileName
                            },
                            null,
                            true,
                            Context.CancellationToken
                        );
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from opening the feed or adding the package is reported here
                    // instead of failing the request.
                    ctlErrorDetails.InnerText = ex.Message;
                    ctlFileUploadError.Visible = true;
                    return;
                }

                // Reached only after AddPackageAsync completes without throwing.
                CloseModalWindow(true);
            }
        };

        MainContent.Add(
            ctlFileUploadError,
            new SlimFormField("Composer Package file:", ctlFile),
            new ActionButtonContainer(
                submitButton,
                new CloseModalButtonLink()
            )
        );
    }
}
