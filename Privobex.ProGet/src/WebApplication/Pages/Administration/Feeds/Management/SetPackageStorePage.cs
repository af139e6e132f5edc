/*
 * Starts the choice of a package store for one feed. It rejects feed kinds that cannot take a
 * store, and it forwards to the configuration page when a store is already set up. Otherwise it
 * lists the available file system components, each linking to the configuration page for that
 * component type. A free, edge-node or invalid license gets an information box instead of the
 * list.
 */
using Privobex.Extensibility;
using Privobex.Extensibility.FileSystems;
using Privobex.ProGet.Data;
using Privobex.ProGet.Extensions.FileSystems;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Bower;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;

[PageTitle("Configure Feed Package Store")]
[CanonicalUrl("/administration/feeds/set-package-store")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 350)]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
internal sealed class SetPackageStorePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    /// <summary>
    /// Optional Y/N argument. When it is true, the list is shown even if the feed already has a
    /// stored configuration.
    /// </summary>
    [YNQueryStringArgument(IsOptional = true)]
    public bool? ForceSelection { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId, bool? forceSelection = null) => HttpArgumentProvider.BuildUrl<SetPackageStorePage>(Arg(nameof(FeedId), feedId), Arg(nameof(ForceSelection), forceSelection));

    protected override void CreateChildControls()
    {
        var rawFeed = DB.Feeds_GetFeed(this.FeedId) ?? throw new InvalidOperationException("Feed not found.");
        // Because it is declared with using, the feed is disposed on every exit from this method,
        // including the throw and the early returns below.
        using var feed = Feed.GetFeed(rawFeed);
        if (feed is BowerFeed)
            throw new InvalidOperationException("Package stores are not currently supported for Bower feeds.");
        // Docker feeds that use common blob storage get only a warning and no way to pick a store.
        if (feed is DockerFeed { UseCommonBlobStorage: true })
        {
            this.MainContent.Add(new InfoBox(InfoBoxType.Warning, new P("Cannot change blob storage mechanism when using common blob storage.")));
            return;
        }

        // Any non-blank stored XML counts as an existing store. Unless ForceSelection is exactly
        // true, the user goes straight to editing that store; both null and false redirect.
        if (ForceSelection != true && !string.IsNullOrWhiteSpace(rawFeed.PackageStoreConfiguration_Xml))
        {
            this.Context.Response.Redirect(ConfigurePackageStorePage.BuildUrl(this.FeedId));
            return;
        }

        if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
        {
            this.MainContent.Add(
                new InfoBox(
                    InfoBoxType.Information,
                    new P("Amazon S3 and Azure Package Stores are not available in ProGet Free edition."),
                    new P("To learn more about the benefits of storing your packages in the cloud, visit ", new A("products.example/proget?utm_source=proget&utm_medium=product&utm_campaign=proget26", "products.example/proget")
                    {
                        Target = "_blank"
                    }, " or contact Privobex to learn how to upgrade.")
                )
            );
        }
        else
        {
            // Components with blank names are dropped. Ordering by a boolean puts false first, so
            // DirectoryFileSystem sorts ahead of all other components and the rest follow by name.
            // For example, a directory store named Zeta is listed before components named Alpha
            // and Beta.
            var pickList = from e in ExtensionsManager.GetComponentsByBaseClass<FileSystem>()
                           where !string.IsNullOrWhiteSpace(e.Name)
                           orderby e.ComponentType != typeof(DirectoryFileSystem), e.Name ?? string.Empty
                           select new PickListItem(ConfigurePackageStorePage.BuildUrl(this.FeedId, e.ComponentType), e.Name, e.Description);

            this.MainContent.Add(
                new PickList(pickList),
                new ActionButtonContainer(new CloseModalButtonLink("Cancel"))
            );
        }
    }
}
