/*
 * Renders the history of one file in an asset directory: its current version plus each earlier
 * version, with download and restore links. The feed name and file path come from the request URL,
 * parsed lazily once per page instance, and the feed lookup reuses that parse. Rendering stops
 * with an error when the feed is missing or not an asset feed, and redirects when the feed is
 * inactive. Downloads of old versions go through a separate static Ajax handler, which reloads the
 * item and checks privileges on its own because it has no page instance.
 */
using System.Text.RegularExpressions;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Privobex.Security;

namespace Privobex.ProGet.WebApplication.Pages.Assets;

[RegexUrl("/asset-history", "/[^/]+/.*$")]
[SecuredTaskRequired(ProGetSecuredTask.AdminAssetDirectories)]
internal sealed class ViewAssetHistoryPage : ProGetSimplePage, IScopedByFeed
{
    /// <summary>
    /// Group 1 is the first segment after the prefix, and group 2 is everything after it, including
    /// its leading slash. For example, "/asset-history/docs/a/b.txt" yields "docs" and "/a/b.txt".
    /// </summary>
    private static readonly LazyRegex UrlRegex = new(@"^/asset-history/(?<1>[^/]+)(?<2>.*)$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly Lazy<Data.Tables.Feeds?> getFeed;
    private readonly Lazy<(string FeedName, string? Path)> getUrlData;

    public ViewAssetHistoryPage()
    {
        // The URL is parsed only on first use, and every later read of Feed or Path reuses the
        // cached tuple.
        this.getUrlData = new(() => GetUrlData(AhHttpContext.Current.Request.Url.AbsolutePath));
        this.getFeed = new(() => {
            var (feedName, _) = this.getUrlData.Value;
            return DB.Feeds_GetFeed(null, feedName);
        });
    }
    private Data.Tables.Feeds? Feed => this.getFeed.Value;
    private string? Path => this.getUrlData.Value.Path;
    /// <summary>
    /// This is null when no feed with the parsed name exists.
    /// </summary>
    int? IScopedByFeed.FeedId => this.Feed?.Feed_Id;

    public static string BuildUrl(string feedName, string? path = null)
    {
        // Each path segment is escaped separately, so slashes stay separators. For example, ("my
        // feed", "/a b/c.txt/") gives "/asset-history/my%20feed/a%20b/c.txt". A null path still
        // leaves a trailing "/".
        return "/asset-history/" + Uri.EscapeDataString(feedName) + "/" + string.Join("/", (path?.Trim('/') ?? string.Empty).Split('/').Select(s => Uri.EscapeDataString(s)));
    }

    protected override async Task CreateChildControlsAsync()
    {
        // A feed of another type is treated exactly like a missing one.
        if (this.Feed == null || this.Feed.FeedType_Name != "Asset")
        {
            this.MainContent.Add(
                new Banner("Unknown Asset Directory"),
                new ContentContainer(
                    InfoBox.Error(new P("The asset directory specified in the URL was not found."))
                )
            );
            return;
        }

        this.Title = PathEx.GetFileName(this.Path) + " History";

        var content = new ContentContainer(
            new SolidTabs(
                new Tab("Item Details", ViewAssetPage.BuildUrl(this.Feed.Feed_Name, this.Path), false),
                new Tab("Previous Versions", BuildUrl(this.Feed.Feed_Name, this.Path), true)
            )
        );

        this.MainContent.Add(
            new Banner(
                new BannerSection(
                    this.GetBreadcrumb(this.Feed, this.Path),
                    new H1(this.Title)
                )
            ),
            content
        );

        using var assetFeed = new AssetFeed(this.Feed);
        // For an inactive feed, the page sends the browser to the directory browse page instead of
        // listing any versions.
        if (!assetFeed.Data.Active_Indicator)
        {
            this.Context.Response.Redirect(BrowseAssetsPage.BuildUrl(this.Feed.Feed_Name));
            return;
        }

        // The feed's case-insensitive mode decides how the path is matched against stored items.
        var xml = await DB.Assets_GetItemFromPathAsync(this.Feed.Feed_Id, this.Path, false, assetFeed.CaseInsensitiveMode);
        var (item, _, _, _) = AssetFeed.GetAssetItemFromXml(xml);
        if (item == null)
        {
            content.Controls.Add(InfoBox.Error(new P("The file specified in the URL was not found.")));
            return;
        }

        var tblHistory = new StyledTable(
            new StyledTableHeaderRow("Version", new StyledTableHeaderCell())
        );
        content.Controls.Add(
            new TitledContainer("History", tblHistory)
        );

        // The current version always comes first, and it downloads through the feed's API content
        // URL rather than the Ajax handler.
        tblHistory.Rows.Add(
            new StyledTableRow(
                WUtil.FormatFriendlyUserActionTime(item.ModifiedBy_User_Name, item.Modified_Date, DateTimeFormat.Full) + " (current version)",
                new ActionButtonContainer(
                    new A(assetFeed.RelativeFeedApiUrl + "content/" + Uri.EscapeUriString(this.Path), "download")
                )
            )
        );

        var entries = await DB.Assets_GetItemHistoryAsync(item.AssetItem_Id);
        // Older versions are listed with the most recently replaced one first.
        foreach (var oldVersion in entries.OrderByDescending(i => i.Deleted_Date))
        {
            tblHistory.Rows.Add(
                new StyledTableRow(
                    WUtil.FormatFriendlyUserActionTime(oldVersion.ModifiedBy_User_Name, oldVersion.Modified_Date, DateTimeFormat.Full),
                    new ActionButtonContainer(
                        new ModalHyperLink(RestoreOldVersionPage.BuildUrl(item.Feed_Id, item.AssetItem_Id, oldVersion.AssetItemOldVersion_Id), "restore"),
                        " | ",
                        new A(
                            $"{Ajax.GetUrl(DownloadOldVersionAsync)}?assetItemId={item.AssetItem_Id}&oldVersionId={oldVersion.AssetItemOldVersion_Id}",
                            "download"
                        )
                    )
                )
            );
        }
    }

    private Breadcrumb GetBreadcrumb(Data.Tables.Feeds feed, string? path)
    {
        var b = new Breadcrumb()
            .Add("Asset Directories", AssetDirectoriesPage.BuildUrl())
        ;

        // Both kinds of slash split the path, and parts always has at least one element. For
        // "a/b/c.txt", the crumbs are "a" (browse "a"), "b" (browse "a/b") and "c.txt" (view
        // page).
        var parts = (path ?? string.Empty).Trim('/').Split(['/', '\\']);
        b.Add(feed.Feed_Name, BrowseAssetsPage.BuildUrl(feed.Feed_Name));

        for (int i = 0; i < parts.Length - 1; i++)
        {
            b.Add(parts[i], BrowseAssetsPage.BuildUrl(feed.Feed_Name, string.Join("/", parts, 0, i + 1)));
        }

        // The last segment links to the item's detail page, not to a browse page.
        b.Add(parts[^1], ViewAssetPage.BuildUrl(feed.Feed_Name, path));

        return b;
    }

    [AjaxMethod]
    [ForceManualTaskValidation]
    private static async Task DownloadOldVersionAsync(AhHttpContext context)
    {
        // int.Parse throws when either value is missing or not numeric.
        var assetItemId = int.Parse(context.Request.QueryString["assetItemId"]!);
        var oldVersionId = int.Parse(context.Request.QueryString["oldVersionId"]!);

        var xml = await DB.Assets_GetItemAsync(assetItemId);
        var (item, _, _, _) = AssetFeed.GetAssetItemFromXml(xml);
        // Privileges are checked against the item's feed, which is null when the item lookup
        // failed.
        WebUserContext.ValidatePrivileges(ProGetSecuredTask.AdminAssetDirectories, item?.Feed_Id, null);

        if (item == null)
            throw new HttpException(404, "Asset not found.");

        var entries = await DB.Assets_GetItemHistoryAsync(assetItemId);
        // Both ids must match, so a version id from another item is rejected.
        var entry = entries.FirstOrDefault(i => i.AssetItem_Id == assetItemId && i.AssetItemOldVersion_Id == oldVersionId);
        if (entry == null)
            throw new HttpException(404, "Asset version not found.");

        using var feed = AssetFeed.GetAssetFeed(item.Feed_Id)!;
        using var source = await feed.OpenOldVersionAsync(entry);

        // When the item stores no content type, one is inferred from its file name.
        await context.Response.TransmitStreamAsync(source, item.AssetItem_Name, item.ContentType_Text ?? MimeMapping.GetMimeMapping(item.AssetItem_Name));
    }

    internal static (string FeedName, string? Path) GetUrlData(string absolutePath)
    {
        var match = UrlRegex.Match(absolutePath);
        // For example, "/asset-history/my%20feed/a/b.txt" gives ("my feed", "a/b.txt"). Slashes
        // are trimmed only after unescaping.
        return (Uri.UnescapeDataString(match.Groups[1].Value), Uri.UnescapeDataString(match.Groups[2].Value ?? string.Empty).Trim('/'));
    }
}
