/*
 * Starts choosing where a feed stores its packages. The page loads the feed row and the feed
 * object, then stops early for Bower feeds, for Docker feeds using common blob storage, and for
 * free, edge-node or invalid licensing. When a store is already configured, it redirects to
 * ConfigurePackageStorePage unless ForceSelection is true. Otherwise it lists each named
 * FileSystem component, each one linking to ConfigurePackageStorePage for that component type.
 */
using System;
using System.Linq;
using Privobex.Extensibility.FileSystems;
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Extensions.FileSystems;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Bower;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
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
    /// Optional flag. When it is true, the user sees the list even if a store is already set, so a
    /// different store type can be chosen.
    /// </summary>
    [YNQueryStringArgument(IsOptional = true)]
    public bool? ForceSelection { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId, bool? forceSelection = null)
    {
        return HttpArgumentProvider.BuildUrl<SetPackageStorePage>(
            Arg("FeedId", feedId),
            Arg("ForceSelection", forceSelection)
        );
    }

    protected override void CreateChildControls()
    {
        var feed = DB.Feeds_GetFeed(this.FeedId) ?? throw new InvalidOperationException("Feed not found.");

        using var f = Privobex.ProGet.Feeds.Feed.GetFeed(feed);

        // Bower feeds throw instead of showing a message, so the request fails rather than
        // rendering the modal.
        if (f is BowerFeed)
            throw new InvalidOperationException("Package stores are not currently supported for Bower feeds.");

        if (f is DockerFeed df && df.UseCommonBlobStorage)
        {
            this.MainContent.Add(new InfoBox(InfoBoxType.Error, new P("Cannot change blob storage mechanism when using common blob storage.")));
            return;
        }

        // Only an explicit true skips the redirect. Null and false both redirect whenever the
        // stored store XML is non-blank.
        if (this.ForceSelection != true && !string.IsNullOrWhiteSpace(feed.PackageStoreConfiguration_Xml))
        {
            // redirect to populated config when editing a package store
            this.Context.Response.Redirect(ConfigurePackageStorePage.BuildUrl(this.FeedId));
            return;
        }

        // This check comes after the redirect, so a feed that already has a store is still sent to
        // its configuration page under these licences.
        if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
        {
            this.MainContent.Add(new InfoBox(InfoBoxType.Warning,
                new P("Amazon S3 and Azure Package Stores are not available in ProGet Free edition."),
                new P("To learn more about the benefits of storing your packages in the cloud, visit ", new A("privobex.com/proget?utm_source=proget&utm_medium=product&utm_campaign=proget5", "privobex.com/proget") { Target = "_blank" }, " or contact Privobex to learn how to upgrade.")
            ));

            return;
        }

        // OrderBy on a bool sorts false first, so DirectoryFileSystem comes first and the rest
        // follow by name. Components with blank names are left out.
        var items = ExtensionsManager.GetComponentsByBaseClass<FileSystem>( )
            .Where(e => !string.IsNullOrWhiteSpace(e.Name))
            .OrderBy(e => e.ComponentType != typeof(DirectoryFileSystem))
            .ThenBy(e => e.Name ?? string.Empty)
            .Select(e => new PickListItem(ConfigurePackageStorePage.BuildUrl(this.FeedId, e.ComponentType), e.Name, e.Description));

        AhControls.Add(this.MainContent,
            new PickList(items),
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}
