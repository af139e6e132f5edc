/*
 * Modal page for users allowed to import into feeds, used to choose how to add packages to the
 * feed named in the query string. It looks up that feed, then offers a disk-import link, a
 * download-from-another-service link and a close button.
 */
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Conan;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Feeds;

[PageTitle("Import Packages")]
[CanonicalUrl("/feed/import/packages")]
[SecuredTaskRequired(SecuredTasks.FeedImport)]
[ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
internal sealed class ImportPackagesPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// Puts the feed id under the FeedId argument name, so it binds back to the query-string
    /// property.
    /// </summary>
    public static string BuildUrl(int feedId) => BuildUrl<ImportPackagesPage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        // An unknown feed id raises an argument exception instead of rendering the page.
        var dbFeed = FeedCache.GetFeed(this.FeedId) ?? throw new HttpArgumentException(nameof(FeedId), "Feed not found");
        // The typed feed supplies the package type name for the labels, and its runtime type
        // decides whether disk import is offered.
        var feed = Feed.GetFeed(dbFeed);

        // Disk import is shown only outside the sandbox edition, and only for package feeds that
        // are not Conan feeds; the download option is always shown.
        this.MainContent.Add(
            new P("Select how you'd like to add a package to the local repository."),
            new PickList(
                new PickListItem(
                    ImportFromPathPage.BuildUrl(this.FeedId),
                    "Import/Copy " + feed.TypeInfo.PackageTypeName + " Files on Disk",
                    "Import multiple existing " + feed.TypeInfo.PackageTypeName + " at once from a folder on the server or network share.")
                {
                    Visible = !LicensingInformation.IsSandboxEdition
                        && feed is IPackageFeed and not ConanFeed
                },
                new PickListItem(
                    ImportWithImporterPage.BuildUrl(this.FeedId),
                    "Download " + feed.TypeInfo.PackageTypeName + " From Another Service",
                    "Connect and download " + feed.TypeInfo.PackageTypeName + " from a service like ProGet, Artifactory, Nexus, Azure DevOps, etc."
                )
            ),
            new ActionButtonContainer(
                new CloseModalButtonLink() { InnerText = "Close" }
            )
        );
    }
}
