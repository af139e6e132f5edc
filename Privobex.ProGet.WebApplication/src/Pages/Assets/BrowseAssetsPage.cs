/*
 * Serves the browse view of an asset directory at /assets/{feed}/{path}/, where UrlRegex splits
 * the request path and the constructor unescapes both parts. The feed is looked up by name only
 * when first needed. CreateChildControlsAsync rejects missing or non-asset feeds and stops at
 * inactive ones, redirects file paths to the file view, and otherwise lists the folder in a
 * sortable table. The query-string flag BulkEdit switches that table into row selection and shows
 * the bulk-move controls. BuildUrl is the single way links back into this page are formed,
 * including breadcrumbs, parent links and subfolder links.
 */
using System.Text.RegularExpressions;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Controls._ToPrivobexLib;
using Privobex.ProGet.WebApplication.Pages.Feeds.Manage;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Assets;

[CanonicalRegexUrl]
[SecuredTaskRequired(ProGetSecuredTask.ViewFeed)]
internal sealed partial class BrowseAssetsPage : ProGetSimplePage, IScopedByFeed, IPageFreeRegexHandler, IHttpAsyncHandler
{
    /// <summary>
    /// Deferred lookup, so the database is queried once and only when Feed is first read, whether
    /// by the page or by IScopedByFeed.FeedId.
    /// </summary>
    private readonly Lazy<Privobex.ProGet.Data.Tables.Feeds> getFeed;
    /// <summary>
    /// Both parts are already unescaped; path is "/" when the URL names only the feed, and
    /// otherwise starts and ends with "/".
    /// </summary>
    private readonly (string feedName, string path) urlData;

    public BrowseAssetsPage(System.Text.RegularExpressions.Match match)
    {
        // Example: "/assets/my%20files/a/b/" gives feedName "my files" and path "/a/b/";
        // "/assets/files" has an empty group 2, which becomes "/".
        this.urlData = (Uri.UnescapeDataString(match.Groups[1].Value), Uri.UnescapeDataString(AH.CoalesceString(match.Groups[2].Value, "/")));
        this.getFeed = new Lazy<Privobex.ProGet.Data.Tables.Feeds>(() => DB.Feeds_GetFeed(null, this.urlData.feedName));
    }

    [QueryStringArgument(IsOptional = true)]
    public bool BulkEdit { get; set; }

    private Privobex.ProGet.Data.Tables.Feeds? Feed => this.getFeed.Value;
    private string? Path => this.urlData.path;

    /// <summary>
    /// Null when no feed has that name, and reading it triggers the lazy lookup.
    /// </summary>
    int? IScopedByFeed.FeedId => this.Feed?.Feed_Id;

    /// <summary>
    /// Group 2 is either empty, "/", or text that both starts and ends with "/", so a folder URL
    /// without its trailing slash does not match.
    /// </summary>
    [GeneratedRegex(@"^/assets/(?<1>[^/]+)(?<2>/?|/.*/)$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant)]
    public static partial System.Text.RegularExpressions.Regex UrlRegex();

    public static IHttpAsyncHandler Create(System.Text.RegularExpressions.Match match) => new BrowseAssetsPage(match);

    public static string BuildUrl(string feedName, string? path = null, bool bulkEdit = false)
    {
        // Each segment is escaped separately so the slashes between them stay literal. Example:
        // ("files", "/a b/c/") trims to "a b/c" and gives "/assets/files/a%20b/c", and a null path
        // gives "/assets/files/".
        var url = "/assets/" + Uri.EscapeDataString(feedName) + "/" + string.Join("/", (path?.Trim('/') ?? string.Empty).Split('/').Select(s => Uri.EscapeDataString(s)));

        // Ensures the trailing slash that UrlRegex needs in order to match the URL again.
        if (!url.EndsWith("/"))
            url += "/";

        if (bulkEdit)
            url += "?BulkEdit=true";

        return url;
    }

    protected override async Task CreateChildControlsAsync()
    {
        // Feeds of other types share the same name lookup, so they are reported as unknown here
        // rather than browsed.
        if (this.Feed == null || this.Feed.FeedType_Name != "Asset")
        {
            this.MainContent.Add(new Banner("Unknown Asset Directory"), new ContentContainer(InfoBox.Error(new P("The asset directory specified in the URL was not found."))));
            return;
        }

        var breadcrumb = new Breadcrumb();
        breadcrumb.Add("Asset Directories", AssetDirectoriesPage.BuildUrl());

        // Example: "/a/b/c/" gives ["a","b","c"]; the root "/" gives an empty array.
        var pathSegments = (this.Path ?? string.Empty).Trim('/').Split(['/'], StringSplitOptions.RemoveEmptyEntries);

        if (pathSegments.Length > 0)
        {
            breadcrumb.Add(this.Feed.Feed_Name, BuildUrl(this.Feed.Feed_Name));
            // Stops one before the last segment, because the last one becomes the H1 title instead
            // of a link. For ["a","b","c"] the links are a → "a" and b → "a/b".
            for (int i = 0; i < pathSegments.Length - 1; i++)
                breadcrumb.Add(pathSegments[i], BuildUrl(this.Feed.Feed_Name, string.Join("/", pathSegments, 0, i + 1)));

            this.Title = pathSegments.Last();
        }
        else
        {
            this.Title = this.Feed.Feed_Name;
        }

        using var ctxman = new AssetFeed(this.Feed);
        AssetItem? item;

        var outerLayout = new ContentContainer();
        this.MainContent.Add(
            new Banner(
                new BannerSection(
                    breadcrumb,
                    new H1(this.Title)
                )
            ),
            outerLayout
        );

        // Inactive directories show only this warning and end before any buttons or listing are
        // built.
        if (this.Feed.Active_Indicator == false)
        {
            outerLayout.Add(
                InfoBox.Warning(
                    new P("This asset is directory is inactive."),
                    new ActionButtonContainer(
                        new ButtonLink(ManageFeedPropertiesPage.BuildUrl(this.Feed.Feed_Id), "Manage Asset Directory")
                        {
                            Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageFeeds, this.Feed.Feed_Id)
                        }
                    )
                )
            );

            return;
        }

        // Manage Directory is shown only at the root and Folder Properties only in a subfolder.
        // Rename is hidden only when Path is exactly "/".
        outerLayout.Add(
            new ActionButtonContainer(
                new MultiButtonLink(
                    new ModalHyperLink(AddAssetsPage.BuildUrl(this.Feed.Feed_Id, this.Path), "Add/Upload Files").ToSecuredLink(ProGetSecuredTask.Deploy, this.Feed.Feed_Id),
                    new A(ManageFeedPropertiesPage.BuildUrl(this.Feed.Feed_Id), "Manage Directory") { Visible = pathSegments.Length == 0 }.ToSecuredLink(ProGetSecuredTask.ManageFeeds, this.Feed.Feed_Id),
                    new A(ViewAssetFolderPropertiesPage.BuildUrl(this.Feed.Feed_Name, this.Path), "Folder Properties") { Visible = pathSegments.Length > 0 },
                    new ModalHyperLink(SearchAssetsPage.BuildUrl(this.Feed.Feed_Id, this.Path), "Search/Find Files"),
                    new ModalHyperLink(CreateDirectoryPage.BuildUrl(this.Feed.Feed_Id, this.Path), "Create Subfolder").ToSecuredLink(ProGetSecuredTask.Deploy, this.Feed.Feed_Id),
                    new ModalHyperLink(RenameAssetPage.BuildUrl(this.Feed.Feed_Id, this.Path) , "Rename Directory") { Visible = this.Path != "/"}.ToSecuredLink(ProGetSecuredTask.Delete, this.Feed.Feed_Id),
                    new A(MoveAssetPage.BuildUrl(this.Feed.Feed_Id, this.Path), "Move Folder").ToModalLink(),
                    new A(BuildUrl(this.Feed.Feed_Name, this.Path, bulkEdit: true), "Bulk Move Items")
                )
            )
        );

        // The root is not looked up as an item. Any other path must exist, and a file path is sent
        // to the single-file view instead of being listed.
        if (!string.IsNullOrEmpty(this.Path) && this.Path != "/")
        {
            item = await ctxman.GetItemAsync(this.Path);
            if (item == null)
            {
                outerLayout.Add(InfoBox.Error(new P("The asset directory specified in the URL was not found.")));
                return;
            }

            if (!item.IsDirectory)
            {
                this.Context.Response.Redirect(ViewAssetPage.BuildUrl(this.Feed.Feed_Name, this.Path));
                return;
            }
        }

        // Item text is not requested, since the table shows only name, date and size.
        var contents = await ctxman.ListItemsAsync(this.Path, includeText: false);
        var parentPath = PathEx.GetDirectoryName(this.Path);

        // An empty listing ends with this message only when there is no parent path. Otherwise the
        // table is still built so its "../" row can lead back up.
        if (contents.Count() == 0 && string.IsNullOrEmpty(parentPath))
        {
            outerLayout.Add(new P("The directory is empty."));
            return;
        }

        // Checked once here rather than once per row inside GetRows.
        var showDeleteButton = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Delete, this.Feed.Feed_Id);

        var table = new AhTable(
            new AhTableHeaderRow(
                new AhTableHeaderCell("Name") { OrderByKey = "Name" },
                new AhTableHeaderCell("Modified") { OrderByKey = "Modified" },
                new AhTableHeaderCell("Size") { OrderByKey = "Size" },
                new AhTableHeaderCell()
            )
        )
        {
            // Row selection is turned on only by the BulkEdit query argument.
            AllowOrdering = true,
            AllowSelecting = this.BulkEdit
        };

        table.GetRows = input =>
        {
            var list = new List<AhTableRow>();
            if (!string.IsNullOrEmpty(parentPath))
            {
                list.Add(
                    new AhTableRow(
                        new AhTableCell(
                            new A(BuildUrl(this.Feed.Feed_Name, parentPath), "../")
                        )
                        {
                            ColumnSpan = 4
                        }
                    )
                    {
                        // Hidden in bulk edit so that only real items are offered for selection.
                        Visible = !this.BulkEdit
                    }
                );
            }

            // Directories always come first, because OrderByDescending on a bool places true
            // before false. The chosen column is then the secondary key; sortDirection true means
            // descending, and any unknown sortName falls back to Name.
            var query = input.sortDirection
                ? contents
                    .OrderByDescending(i => i.IsDirectory)
                    .ThenByDescending((AssetItem i) =>
                    {
                        // The key is boxed to object so one lambda can return a date, a size or a
                        // name.
                        if (input.sortName == nameof(AssetItem.Modified))
                            return (object?)i.Modified;
                        else if (input.sortName == nameof(AssetItem.Size))
                            return (object?)i.Size;
                        else
                            return (object?)i.Name;
                    })
                    .ToList()

                : contents
                    .OrderByDescending(i => i.IsDirectory)
                    .ThenBy((AssetItem i) =>
                    {
                        if (input.sortName == nameof(AssetItem.Modified))
                            return (object?)i.Modified;
                        else if (input.sortName == nameof(AssetItem.Size))
                            return (object?)i.Size;
                        else
                            return (object?)i.Name;
                    })
                    .ToList();

            // A null Size gives an empty cell. The edit link is shown only for directories, and
            // the delete link goes to DeleteDirectoryPage or DeleteAssetPage depending on
            // IsDirectory.
            list.AddRange(query.Select(i =>
                new AhTableRow(
                    this.GetLink(i),
                    WUtil.FormatUtcDateTime(i.Modified?.UtcDateTime, DateTimeFormat.Full),
                    i.Size == null ? string.Empty : WUtil.FormatSize(i.Size.Value),
                    new ActionButtonContainer(
                        new SmallEditButtonLink()
                        {
                            Href = ViewAssetFolderPropertiesPage.BuildUrl(this.Feed.Feed_Name, PathEx.Combine(this.Path, i.Name)),
                            Visible = i.IsDirectory
                        },
                        new SmallDeleteButton(
                            i.IsDirectory ? DeleteDirectoryPage.BuildUrl(this.Feed.Feed_Id, i.FullName) : DeleteAssetPage.BuildUrl(this.Feed.Feed_Id, i.FullName)
                        )
                        {
                            Visible = showDeleteButton
                        }
                    )
                )
                {
                    // Each row is identified by the item's Id, which is what row selection in bulk
                    // edit refers to.
                    DataId = i.Id.ToString()
                }
            ));

            return Task.FromResult(list.AsEnumerable());
        };

        // The bulk-move box is added on every request but is visible only in bulk edit and only
        // for users allowed BulkManage. The Bulk Move Items link above is not gated this way.
        outerLayout.Add(
            new InfoBox(
                InfoBoxType.Info,
                new P("Bulk Move Mode is currently enabled, which allows you to move multiple asset items by selecting them and clicking the button below."),
                new ActionButtonContainer(

                    new BulkEditButtonLink(
                        BulkMoveAssetPage.BuildUrl(this.Feed.Feed_Id),
                        "Move selected",
                        table
                    )
                    {
                        Color = ButtonColor.Primary,
                        Solid = true
                    },
                    new ButtonLink(BuildUrl(this.Feed.Feed_Name, this.Path, bulkEdit: false), "Exit bulk edit")
                    {
                        Solid = false,
                        Color = ButtonColor.Secondary
                    }
                )
            )
            {
                Visible = this.BulkEdit && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.BulkManage, this.Feed.Feed_Id),
            }
        );

        outerLayout.Add(table);
    }

    /// <summary>
    /// Directory links stay on this page one level deeper, with a trailing "/" added to the shown
    /// name; file links go to ViewAssetPage.
    /// </summary>
    private A GetLink(AssetItem i)
    {
        if (i.IsDirectory)
        {
            return new A(
                new Span { Classes = { "asset-icon", "dir" }},
                i.Name + "/"
            )
            {
                // The null-forgiving Feed is only reached from the table built after
                // CreateChildControlsAsync has already returned for a null feed.
                Href = BuildUrl(this.Feed!.Feed_Name, PathEx.Combine(this.Path, i.Name))
            };
        }
        else
        {
            return new A(
                new Span { Classes = { "asset-icon", "file" }},
                i.Name
            )
            {
                Href = ViewAssetPage.BuildUrl(this.Feed!.Feed_Name, PathEx.Combine(this.Path, i.Name))
            };
        }
    }
}
