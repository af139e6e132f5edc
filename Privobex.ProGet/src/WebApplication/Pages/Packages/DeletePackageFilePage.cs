/*
 * Modal that confirms the permanent deletion of one package version from a feed, and requires the
 * DeletePackages task. The version is looked up by feed id and package version id. If it is
 * missing, nothing is rendered. The delete button's handler opens the feed, deletes by the
 * record's purl, and closes the modal. FileName only feeds the title and the prompt; the deletion
 * itself is keyed by the purl, not by the file name.
 */
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Packages;

[ModalPage]
[CanonicalUrl("/packages/delete-file")]
[SecuredTaskRequired(ProGetSecuredTask.DeletePackages)]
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
        return HttpArgumentProvider.BuildUrl<DeletePackageFilePage>(
            Arg(nameof(FeedId), feedId),
            Arg(nameof(PackageVersionId), packageVersionId),
            Arg(nameof(FileName), fileName)
        );
    }

    protected override void CreateChildControls()
    {
        var pkg = DB.FeedPackageVersions_GetPackageVersion(this.FeedId, this.PackageVersionId);
        // An unknown version leaves the modal empty, with no title and no buttons.
        if (pkg == null)
            return;

        Title = "Delete " + FileName;

        this.MainContent.Add(
            new InfoBox(
                InfoBoxType.Warning,
                new P("Are you sure you want to permanently delete ", new B(this.FileName), "?")
            ),
            new ActionButtonContainer(
                new PostBackButtonLink
                {
                    InnerText = "Delete Package File",
                    Color = ButtonColor.LightRed,
                    ClickAsync = async () =>
                    {
                        // This runs on postback and uses pkg, captured by the closure from the
                        // lookup above.
                        using var feed = Feed.GetFeed(this.FeedId);
                        // The feed is cast to IPackageFeed, and the version's purl selects what
                        // gets deleted.
                        await ((IPackageFeed)feed).DeletePackageAsync(pkg.GetPUrl());
                        this.CloseModalWindow();
                    }
                },
                new CloseModalButtonLink()
            )
        );
    }
}
