/*
 * Modal that confirms deleting a package file. It loads the package version by feed and version ID
 * when rendering. On confirmation it deletes that version through its feed by package URL, then
 * closes the modal and refreshes the parent. The page requires the DeletePackage task, and
 * IScopedByFeed exposes the query's feed ID.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Packages;

[ModalPage]
[CanonicalUrl("/packages/delete-file")]
[SecuredTaskRequired(ProGetSecuredTask.DeletePackage)]
internal sealed class DeletePackageFilePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    [QueryStringArgument]
    public int PackageVersionId { get; set; }
    [QueryStringArgument]
    public string? FileName { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId, int packageVersionId, string fileName)
    {
        return HttpArgumentProvider.BuildUrl<DeletePackageFilePage>
        (
            Arg("FeedId", feedId),
            Arg("PackageVersionId", packageVersionId),
            Arg("FileName", fileName)
        );
    }

    protected override void CreateChildControls()
    {
        var package = DB.FeedPackageVersions_GetPackageVersion(this.FeedId, this.PackageVersionId);

        // When the version is not found, nothing is rendered: no title, prompt or buttons.
        if (package == null)
            return;

        // FileName is used only for the title and prompt; the delete itself goes by the package's
        // purl.
        this.Title = "Delete " + this.FileName;
        this.MainContent.Add(
            new InfoBox(new P("Are you sure you want to permanently delete ", new B(this.FileName!), "?")),
            new ActionButtonContainer(
                new PostBackButtonLink
                {
                    InnerText = "Delete Package File",
                    Color = ButtonColor.Red,
                    ClickAsync = async () =>
                    {
                        // The feed is loaded when the button is clicked and disposed after the
                        // delete, and the cast throws if the feed is not an IStandardPackageFeed.
                        using var feed = Feed.GetFeed(this.FeedId);
                        await ((IStandardPackageFeed)feed).DeletePackageAsync(package.GetPUrl());
                        // Runs only after the delete completes, so a failed delete leaves the
                        // modal open.
                        this.CloseModalWindow(refreshParent: true);
                    }
                },
                new CloseModalButtonLink()
            )
        );

    }
}
