/*
 * Renders the detail page for one file in an asset directory, addressed as /assets/{feed}/{path}.
 * The constructor unescapes the feed name and path from the URL match and puts off the feed lookup
 * behind a Lazy, so every member shares one database read. CreateChildControlsAsync checks that
 * the feed is an asset feed, then builds tabs, action links and a breadcrumb. It then loads the
 * item and either redirects or adds sections for properties, hashes, metadata, usage instructions
 * and a content preview. Delete buttons on metadata rows call the static DeleteUserMetadataEntry
 * AJAX method, which checks privileges itself against the item's own feed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.Data;
using Privobex.Extensibility;
using Privobex.Extensibility.FileSystems;
using Privobex.IO;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.Web;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;

namespace Privobex.ProGet.WebApplication.Pages.Assets;

[CanonicalRegexUrl(@"^/assets/(?<1>[^/]+)/(?<2>.*[^/]*)$")]
[SecuredTaskRequired(ProGetSecuredTask.ViewFeed)]
internal sealed partial class ViewAssetPage : ProGetSimplePage, IScopedByFeed, IPageFreeRegexHandler
{
    /// <summary>
    /// Resolved at most once, on first access, and is null when no feed has the name given in the
    /// URL.
    /// </summary>
    private readonly Lazy<Privobex.ProGet.Data.Tables.Feeds?> getFeed;
    private readonly (string Feed, string Path) urlData;

    public ViewAssetPage(Match match)
    {
        // Group 1 is the feed name and group 2 the path; both are unescaped, and the path has its
        // outer slashes trimmed, so "/a/b/" and "a/b" are compared as "a/b".
        this.urlData = (Uri.UnescapeDataString(match.Groups[1].Value), Uri.UnescapeDataString(match.Groups[2].Value ?? "").Trim('/'));

        this.getFeed = new(() =>
        {
            string feedName = urlData.Feed;
            return DB.Feeds_GetFeed(null, feedName);
        });
    }

    private Privobex.ProGet.Data.Tables.Feeds? Feed => this.getFeed.Value;
    private string Path => this.urlData.Path;
    /// <summary>
    /// Null when the feed was not found, so no feed scope applies.
    /// </summary>
    int? IScopedByFeed.FeedId => this.Feed?.Feed_Id;

    [GeneratedRegex(@"^/assets/(?<1>[^/]+)/(?<2>.*[^/]*)$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant)]
    public static partial Regex UrlRegex();
    /// <summary>
    /// Each path segment is escaped on its own so its slashes stay separators: BuildUrl("my feed",
    /// "/a b/c/") gives "/assets/my%20feed/a%20b/c". A null path gives a trailing "/".
    /// </summary>
    public static string BuildUrl(string feedName, string? path = null) => "/assets/" + Uri.EscapeDataString(feedName) + "/" + string.Join("/", (path?.Trim('/') ?? "").Split('/').Select(s => Uri.EscapeDataString(s)));
    public static IHttpAsyncHandler Create(Match match) => new ViewAssetPage(match);

    protected override async Task CreateChildControlsAsync()
    {
        // Covers both a missing feed and a feed of another type; either way only an error is
        // shown.
        if (this.Feed is not { FeedType_Name: "Asset" })
        {
            this.MainContent.Add(
                new Banner("Unknown Asset Directory"),
                new ContentContainer(
                    InfoBox.Error(new P("The asset directory specified in the URL was not found."))
                )
            );
            return;
        }

        // Disposed when this method returns; the local GetContentMarkupAsync uses it, which works
        // because it is awaited before then.
        using var assetFeed = new AssetFeed(this.Feed);

        string pathUri = assetFeed.ProGetBaseUrl + "content/" + Uri.EscapeUriString(this.Path.Trim('/'));

        // The title is the last path segment, which is the file name.
        this.Title = PathEx.GetFileName(this.Path);

        var content = new ContentContainer(
            new TabsAndButtonContainer(
                new SolidTabs(
                    new Tab("Item Details", BuildUrl(this.Feed.Feed_Name, this.Path), selected: true),
                    new Tab("Previous Versions", ViewAssetHistoryPage.BuildUrl(this.Feed.Feed_Name, this.Path), selected: false)
                    {
                        Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ViewFileHistory, this.Feed.Feed_Id)
                    }
                ),
                new ActionButtonContainer(
                    new MultiButtonLink(
                        new A(pathUri, "Download File"),
                        new A(DeleteAssetPage.BuildUrl(this.Feed.Feed_Id, this.Path), "Delete File").ToSecuredLink(ProGetSecuredTask.ManageFiles, this.Feed.Feed_Id).ToModalLink(),
                        new ModalHyperLink(RenameAssetPage.BuildUrl(this.Feed.Feed_Id, this.Path), "Rename File").ToSecuredLink(ProGetSecuredTask.ManageFiles, this.Feed.Feed_Id),
                        new A(MoveAssetPage.BuildUrl(this.Feed.Feed_Id, this.Path), "Move File").ToModalLink().ToSecuredLink(ProGetSecuredTask.OverwriteFilesSameVersion, this.Feed.Feed_Id)
                    )
                )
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

        // Inactive feeds send the user to the browse page before any item lookup.
        if (!assetFeed.Data.Active_Indicator)
        {
            this.Context.Response.Redirect(BrowseAssetsPage.BuildUrl(this.Feed.Feed_Name!));
            return;
        }

        // The case-insensitive flag is passed on, so the stored path may differ from the URL path;
        // that difference is handled below.
        var itemXml = await DB.Assets_GetItemFromPathAsync(this.Feed.Feed_Id, this.Path, false, assetFeed.CaseInsensitiveMode);
        (var item, var userMetadata, var actualPath, var cacheConfiguration_Xml) = AssetFeed.GetAssetItemFromXml(itemXml);

        if (item == null)
        {
            content.Controls.Add(
                InfoBox.Error(new P("The file specified in the URL was not found."))
            );
            return;
        }

        // A directory path is sent to the browse view of that directory.
        if (item.Directory_Indicator)
        {
            this.Context.Response.Redirect(BrowseAssetsPage.BuildUrl(this.Feed.Feed_Name!, actualPath));
            return;
        }

        // The stored path wins: when it differs from the requested one, the user is redirected to
        // the canonical URL, so the page is only built for that exact path.
        if (actualPath != this.Path)
        {
            this.Context.Response.Redirect(BuildUrl(this.Feed.Feed_Name!, actualPath));
            return;
        }

        content.Controls.Add(
            new TwoColumnContainer(
                lhs: new TitledContainer(
                    "File Properties",
                    new StyledTable(
                        new StyledTableRow("Name", item.AssetItem_Name),
                        new StyledTableRow(
                            "Type",
                            new StyledTableCell(
                                item.ContentType_Text ?? MimeMapping.GetMimeMapping(item.AssetItem_Name),
                                " ",
                                new ModalHyperLink(SetContentTypePage.BuildUrl(this.Feed.Feed_Id, item.AssetItem_Id), "[set]")
                                {
                                    Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.OverwriteFilesSameVersion, this.Feed.Feed_Id)
                                }
                            )
                        ),
                        new StyledTableRow(
                            "Cache Header",
                            GetCacheControlMarkup(item, cacheConfiguration_Xml)
                        ),
                        new StyledTableRow("Size", WUtil.FormatCount(item.AssetItem_Size ?? 0) + " bytes"),
                        new StyledTableRow("Created", WUtil.FormatUtcDateTime(item.Created_Date, DateTimeFormat.Full)),
                        new StyledTableRow("Modified", WUtil.FormatUtcDateTime(item.Modified_Date, DateTimeFormat.Full)),
                        new StyledTableRow("Download Count", WUtil.FormatCount(item.Download_Count))
                    )
                ),
                rhs: new TitledContainer(
                    "File Hashes",
                    new StyledTable(
                        new StyledTableRow("MD5", FormatHash(item.MD5Hash_Bytes)),
                        new StyledTableRow("SHA1", FormatHash(item.SHA1Hash_Bytes)),
                        new StyledTableRow("SHA256", FormatHash(item.SHA256Hash_Bytes)),
                        new StyledTableRow("SHA512", FormatHash(item.SHA512Hash_Bytes))
                    )
                )
            )
        );
        content.Controls.Add(
            new TitledContainer(
                new TitledContainerHeading(
                    "Additional Metadata",
                    new A(EditUserMetadataEntryPage.BuildUrl(this.Feed.Feed_Id, item.AssetItem_Id, null), "add")
                        .ToModalLink()
                        .ToSecuredLink(ProGetSecuredTask.OverwriteFilesSameVersion, this.Feed.Feed_Id)
                ),
                GetUserMetadata(item, userMetadata)
            )
        );

        {
            // Drops instructions whose Id is on the feed's hidden list; when that list is null,
            // the null-conditional result falls to "?? true" and every instruction is kept.
            var instructions = FeedWebAss.GetAssetInstallInstructions(assetFeed, this.Path)?.Where(i => !assetFeed.FeedConfig.HiddenPackageInstallInstructionNames?.Contains(i.Id) ?? true).ToList();
            // The section is left out when there are no instructions, or when none remain after
            // filtering.
            if (instructions != null && instructions.Count > 0)
            {
                content.Controls.Add(
                    new TitledContainer(
                        "Usage Instructions",
                        new TabbedContainer(
                            instructions.Select(
                                ii => new TabbedContent(ii.Name, new UsageInstruction(ii.Instruction))
                            )
                        )
                    )
                );
            }
        }

        content.Controls.Add(
            new TitledContainer(
                "File Contents",
                new Div(await GetContentMarkupAsync())
            )
        );

        async Task<object> GetContentMarkupAsync()
        {
            // Same content-type choice as the Type row, so the preview decision matches what is
            // displayed.
            var mimeType = item.ContentType_Text ?? MimeMapping.GetMimeMapping(item.AssetItem_Name);
            if (!IsTextContentType(mimeType))
                return "Preview unavailable for binary file.";

            // Any failure while opening or reading the file becomes an error box in this section
            // instead of failing the whole page.
            try
            {
                using var fileStream = await assetFeed.OpenFileAsync(this.Path);
                using var reader = new StreamReader(fileStream, PrivobexLib.UTF8Encoding);

                // Only the first 32 * 1024 = 32768 characters are read, so longer text files are
                // shown cut off.
                var buffer = new char[32 * 1024];
                var length = await reader.ReadBlockAsync(buffer, 0, buffer.Length);

                if (length == 0) return "File is empty.";

                return new Pre(new string(buffer, 0, length));
            }
            catch (Exception ex)
            {
                return InfoBox.Error("There was an error accessing the file: " + ex.Message);
            }
        }

        // The item's own cache settings take precedence over the inherited ones; if neither
        // deserializes, "Caching not configured." is shown.
        object GetCacheControlMarkup(AssetItems_Extended? item, string inheritedSettings_Xml)
        {
            var container = new StyledTableCell();
            if (Persistence.TryDeserializeFromPersistedObjectXml<CacheConfiguration>(item.CacheConfiguration_XML, out var cacheConfiguration))
            {
                container.Controls.Add(
                    cacheConfiguration.GetDisplayString()
                );
            }
            else if (Persistence.TryDeserializeFromPersistedObjectXml<CacheConfiguration>(inheritedSettings_Xml, out var inherited))
            {
                container.Controls.Add(
                    "Using inherited cache settings: ",
                    inherited.GetDisplayString()
                );
            }
            else
            {
                container.Controls.Add(
                    "Caching not configured."
                );
            }
            // The [set] link is always added; RefreshOnClose reloads the page so the new header is
            // shown.
            container.Controls.Add(
                " ",
                new ModalHyperLink(SetCacheHeaderPage.BuildUrl(this.Feed!.Feed_Id, item.AssetItem_Id), "[set]") { RefreshOnClose = true }
            );

            return container;
        }

        static bool IsTextContentType(string contentType)
        {
            if (contentType.StartsWith("text/", StringComparison.OrdinalIgnoreCase))
                return true;

            // Lowercasing makes the exact-match cases case-insensitive.
            return contentType.ToLowerInvariant() switch
            {
                "application/json" => true,
                _ => false,
            };
        }
    }

    /// <summary>
    /// Validation happens by hand inside the method, because the feed to check against is known
    /// only after the item is loaded.
    /// </summary>
    [AjaxMethod]
    [ForceManualTaskValidation]
    private static void DeleteUserMetadataEntry(int assetItemId, string keyName)
    {
        var itemXml = DB.Assets_GetItem(assetItemId, null);
        var item = AssetFeed.GetAssetItemFromXml(itemXml).Item1;

        // An unknown item id makes this return without doing anything.
        if (item != null)
        {
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.OverwriteFilesSameVersion, item.Feed_Id);

            DB.Assets_DeleteUserMetadataEntry(item.AssetItem_Id, keyName);
        }
    }


    /// <summary>
    /// Each row links the key to its edit page and has a confirmed delete button that calls
    /// DeleteUserMetadataEntry with the item id and key.
    /// </summary>
    private static object GetUserMetadata(AssetItems_Extended item, IList<AssetItemMetadata> metadata)
    {
        if (metadata.Count == 0)
            return new P("This item has no additional metadata.");

        return new StyledTable(
            from m in metadata
            select new StyledTableRow(
                new StyledTableCell(
                    new ModalHyperLink(
                        EditUserMetadataEntryPage.BuildUrl(item.Feed_Id, item.AssetItem_Id, m.Key_Name),
                        m.Key_Name
                    )
                ),
                new StyledTableCell(m.Value_Text),
                new ActionButtonContainer(
                    new SmallDeleteActionButton(ActionHandlerDirective.Create<int, string>(DeleteUserMetadataEntry, m.AssetItem_Id, m.Key_Name), "Delete metadata entry?")
                )
            )
        );
    }

    /// <summary>
    /// Hex is wrapped in a div with word-break so long digests such as SHA512 wrap inside the table
    /// cell.
    /// </summary>
    internal static object FormatHash(byte[]? hash)
    {
        if (hash == null)
            return "(not computed)";

        return new Div(AH.FormatHex(hash)) { Style = "word-break: break-all" };
    }

    private Breadcrumb GetBreadcrumb()
    {
        var breadcrumb = new Breadcrumb();

        breadcrumb.Add(
            "Asset Directories",
            AssetDirectoriesPage.BuildUrl()
        );
        breadcrumb.Add(
            this.Feed!.Feed_Name!,
            BrowseAssetsPage.BuildUrl(this.Feed.Feed_Name!)
        );

        // Splits on both kinds of slash and skips the last part, which is the file itself;
        // "a/b/c.txt" yields crumbs "a" to "a" and "b" to "a/b".
        var parts = (this.Path ?? "").Trim('/').Split(['\\', '/']);
        for (var i = 0; i < (parts.Length - 1); i++)
        {
            breadcrumb.Add(
                parts[i],
                BrowseAssetsPage.BuildUrl(this.Feed.Feed_Name!, string.Join("/", parts, 0, i + 1))
            );
        }

        return breadcrumb;
    }
}
