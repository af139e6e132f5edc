/*
 * Renders one folder of an asset-type feed as a browsable table, reached through URLs of the form
 * /assets/{feed}/{path}/. The constructor takes the feed name and folder path from the regex match
 * and defers the feed lookup until Feed is first read, so IScopedByFeed.FeedId and rendering share
 * one lookup. CreateChildControlsAsync stops early for unknown, non-asset or inactive feeds.
 * Otherwise it builds breadcrumbs and the action menu, confirms the path is a directory, and shows
 * a sortable table whose rows GetRowsAsync builds from a listing fetched once. BuildUrl produces
 * URLs the page's regex accepts and is used for breadcrumbs, subfolder links and the bulk-edit
 * toggle.
 */
using System.Text.RegularExpressions;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.WebApplication.Controls;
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

using Web = Privobex.Web;

[CanonicalRegexUrl]
[SecuredTaskRequired(ProGetSecuredTask.ViewFeed)]
internal sealed partial class BrowseAssetsPage : ProGetSimplePage, IScopedByFeed, IPageFreeRegexHandler
{
    /// <summary>
    /// Wraps the feed lookup so it runs at most once per page instance, on first read of Feed; the
    /// value is null when no feed has the name.
    /// </summary>
    private readonly Lazy<Privobex.ProGet.Data.Tables.Feeds?> getFeed;
    /// <summary>
    /// Feed name and folder path, both already unescaped; the path is never empty and is at least
    /// "/".
    /// </summary>
    private readonly (string feedName, string path) urlData;

    public BrowseAssetsPage(Match match)
    {
        // Group 2 is empty when the URL stops right after the feed name, as in "/assets/docs", and
        // then becomes "/"; for "/assets/docs/a%20b/" the tuple is ("docs", "/a b/").
        this.urlData = (
            Uri.UnescapeDataString(match.Groups[1].Value),
            Uri.UnescapeDataString(AH.CoalesceString(match.Groups[2].Value, "/"))
        );
        // Nothing is queried here; the lookup runs when Feed or IScopedByFeed.FeedId is first
        // read.
        this.getFeed = new(() => DB.Feeds_GetFeed(null, this.urlData.feedName));
    }

    /// <summary>
    /// Set from ?BulkEdit=true, which BuildUrl appends when bulkEdit is passed; it turns on row
    /// selection and the bulk move box.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public bool BulkEdit { get; set; }

    private Privobex.ProGet.Data.Tables.Feeds? Feed => this.getFeed.Value;
    private string Path => this.urlData.path;

    /// <summary>
    /// Null when the feed name matched nothing.
    /// </summary>
    int? IScopedByFeed.FeedId => this.Feed?.Feed_Id;

    /// <summary>
    /// The folder part must be empty, a lone slash, or start and end with a slash, so
    /// "/assets/docs/a" without a trailing slash does not match; group 1 stops at the first slash
    /// after "/assets/".
    /// </summary>
    [GeneratedRegex("^/assets/(?<1>[^/]+)(?<2>/?|/.*/)$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant)]
    public static partial Regex UrlRegex();
    public static IHttpAsyncHandler Create(Match match) => new BrowseAssetsPage(match);

    /// <summary>
    /// Escapes the feed name and each path segment separately, so the slashes between segments stay
    /// literal and the result matches UrlRegex.
    /// </summary>
    public static string BuildUrl(string feedName, string? path = null, bool bulkEdit = false)
    {
        // Example: feed "my feed" and path "/a b/c" trim to "a b/c" and give
        // "/assets/my%20feed/a%20b/c"; a null or empty path gives one empty segment and
        // "/assets/my%20feed/".
        string url = "/assets/" + Uri.EscapeDataString(feedName) + "/" + string.Join("/", (path?.Trim('/') ?? string.Empty).Split('/').Select(s => Uri.EscapeDataString(s)));
        // Adds the trailing slash the regex needs for non-root folders.
        if (!url.EndsWith('/')) url += '/';
        if (bulkEdit) url += "?BulkEdit=true";
        return url;
    }

    protected override async Task CreateChildControlsAsync()
    {
        // A feed of another type gets the same not-found message as a missing one.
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

        Breadcrumb crumb = new()
        {
            { "Asset Directories", AssetDirectoriesPage.BuildUrl() }
        };

        // Empty segments are dropped, so "/" gives no parts and means the feed root.
        var parts = (this.Path ?? string.Empty).Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length > 0)
        {
            crumb.Add(this.Feed.Feed_Name, BuildUrl(this.Feed.Feed_Name));
            // Stops one short of the last segment, which is the current folder and becomes the
            // title; for "/a/b/c/" the links are the feed, "a" and "a/b", and the title is "c".
            for (int i = 0; i < parts.Length - 1; i++)
            {
                crumb.Add(parts[i], BuildUrl(this.Feed.Feed_Name, string.Join("/", parts, 0, i + 1)));
            }

            this.Title = parts.Last();
        }
        else
        {
            this.Title = this.Feed.Feed_Name;
        }

        // Disposed when the method returns, on every return path below.
        using var assetFeed = new AssetFeed(this.Feed);

        var content = new ContentContainer();
        this.MainContent.Add(
            new Banner(
                new BannerSection(
                    crumb,
                    new H1(this.Title)
                )
            ),
            content
        );

        // An inactive directory shows only a warning, with no actions or listing.
        if (!this.Feed.Active_Indicator)
        {
            content.Controls.Add(
                InfoBox.Warning(
                    new P("This asset is directory is inactive."),
                    new ActionButtonContainer(new ButtonLink(
                        ManageFeedPropertiesPage.BuildUrl(this.Feed.Feed_Id), "Manage Asset Directory")
                    )
                    {
                        // The manage button is hidden from users who lack Feed_Manage on this
                        // feed.
                        Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Feed_Manage, this.Feed.Feed_Id)
                    }
                )
            );

            return;
        }

        // Every link targets the current folder path; Manage Directory shows only at the root,
        // Folder Properties only below it, and Rename Directory is hidden for "/".
        content.Controls.Add(
            new ActionButtonContainer(new MultiButtonLink(
                new ModalHyperLink(AddAssetsPage.BuildUrl(this.Feed.Feed_Id, this.Path), "Add/Upload Files")
                    .ToSecuredLink(ProGetSecuredTask.Feed_AddPackage, this.Feed.Feed_Id),
                new A(ManageFeedPropertiesPage.BuildUrl(this.Feed.Feed_Id), "Manage Directory")
                {
                    Visible = parts.Length == 0
                }.ToSecuredLink(ProGetSecuredTask.Feed_Manage, this.Feed.Feed_Id),
                new A(ViewAssetFolderPropertiesPage.BuildUrl(this.Feed.Feed_Name, this.Path), "Folder Properties")
                {
                    Visible = parts.Length > 0
                },
                new ModalHyperLink(SearchAssetsPage.BuildUrl(this.Feed.Feed_Id, this.Path), "Search/Find Files"),
                new ModalHyperLink(CreateDirectoryPage.BuildUrl(this.Feed.Feed_Id, this.Path), "Create Subfolder")
                    .ToSecuredLink(ProGetSecuredTask.Feed_AddPackage, this.Feed.Feed_Id),
                new ModalHyperLink(RenameAssetPage.BuildUrl(this.Feed.Feed_Id, this.Path), "Rename Directory")
                {
                    Visible = this.Path != "/"
                }.ToSecuredLink(ProGetSecuredTask.Feed_DeletePackage, this.Feed.Feed_Id),
                new A(MoveAssetPage.BuildUrl(this.Feed.Feed_Id, this.Path), "Move Folder")
                    .ToModalLink(),
                new A(BuildUrl(this.Feed.Feed_Name, this.Path, true), "Bulk Move Items")
            ))
        );

        // The root is not looked up as an item; any other path must exist and be a directory
        // before it is listed.
        if (!string.IsNullOrEmpty(this.Path) && this.Path != "/")
        {
            var item = await assetFeed.GetItemAsync(this.Path);
            if (item == null)
            {
                content.Controls.Add(
                    InfoBox.Error(
                        new P("The asset directory specified in the URL was not found.")
                    )
                );
                return;
            }

            if(!item.IsDirectory)
            {
                // A path naming a file is redirected to the file view page instead of being
                // listed.
                this.Context.Response.Redirect(ViewAssetPage.BuildUrl(this.Feed.Feed_Name, this.Path));
                return;
            }
        }

        var contents = await assetFeed.ListItemsAsync(this.Path);
        // Used for the "../" row and to decide whether an empty folder still gets a table.
        var parentPath = PathEx.GetDirectoryName(this.Path);
        // Counts at most 1001 items, enough to tell whether the folder exceeds the 1000-row page
        // without counting everything.
        var count = contents.Take(1001).Count();
        // A table appears when the folder has items, or when it has a parent path to link back to
        // even if it is empty.
        if (count > 0 || !string.IsNullOrEmpty(parentPath))
        {
            // Checked once and reused for every row's delete button.
            var showDeleteButton = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Feed_DeletePackage, this.Feed.Feed_Id);
            AhTable table = new(
                new AhTableHeaderRow(
                    new AhTableHeaderCell("Name") { OrderByKey = "Name" },
                    new AhTableHeaderCell("Modified") { OrderByKey = "Modified" },
                    new AhTableHeaderCell("Size") { OrderByKey = "Size" },
                    new AhTableHeaderCell())
            )
            {
                // Paging is turned on only past 1000 items, and 1000 is the only page length
                // offered.
                AllowOrdering = true,
                AllowSelecting = this.BulkEdit,
                AllowPaging = count > 1000,
                PageLength = 1000,
            };

            table.PageLengthOptions.Clear();
            table.PageLengthOptions.Add(1000);

            // Called by the table for each page it renders; it re-sorts the fetched listing on
            // every call and builds rows from it.
            table.GetRowsAsync = (input, cancellationToken) =>
            {
                List<AhTableRow> rows = [];
                // The parent link is prepended on every call, before the skipped and taken rows,
                // so it tops each page.
                if (!string.IsNullOrEmpty(parentPath))
                {
                    rows.Add(
                        new AhTableRow(
                            new AhTableCell(
                                new A(BuildUrl(this.Feed.Feed_Name, parentPath), "../")
                            )
                            {
                                ColumnSpan = 4
                            }
                        )
                        {
                            // Hidden in bulk edit mode, when rows are selectable.
                            Visible = !this.BulkEdit
                        }
                    );
                }

                var query = contents;
                // Directories sort before files in both directions, because true comes first under
                // OrderByDescending; only the secondary key follows the chosen direction. Keys are
                // boxed to object so one selector can return a date, a size or a name, and any
                // other OrderBy value falls back to the name.
                query = input.Descending
                    ? query.OrderByDescending(i => i.IsDirectory).ThenByDescending(i =>
                    {
                        return input.OrderBy switch
                        {
                            "Modified" => (object?)i.Modified,
                            "Size" => i.Size,
                            _ => i.Name
                        };
                    })
                    : query.OrderByDescending(i => i.IsDirectory).ThenBy(i =>
                    {
                        return input.OrderBy switch
                        {
                            "Modified" => (object?)i.Modified,
                            "Size" => i.Size,
                            _ => i.Name
                        };
                    });
                // Skip and Take come from the table's paging and apply only to the sorted items,
                // never to the parent row.
                if (input.Skip != null)
                    query = query.Skip(input.Skip.Value);

                if (input.Take != null)
                    query = query.Take(input.Take.Value);

                // Folders get an edit link to their properties; delete goes to the directory or
                // asset delete page by item kind, using the item's full name.
                rows.AddRange(
                    query.Select(i =>
                        new AhTableRow(
                            GetLink(i),
                            WUtil.FormatUtcDateTime(i.Modified?.UtcDateTime, DateTimeFormat.Full),
                            i.Size == null ? string.Empty : WUtil.FormatSize(i.Size.Value),
                            new ActionButtonContainer(
                                new SmallEditButtonLink
                                {
                                    Href = ViewAssetFolderPropertiesPage.BuildUrl(this.Feed.Feed_Name, PathEx.Combine(this.Path, i.Name)),
                                    Visible = i.IsDirectory
                                },
                                new SmallDeleteButton(i.IsDirectory ? DeleteDirectoryPage.BuildUrl(this.Feed.Feed_Id, i.FullName) : DeleteAssetPage.BuildUrl(this.Feed.Feed_Id, i.FullName))
                                {
                                    Visible = showDeleteButton
                                })
                        )
                        {
                            // Tags the row with the item's numeric id, the same kind of id
                            // BulkMoveAssetPage looks items up by.
                            DataId = i.Id.ToString()
                        }
                    )
                );

                return rows.ToAsyncEnumerable();
            };

            // The over-1000 notice and the bulk move box are always added but shown only through
            // Visible.
            content.Controls.Add(
                new InfoBox(InfoBoxType.Neutral,
                    new H2("Excessive Items in this Folder"),
                    new P("There are over 1000 items in this directory; the results below are paged to prevent browser slowless.")
                )
                {
                    Visible = count > 1000
                },
                new InfoBox(InfoBoxType.Neutral,
                    new P("Bulk Move Mode is currently enabled, which allows you to move multiple asset items by selecting them and clicking the button below."),
                    new ActionButtonContainer(
                        new BulkEditButtonLink(BulkMoveAssetPage.BuildUrl(this.Feed.Feed_Id), "Move selected", table)
                        {
                            Color = Web.Controls.ButtonLinks.ButtonColor.Blue,
                            Solid = true
                        },
                        new ButtonLink(BuildUrl(this.Feed.Feed_Name, this.Path), "Exit bulk edit")
                        {
                            Solid = false,
                            Color = Web.Controls.ButtonLinks.ButtonColor.Gray
                        }
                    )
                )
                {
                    // Requires Feed_UploadPackage, the task BulkMoveAssetPage itself requires, as
                    // well as bulk edit mode.
                    Visible = this.BulkEdit && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Feed_UploadPackage, this.Feed.Feed_Id),
                },
                new Div(table)
                {
                    Class = "border-box"
                }
            );
        }
        else
        {
            // Reached only for an empty folder with no parent path.
            content.Controls.Add(
                new P("The directory is empty.") { Class = "border-box" }
            );
        }
    }

    /// <summary>
    /// Directories link back to this page one level deeper and show a trailing slash; files link to
    /// the asset view page.
    /// </summary>
    private A GetLink(AssetItem i)
    {
        return i.IsDirectory
            ? new A(
                new Span { Classes = { "asset-icon", "dir" } },
                $"{i.Name}/"
            ) { Href = BuildUrl(this.Feed.Feed_Name, PathEx.Combine(this.Path, i.Name)) }
            : new A(
                new Span { Classes = { "asset-icon", "file" } },
                i.Name
            ) { Href = ViewAssetPage.BuildUrl(this.Feed.Feed_Name, PathEx.Combine(this.Path, i.Name)) };
    }
}
