/*
 * Shows the version history of a single file in an asset feed, under tabs that switch between the
 * item's details and this history. The URL is parsed lazily into a feed name and path, as on the
 * folder properties page. The table lists the current version with a direct download from the feed
 * API, then the earlier versions with the most recently deleted first. Each earlier version has a
 * restore modal and a download link. DownloadOldVersionAsync serves that link: it reads the ids
 * from the query string, checks ViewFeed on the item's feed, and streams the stored old content.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.Documentation;
using Privobex.ExecutionEngine.Executer;
using Privobex.IO;
using Privobex.Extensibility.FileSystems;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Assets
{
    /// <summary>
    /// Unlike the folder route, this pattern allows an empty path or a trailing slash after the
    /// feed segment.
    /// </summary>
    [RegexUrl(@"/asset-history", @"/[^/]+/.*$")]
    [SecuredTaskRequired(ProGetSecuredTask.ViewFeed)]
    internal sealed class ViewAssetHistoryPage : ProGetSimplePage, IScopedByFeed
    {
        /// <summary>
        /// Group 1 is the feed segment, and group 2 is the rest of the path, including its leading
        /// slash.
        /// </summary>
        private static readonly LazyRegex UrlRegex = new(@"^/asset-history/(?<1>[^/]+)(?<2>.*)$", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        private readonly Lazy<Privobex.ProGet.Data.Tables.Feeds> getFeed;
        private readonly Lazy<(string feedName, string path)> getUrlData;

        public ViewAssetHistoryPage()
        {
            this.getUrlData = new Lazy<(string, string)>(() => ParseUrl(AhHttpContext.Current.Request.Url.AbsolutePath));
            this.getFeed = new Lazy<Privobex.ProGet.Data.Tables.Feeds>(() =>
            {
                var (feedName, _) = this.getUrlData.Value;
                return DB.Feeds_GetFeed(null, feedName);
            });
        }
        private Privobex.ProGet.Data.Tables.Feeds Feed => this.getFeed.Value;
        private string Path => this.getUrlData.Value.path;

        int? IScopedByFeed.FeedId => this.Feed?.Feed_Id;

        public static string BuildUrl(string feedName, string path = null)
        {
            // For example, ("my feed", "/docs/readme.txt") gives
            // "/asset-history/my%20feed/docs/readme.txt".
            return "/asset-history/" + Uri.EscapeDataString(feedName) + "/" + Uri.EscapeUriString(path?.Trim('/') ?? string.Empty);
        }

        protected override async Task CreateChildControlsAsync()
        {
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

            // For example, "docs/readme.txt" gives the title "readme.txt History".
            this.Title = PathEx.GetFileName(this.Path) + " History";

            // The second tab is marked active because it points back at this page.
            var content = new ContentContainer(
                new SolidTabs(
                    new Tab("Item Details", ViewAssetPage.BuildUrl(this.Feed.Feed_Name, this.Path), false),
                    new Tab("Previous Versions", BuildUrl(this.Feed.Feed_Name, this.Path), true)
                )
            );

            this.MainContent.Add(
                new Banner(
                    new BannerSection(
                        this.GetBreadcrumb(),
                        new H1(this.Title)
                    )
                ),
                content
            );

            using (var fs = new AssetFeed(this.Feed))
            {
                if (!fs.IsActive)
                {
                    Context.Response.Redirect(BrowseAssetsPage.BuildUrl(this.Feed.Feed_Name, null));
                    return;
                }

                var xml = await DB.Assets_GetItemFromPathAsync(
                    feedId: this.Feed.Feed_Id,
                    assetPath: this.Path,
                    isContainerRequest: YNIndicator.False,
                    caseInsensitive: fs.CaseInsensitiveMode
                );

                var (item, _, _, _) = xml.GetAssetItemFromXml();

                if (item == null)
                {
                    content.Controls.Add(
                        InfoBox.Error(
                            new P("The file specified in the URL was not found.")
                        )
                    );
                    return;
                }

                var tblHistory = new StyledTable(
                    new StyledTableHeaderRow(
                        "Version",
                        new StyledTableHeaderCell()
                    )
                );

                content.Controls.Add(
                    new TitledContainer("History", tblHistory)
                );


                // The current version is downloaded through the feed API's content URL for the
                // same path, not through the Ajax handler.
                tblHistory.Rows.Add(
                    new StyledTableRow(
                        item.ModifiedBy_User_Name.FormatFriendlyUserActionTime(item.Modified_Date, dtf: DateTimeFormat.Full) + " (current version)",
                        new ActionButtonContainer(
                            new A($"{fs.RelativeFeedApiUrl}content/" + Uri.EscapeUriString(this.Path), "download")
                        )
                    )
                );

                var history = await DB.Assets_GetItemHistoryAsync(item.AssetItem_Id);

                // Ordering by Deleted_Date puts the versions that were replaced most recently at
                // the top.
                foreach (var v in history.OrderByDescending(i => i.Deleted_Date))
                {
                    tblHistory.Rows.Add(
                        new StyledTableRow(
                            v.ModifiedBy_User_Name.FormatFriendlyUserActionTime(v.Modified_Date, dtf: DateTimeFormat.Full),
                            new ActionButtonContainer(
                                new ModalHyperLink(RestoreOldVersionPage.BuildUrl(item.Feed_Id, item.AssetItem_Id, v.AssetItemOldVersion_Id), "restore"),
                                " | ",
                                new A($"{Ajax.GetUrl(DownloadOldVersionAsync)}?assetItemId={item.AssetItem_Id}&oldVersionId={v.AssetItemOldVersion_Id}", "download")
                            )
                        )
                    );
                }
            }
        }

        private Breadcrumb GetBreadcrumb()
        {
            var breadcrumb = new Breadcrumb();
            breadcrumb.Add("Asset Directories", AssetDirectoriesPage.BuildUrl());

            // For example, "docs/readme.txt" gives ["docs","readme.txt"]. "docs" links to the
            // browse page, and the final segment links to the item's details page. An empty path
            // still adds one crumb with empty text.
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

            breadcrumb.Add(
                path[path.Length - 1],
                ViewAssetPage.BuildUrl(this.Feed.Feed_Name, this.Path)
            );

            return breadcrumb;
        }

        [AjaxMethod, ForceManualTaskValidation]
        private static async Task DownloadOldVersionAsync(AhHttpContext context)
        {
            // A missing or non-numeric parameter makes int.Parse throw before any lookup runs.
            var assetItemId = int.Parse(context.Request.QueryString["assetItemId"]);
            var oldVersionId = int.Parse(context.Request.QueryString["oldVersionId"]);

            var (item, _, _, _) = (await DB.Assets_GetItemAsync(assetItemId)).GetAssetItemFromXml();

            // The privilege check runs before the not-found check, so an unknown item is checked
            // with a null feed id.
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.ViewFeed, item?.Feed_Id);

            if (item == null)
                throw new HttpException(404, "Asset not found.");

            var history = await DB.Assets_GetItemHistoryAsync(assetItemId);
            // The version must belong to the requested item, so an id pair from another item gives
            // a 404.
            var old = history.FirstOrDefault(i => i.AssetItem_Id == assetItemId && i.AssetItemOldVersion_Id == oldVersionId);

            if (old == null)
                throw new HttpException(404, "Asset version not found.");

            // The feed and the opened stream are both disposed after sending. The content type
            // falls back to a mapping from the file name when the item has none stored.
            using (var feed = AssetFeed.GetAssetFeed(item.Feed_Id))
            using (var source = await feed.OpenOldVersionAsync(old, FileAccessHints.SequentialScan))
            {
                await context.Response.TransmitStreamAsync(source, item.AssetItem_Name, item.ContentType_Text ?? MimeMapping.GetMimeMapping(item.AssetItem_Name));
            }
        }

        internal static (string feedName, string path) ParseUrl(string absolutePath)
        {
            var match = UrlRegex.Match(absolutePath);

            // The feed segment and the path are unescaped separately, with the path's outer
            // slashes trimmed, so BuildUrl's output parses back to its inputs.
            return (Uri.UnescapeDataString(match.Groups[1].Value), Uri.UnescapeDataString(match.Groups[2].Value ?? string.Empty).Trim('/'));
        }
    }
}
