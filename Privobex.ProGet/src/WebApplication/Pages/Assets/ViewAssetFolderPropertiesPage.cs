/*
 * Shows the properties of one folder in an asset feed, addressed by a URL of the form
 * /asset-folder-properties/<feed>/<path>. The URL is parsed once, on demand, into a feed name and
 * a path. The feed row is then looked up lazily from that name, so Feed, Path and the feed scope
 * share one parse and one query per page. Rendering checks that the feed exists, is an asset feed
 * and is active. It then loads the folder item with its metadata and cache settings, and lays out
 * action links, a properties table and a metadata table. Deleting a metadata entry goes through a
 * static AJAX method that checks privileges itself.
 */
using System.Text.RegularExpressions;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Security;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.Handlers;

namespace Privobex.ProGet.WebApplication.Pages.Assets;

/// <summary>
/// The route needs a feed segment followed by a slash and a path whose last character is not a
/// slash.
/// </summary>
[RegexUrl("/asset-folder-properties", @"/[^/]+/.*[^/]$")]
[SecuredTaskRequired(ProGetSecuredTask.CreateOrViewFeedContent)]
internal sealed class ViewAssetFolderPropertiesPage : ProGetSimplePage, IScopedByFeed
{
    private readonly Lazy<Data.Tables.Feeds?> getFeed;
    private readonly Lazy<(string feedName, string path)> getUrlData;

    public ViewAssetFolderPropertiesPage()
    {
        // Reads the path of the current request the first time Feed, Path or the feed scope is
        // used.
        this.getUrlData = new Lazy<(string feedName, string path)>(() => ParseUrl(AhHttpContext.Current.Request.Url.AbsolutePath));
        // Depends on the parsed URL. It looks the feed up by name only, passing no id.
        this.getFeed = new Lazy<Data.Tables.Feeds?>(() => DB.Feeds_GetFeed(null, feedName: this.getUrlData.Value.feedName));
    }

    private Data.Tables.Feeds? Feed => this.getFeed.Value;
    private string Path => this.getUrlData.Value.path;
    /// <summary>
    /// The scope is null when no feed with the parsed name exists.
    /// </summary>
    int? IScopedByFeed.FeedId => Feed?.Feed_Id;

    public static string BuildUrl(string feedName, string? path = null)
    {
        // Each segment is escaped on its own so the slashes stay as separators. For example,
        // ("assets", "/a b/c/") gives "/asset-folder-properties/assets/a%20b/c". A null path
        // leaves a trailing slash.
        return "/asset-folder-properties/" + Uri.EscapeDataString(feedName) + "/" + string.Join("/", (path?.Trim('/') ?? string.Empty).Split('/').Select(s => Uri.EscapeDataString(s)));
    }

    protected override async Task CreateChildControlsAsync()
    {
        // A missing feed and a feed of another type get the same error, and nothing else is
        // rendered.
        if (this.Feed == null || this.Feed.FeedType_Name != "Asset")
        {
            AhControls.Add(
                this.MainContent,
                new Banner("Unknown Asset Directory"),
                new ContentContainer(InfoBox.Error(new P("The asset directory specified in the URL was not found.")))
            );
            return;
        }

        // The title is the last segment of the folder path, which the breadcrumb leaves out.
        this.Title = Privobex.IO.PathEx.GetFileName(this.Path);

        var content = new ContentContainer();

        AhControls.Add(
            this.MainContent,
            new Banner(
                new BannerSection(this.GetBreadcrumb(), new H1(this.Title))
            ),
            content
        );

        using var assetFeed = new AssetFeed(this.Feed);
        if (!assetFeed.Data.Active_Indicator)
        {
            // An inactive feed sends the user to the feed's browse page. By this point the banner
            // has already been added to the page.
            this.Context.Response.Redirect(BrowseAssetsPage.BuildUrl(this.Feed.Feed_Name));
            return;
        }

        // Whether lookup ignores case follows the feed's own setting.
        var itemXml = await DB.Assets_GetItemFromPathAsync(this.Feed.Feed_Id, this.Path, false, assetFeed.CaseInsensitiveMode);

        (var item, var metadata, _, var cacheConfiguration_Xml) = AssetFeed.GetAssetItemFromXml(itemXml);
        if (item == null)
        {
            // This error sits under the banner that has already been rendered.
            content.Controls.Add(InfoBox.Error(new P("The folder specified in the URL was not found.")));
            return;
        }

        // Each link opens as a modal and is checked against this feed. Deleting needs
        // DeleteFeedContent, while adding metadata and moving need ManageAssetContent.
        content.Controls.Add(
            new ActionButtonContainer(
                new MultiButtonLink(
                    new A(EditUserMetadataEntryPage.BuildUrl(this.Feed.Feed_Id, item.AssetItem_Id), "Add Metadata").ToModalLink().ToSecuredLink(ProGetSecuredTask.ManageAssetContent, this.Feed.Feed_Id),
                    new A(MoveAssetPage.BuildUrl(this.Feed.Feed_Id, this.Path), "Move Folder").ToModalLink().ToSecuredLink(ProGetSecuredTask.ManageAssetContent, this.Feed.Feed_Id),
                    new A(DeleteDirectoryPage.BuildUrl(this.Feed.Feed_Id, this.Path), "Delete Folder").ToModalLink().ToSecuredLink(ProGetSecuredTask.DeleteFeedContent, this.Feed.Feed_Id)
                )
            )
        );

        content.Controls.Add(
            new TitledContainer(
                "Folder Properties",
                new StyledTable(
                    new StyledTableRow(
                        "Name",
                        new A(item.AssetItem_Name) { Href = BrowseAssetsPage.BuildUrl(this.Feed.Feed_Name, this.Path) }
                    ),
                    new StyledTableRow(
                        "Cache Header", GetCacheHeaderStyledTableCell()
                    ),
                    new StyledTableRow(
                        "Created",
                        WUtil.FormatUtcDateTime(item.Created_Date, DateTimeFormat.Full)
                    )
                )
            )
        );

        content.Controls.Add(
            new TitledContainer(
                "Additional Metadata",
                GetUserMetadata(item, metadata)
            )
        );

        #region object GetCacheHeaderStyledTableCell()
        
        // Shows the folder's own cache configuration first. If that is absent, it shows the
        // inherited configuration returned with the item, marked as inherited. If neither
        // deserializes, it reports that caching is not configured.
        object GetCacheHeaderStyledTableCell()
        {
            var cell = new StyledTableCell();

            if (Persistence.TryDeserializeFromPersistedObjectXml<CacheConfiguration>(item.CacheConfiguration_XML, out var configuration))
            {
                cell.Controls.Add(configuration.GetDisplayString());
            }
            else
            {
                if (Persistence.TryDeserializeFromPersistedObjectXml<CacheConfiguration>(cacheConfiguration_Xml, out configuration))
                {
                    cell.Controls.Add("Using inherited cache settings. ");
                    cell.Controls.Add(configuration.GetDisplayString());
                }
                else
                {
                    cell.Controls.Add("Caching not configured.");
                }
            }

            cell.Controls.Add(" ");
            // The page reloads when the modal closes, so a new cache setting shows up at once.
            cell.Controls.Add(
                new ModalHyperLink(SetCacheHeaderPage.BuildUrl(this.Feed.Feed_Id, item.AssetItem_Id), "[set]")
                {
                    RefreshOnClose = true
                }
            );

            return cell;
            
        }
        #endregion

    }

    private static object GetUserMetadata(AssetItems_Extended item, IList<Data.Tables.AssetItemMetadata> metadata)
    {
        // An empty list shows a sentence instead of an empty table.
        if (metadata.Count == 0)
        {
            return new P("This item has no additional metadata.");
        }

        // Each row links the key to its edit modal, shows the value, and has a delete button that
        // calls DeleteUserMetadataEntry with the item id and key.
        return new StyledTable(
            metadata.Select(
                m => new StyledTableRow(
                    new StyledTableCell(
                        new ModalHyperLink(EditUserMetadataEntryPage.BuildUrl(item.Feed_Id, item.AssetItem_Id, m.Key_Name), m.Key_Name)
                    ),
                    new StyledTableCell(
                        m.Value_Text
                    ),
                    new ActionButtonContainer(
                        new SmallDeleteActionButton(ActionHandlerDirective.Create<int, string>(DeleteUserMetadataEntry, m.AssetItem_Id, m.Key_Name), "Delete metadata entry?")
                    )
                )
            )
        );
    }

    private Breadcrumb GetBreadcrumb()
    {
        var crumbs = new Breadcrumb()
            .Add("Asset Directories", AssetDirectoriesPage.BuildUrl());

        // The path is split on both kinds of slash, but crumb links are rebuilt with "/".
        var parts = (this.Path ?? string.Empty).Trim('/').Split('\\', '/');
                
        // Only called after the feed has been confirmed non-null.
        crumbs.Add(this.Feed.Feed_Name, BrowseAssetsPage.BuildUrl(this.Feed.Feed_Name));

        // The last segment is skipped because it is the current folder. For example, "a/b/c" adds
        // crumbs for "a" and "a/b", and "c" becomes the heading.
        for (var i = 0; i < parts.Length - 1; i++)
        {
            crumbs.Add(parts[i], BrowseAssetsPage.BuildUrl(this.Feed.Feed_Name, string.Join("/", parts, 0, i + 1)));
        }

        return crumbs;
    }

    [AjaxMethod]
    [ForceManualTaskValidation]
    private static void DeleteUserMetadataEntry(int assetItemId, string keyName)
    {
        // The item is reloaded from its id, so the privilege check uses the item's real feed
        // rather than anything the client sends. If the id is unknown, nothing happens.
        var (item, _, _, _) = AssetFeed.GetAssetItemFromXml(DB.Assets_GetItem(assetItemId));
        if (item != null)
        {
            Security.WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageAssetContent, item.Feed_Id);
            DB.Assets_DeleteUserMetadataEntry(item.AssetItem_Id, keyName);
        }
    }

    /// <summary>
    /// Group 1 captures the feed name up to the next slash, and group 2 captures the rest of the
    /// path.
    /// </summary>
    private static readonly LazyRegex UrlRegex = new("^/asset-folder-properties/(?<1>[^/]+)(?<2>.*)$", RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);
    internal static (string feedName, string path) ParseUrl(string absolutePath)
    {
        var match = UrlRegex.Match(absolutePath);
        // Both parts are unescaped, and the path has its outer slashes trimmed. For example,
        // "/asset-folder-properties/assets/a%20b/c" gives ("assets", "a b/c").
        return (Uri.UnescapeDataString(match.Groups[1].Value), Uri.UnescapeDataString(match.Groups[2].Value ?? string.Empty).Trim('/'));
    }
}
