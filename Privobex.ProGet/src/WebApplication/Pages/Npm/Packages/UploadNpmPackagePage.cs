/*
 * A modal that uploads an npm package file into a feed and then points the comma-separated tags at
 * the new version. Users without the OverwritePackages task on the feed may only create new
 * packages. A missing file or any failure during the add or tagging shows the same error box and
 * keeps the modal open. The modal closes only after the package and all its tags are saved.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Npm.Packages;

using Web = Privobex.Web;

[ModalPage(Width = 640, Height = 480)]
[PageTitle("Upload npm Package")]
[CanonicalUrl("/npm-packages/add-package/upload")]
[SecuredTaskRequired(ProGetSecuredTask.PushPackages)]
internal sealed class UploadNpmPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    /// <summary>
    /// The explicit interface member exposes the required int FeedId as nullable for feed-scoped
    /// checks.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<UploadNpmPackagePage>(Arg(nameof(FeedId), feedId));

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

        // The tags box starts as "latest", so a plain upload moves that tag to the new version.
        var ctlTags = new AhTextInput { Value = "latest" };
        var ctlFile = new AhFileUpload();

        var addButton = new Web.Controls.ButtonLinks.PostBackButtonLink
        {
            InnerText = "Upload File",
            ClickAsync = async () =>
            {
                // Clicking with no file shows the invalid-package error rather than a separate
                // message.
                if (ctlFile.UploadedFile == null)
                {
                    ctlFileUploadError.Visible = true;
                    return;
                }

                try
                {
                    using (var feed = NpmFeed.GetNpmFeed(this.FeedId))
                    {
                        // Overwrite permission is checked against this feed. Without it,
                        // CreateOnly is passed instead of None.
                        var package = await feed.AddPackageAsync(ctlFile.UploadedFile, WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.OverwritePackages, this.FeedId) ? InstallPackageOptions.None : InstallPackageOptions.CreateOnly);
                        // Splitting removes empty entries and trims spaces, so "latest, beta,,"
                        // yields the two tags latest and beta, each set to the uploaded version by
                        // package name id.
                        foreach (var tag in ctlTags.Value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                            await DB.Npm_SetTagVersionAsync(this.FeedId, package.PUrl.Name.Id, tag, package.PUrl.Version);
                    }
                }
                catch
                {
                    ctlFileUploadError.Visible = true;
                    return;
                }
                // The modal is reached and closed only after the add and all tag updates finish
                // without error.
                this.CloseModalWindow();
            }
        };

        this.MainContent.Add(
            ctlFileUploadError,
            new SlimFormField("File on disk:", ctlFile),
            new SlimFormField("Tags:", ctlTags)
            {
                HelpText = "Use commas to delimit multiple tags."
            },
            new ActionButtonContainer(
                addButton,
                new Web.Controls.ButtonLinks.CloseModalButtonLink()
            )
        );
    }
}
