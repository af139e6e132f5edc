/*
 * Renders the properties page for one folder in an asset feed. The request path is parsed lazily
 * into a feed name and folder path, and the feed is looked up by that name. The page then checks
 * the feed type and whether the asset feed is active, and loads the folder item by path. For the
 * folder it builds action links, a property table with the effective cache header, and a metadata
 * table. DeleteUserMetadataEntry is the Ajax target of each metadata row's delete button and
 * checks privileges itself against the item's feed.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.ExecutionEngine.Executer;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Controls._ToPrivobexLib;
using Privobex.ProGet.WebApplication.Controls.Feeds;
using Privobex.ProGet.WebApplication.Controls.NuGet;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Assets
{
    /// <summary>
    /// The sub-route needs a feed segment, a slash, and a final character that is not '/'.
    /// </summary>
    [RegexUrl(@"/asset-folder-properties", @"/[^/]+/.*[^/]$")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
    internal sealed class ViewAssetFolderPropertiesPage : ProGetSimplePage, IScopedByFeed
    {
        /// <summary>
        /// Group 1 is the feed segment without slashes, and group 2 is everything after it,
        /// including the leading slash. For example, "/asset-folder-properties/my%20feed/a/b" gives
        /// "my%20feed" and "/a/b".
        /// </summary>
        private static readonly LazyRegex UrlRegex = new(@"^/asset-folder-properties/(?<1>[^/]+)(?<2>.*)$",  RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// Both values are computed once per page instance on first access, and getFeed reads
        /// getUrlData.
        /// </summary>
        private readonly Lazy<Privobex.ProGet.Data.Tables.Feeds> getFeed;
        private readonly Lazy<(string feedName, string path)> getUrlData;

        public ViewAssetFolderPropertiesPage()
        {
            // The current request's path is read when Feed or Path is first used, not when the
            // page is constructed.
            this.getUrlData = new Lazy<(string, string)>(() => ParseUrl(AhHttpContext.Current.Request.Url.AbsolutePath));
            this.getFeed = new Lazy<Privobex.ProGet.Data.Tables.Feeds>(() =>
            {
                var (feedName, _) = this.getUrlData.Value;
                // The result may be null when no feed has this name, and CreateChildControlsAsync
                // checks for that.
                return DB.Feeds_GetFeed(null, feedName);
            });
        }

        private Privobex.ProGet.Data.Tables.Feeds Feed => this.getFeed.Value;
        private string Path => this.getUrlData.Value.path;

        /// <summary>
        /// This is null when the URL names no known feed.
        /// </summary>
        int? IScopedByFeed.FeedId => this.Feed?.Feed_Id;

        public static string BuildUrl(string feedName, string path = null)
        {
            // The feed name is escaped as a single data segment, so any '/' in it is encoded. The
            // path is trimmed of outer slashes and escaped with '/' kept. For example, ("my feed",
            // "/docs/x/") gives "/asset-folder-properties/my%20feed/docs/x".
            return "/asset-folder-properties/" + Uri.EscapeDataString(feedName) + "/" + Uri.EscapeUriString(path?.Trim('/') ?? string.Empty);
        }

        protected override async Task CreateChildControlsAsync()
        {
            // The same error banner covers both a missing feed and a feed of another type.
            if (this.Feed == null || this.Feed.FeedType_Name != "Asset")
            {
                this.MainContent.Add(
                    new Banner("Unknown Asset Directory"),
                    new ContentContainer(
                        InfoBox.Error(
                            new P("The asset directory specified in the URL was not found.")
                        )
                    )
                );

                return;
            }

            this.Title = PathEx.GetFileName(this.Path);

            var content = new ContentContainer();

            this.MainContent.Add(
                new Banner(
                    new BannerSection(
                        this.GetBreadcrumb(),
                        new H1(this.Title)
                    )
                ),
                content
            );

            // Disposing the AssetFeed at the end of the block limits it to this render, and an
            // inactive feed sends the user to the browse page.
            using (var fs = new AssetFeed(this.Feed))
            {
                if (!fs.IsActive)
                {
                    Context.Response.Redirect(BrowseAssetsPage.BuildUrl(this.Feed.Feed_Name, null));
                    return;
                }

                // The lookup follows the feed's case-sensitivity mode, so a path typed with
                // different casing may still resolve.
                var xml = await DB.Assets_GetItemFromPathAsync(
                    feedId: this.Feed.Feed_Id,
                    assetPath: this.Path,
                    isContainerRequest: YNIndicator.False,
                    caseInsensitive: fs.CaseInsensitiveMode
                );

                // The fourth element holds the cache configuration XML that is used when the item
                // has none of its own.
                var (item, metadata, _, cacheConfiguration_Xml) = xml.GetAssetItemFromXml();

                if (item == null)
                {
                    content.Controls.Add(
                        InfoBox.Error(
                            new P("The folder specified in the URL was not found.")
                        )
                    );
                    return;
                }

                // Each link opens as a modal and is secured against this feed. Deleting requires
                // DeleteFeedAssets, while adding metadata and moving require
                // ManageFeedAssetContent.
                content.Controls.Add(
                    new ActionButtonContainer(
                        new MultiButtonLink(
                            new A(EditUserMetadataEntryPage.BuildUrl(this.Feed.Feed_Id, item.AssetItem_Id), "Add Metadata").ToModalLink()
                            .ToSecuredLink(ProGetSecuredTask.ManageFeedAssetContent, this.Feed.Feed_Id),
                            new A(MoveAssetPage.BuildUrl(this.Feed.Feed_Id, this.Path), "Move Folder").ToModalLink()
                            .ToSecuredLink(ProGetSecuredTask.ManageFeedAssetContent, this.Feed.Feed_Id),
                            new A(DeleteDirectoryPage.BuildUrl(this.Feed.Feed_Id, this.Path), "Delete Folder").ToModalLink()
                            .ToSecuredLink(ProGetSecuredTask.DeleteFeedAssets, this.Feed.Feed_Id)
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
                                "Cache Header",
                                GetCacheHeaderMarkup()
                            ),
                            new StyledTableRow(
                                "Created",
                                item.Created_Date.FormatUtcDateTime(DateTimeFormat.Full)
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

                // This local function captures item and the fourth tuple element. The item's own
                // cache configuration wins, the fourth element is the fallback, and otherwise
                // "Caching not configured." is shown. In every case a "[set]" link follows that
                // reloads the page when the modal closes.
                object GetCacheHeaderMarkup()
                {
                    var cell = new StyledTableCell();

                    if (Persistence.TryDeserializeFromPersistedObjectXml<CacheConfiguration>(item.CacheConfiguration_XML, out var header))
                    {
                        cell.Controls.Add(header.GetDisplayString());
                    }
                    else if (Persistence.TryDeserializeFromPersistedObjectXml<CacheConfiguration>(cacheConfiguration_Xml, out var inheritedHeader))
                    {
                        cell.Controls.Add("Using inherited cache settings. ");
                        cell.Controls.Add(inheritedHeader.GetDisplayString());
                    }
                    else
                    {
                        cell.Controls.Add("Caching not configured.");
                    }

                    cell.Controls.Add(" ");
                    cell.Controls.Add(new ModalHyperLink(SetCacheHeaderPage.BuildUrl(this.Feed.Feed_Id, item.AssetItem_Id), "[set]")
                    {
                        RefreshOnClose = true
                    });

                    return cell;
                }
            }
        }

        /// <summary>
        /// When the list is empty a paragraph is returned. Otherwise each entry becomes a row with
        /// a key link to the edit page, the value text, and a delete button that posts the item id
        /// and key to DeleteUserMetadataEntry.
        /// </summary>
        private static object GetUserMetadata(AssetItems_Extended item, System.Collections.Generic.IList<AssetItemMetadata> metadata)
        {
            if (metadata.Count == 0)
                return new P("This item has no additional metadata.");

            return new StyledTable(
                from m in metadata
                select new StyledTableRow(
                    new StyledTableCell(
                        new ModalHyperLink(EditUserMetadataEntryPage.BuildUrl(item.Feed_Id, item.AssetItem_Id, m.Key_Name), m.Key_Name)
                    ),
                    new StyledTableCell(m.Value_Text),
                    new ActionButtonContainer(
                        new SmallDeleteActionButton(
                            ActionHandlerDirective.Create(DeleteUserMetadataEntry, m.AssetItem_Id, m.Key_Name),
                            "Delete metadata entry?"
                        )
                    )
                )
            );
        }

        private Breadcrumb GetBreadcrumb()
        {
            var breadcrumb = new Breadcrumb();
            breadcrumb.Add("Asset Directories", AssetDirectoriesPage.BuildUrl());

            // Both '\' and '/' count as separators. For example, "docs/img/logos" gives
            // ["docs","img","logos"]. The loop links "docs" and "docs/img", and it leaves out the
            // last segment, which is already the H1 title. An empty path gives [""], so the loop
            // adds nothing.
            var path = (this.Path ?? string.Empty).Trim('/').Split(new char[] { '\\', '/' });

            breadcrumb.Add(
                this.Feed.Feed_Name,
                BrowseAssetsPage.BuildUrl(this.Feed.Feed_Name)
            );

            for (int i = 0; i < path.Length - 1; i++)
            {
                breadcrumb.Add(
                    path[i],
                    BrowseAssetsPage.BuildUrl(this.Feed.Feed_Name, string.Join("/", path, 0, i + 1))
                );
            }

            return breadcrumb;
        }

        /// <summary>
        /// The privilege check is made by hand, after the feed is found from the item. An unknown
        /// item id makes the call a silent no-op.
        /// </summary>
        [AjaxMethod, ForceManualTaskValidation]
        private static void DeleteUserMetadataEntry(int assetItemId, string keyName)
        {
            var (item, _, _, _) = DB.Assets_GetItem(assetItemId).GetAssetItemFromXml();

            if (item != null)
            {
                WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageFeedAssetContent, item.Feed_Id);

                DB.Assets_DeleteUserMetadataEntry(item.AssetItem_Id, keyName);
            }
        }

        internal static (string feedName, string path) ParseUrl(string absolutePath)
        {
            var match = UrlRegex.Match(absolutePath);

            // The feed segment and the path are unescaped separately, and the path is trimmed of
            // slashes. For example, "/asset-folder-properties/my%20feed/a%20b/c" gives ("my feed",
            // "a b/c").
            return (Uri.UnescapeDataString(match.Groups[1].Value), Uri.UnescapeDataString(match.Groups[2].Value ?? string.Empty).Trim('/'));
        }
    }
}
