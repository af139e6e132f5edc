/*
 * Accepts a Conda package file uploaded through the browser and adds it to the feed named by
 * FeedId. The Upload button's handler checks that a file was chosen. It then opens the feed, picks
 * install options based on the user's rights and adds the package. A missing file or any failure
 * shows a hidden error box and keeps the modal open; success closes it.
 */
using System;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Conda;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Conda.Packages;

[ModalPage]
[PageTitle("Upload Conda Package")]
[CanonicalUrl("/conda-packages/add-package/upload")]
[SecuredTaskRequired(ProGetSecuredTask.AddPackages)]
internal sealed class UploadCondaPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl(typeof(UploadCondaPackagePage), Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        // Created hidden; the click handler makes it visible on failure. The same message is used
        // for a missing file and for any exception.
        var ctlFileUploadError = new InfoBox(
            InfoBoxType.Exclamation,
            new P("The file you uploaded is not a valid Conda package."),
            new P("Please select a new file and try again.")
        )
        {
            Visible = false
        };

        var ctlFile = new AhFileUpload();

        var buttons = new PostBackButtonLink
        {
            InnerText = "Upload File",
            ClickAsync = async () =>
            {
                // No file chosen: the error is shown and no feed is opened.
                if (ctlFile.UploadedFile == null)
                {
                    ctlFileUploadError.Visible = true;
                    return;
                }

                try
                {
                    using var feed = CondaFeed.GetCondaFeed(this.FeedId);
                    
                    // By default the upload may only create a package. Users who may also manage
                    // packages on this feed get Default options, which may allow more, such as
                    // replacing an existing package.
                    var options = InstallPackageOptions.CreateOnly;
                    if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManagePackages, this.FeedId))
                    {
                        options = InstallPackageOptions.Default;
                    }
                    
                    await feed.AddPackageAsync(ctlFile.UploadedFile, options);
                }
                catch
                {
                    ctlFileUploadError.Visible = true;
                    return;
                }

                // Reached only after AddPackageAsync completes, so the modal closes only on
                // success.
                this.CloseModalWindow(true);
            }
        };

        this.MainContent.Add(
            ctlFileUploadError,
            new SlimFormField("File on disk:", ctlFile),
            new ActionButtonContainer(buttons, new CloseModalButtonLink())
        );
    }
}
