/*
 * Accepts an npm package file uploaded through the browser, adds it to the feed and points the
 * listed dist-tags at the new version. Users who may also manage feed packages get the package
 * approved at once; others add it unapproved. On success the modal closes and refreshes its
 * parent. A missing file or any failure shows one error box and leaves the modal open.
 */
using System;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Npm.Packages
{
    [CanonicalUrl("/npm-packages/add-package/upload")]
    [ModalPage(Width = 640, Height = 480)]
    [PageTitle("Upload npm Package")]
    [SecuredTaskRequired(ProGetSecuredTask.PushPackages)]
    internal sealed class UploadNpmPackagePage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }

        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId)
        {
            return HttpArgumentProvider.BuildUrl<UploadNpmPackagePage>(
                Arg("FeedId", feedId)
            );
        }

        protected override void CreateChildControls()
        {
            var ctlFileUploadError = new InfoBox(
                InfoBoxType.Error,
                new P("The file you uploaded is not a valid npm package."),
                new P("Please select a new file and try again.")
            )
            {
                Visible = false
            };

            // Prefilled with latest, so an untouched field tags the upload as latest.
            var txtTags = new AhTextInput
            {
                Value = "latest"
            };

            var ctlFile = new AhFileUpload();
            var btnUpload = new PostBackButtonLink()
            {
                InnerText = "Upload File",
                ClickAsync = async () =>
                {
                    // With no file chosen, nothing is sent to the feed and the same
                    // invalid-package message is shown.
                    if (ctlFile.UploadedFile == null)
                    {
                        ctlFileUploadError.Visible = true;
                        return;
                    }

                    try
                    {
                        using var feed = NpmFeed.GetNpmFeed(this.FeedId);

                        // Approval depends on the ManageFeedPackage task for this feed, not on the
                        // PushPackages task that the page itself requires.
                        bool isApproved = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageFeedPackage, this.FeedId);
                        var package = await feed.AddPackageAsync(ctlFile.UploadedFile, isApproved ? InstallPackageOptions.None : InstallPackageOptions.Unapproved);
                        // Entries are split on commas, trimmed, and empty ones are dropped, so
                        // "latest, beta,," yields latest and beta. Each is set to the added
                        // package's version through its name id.
                        foreach (var tag in txtTags.Value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                            await DB.Npm_SetTagVersionAsync(this.FeedId, package.PUrl.Name.Id, tag, package.PUrl.Version);
                    }
                    catch
                    {
                        // The catch covers opening the feed, adding the package and writing tags
                        // alike, so a failure in any of them shows the invalid-package message.
                        ctlFileUploadError.Visible = true;
                        return;
                    }

                    this.CloseModalWindow(refreshParent: true);
                }
            };

            AhControls.Add(
                this.MainContent,
                ctlFileUploadError,
                new SlimFormField("File on disk:", ctlFile),
                new SlimFormField("Tags:", txtTags)
                {
                    HelpText = "Use commas to delimit multiple tags."
                },
                new ActionButtonContainer(
                    btnUpload,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
