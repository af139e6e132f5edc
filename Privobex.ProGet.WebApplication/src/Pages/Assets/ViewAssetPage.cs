/*
 * Shows the details page for one file in an asset directory, reached through a URL of the form
 * /assets/{feed}/{path} that UrlRegex matches and Create wraps in a page. The constructor decodes
 * the feed name and path from the match and defers the feed lookup through a Lazy, so Feed,
 * IScopedByFeed.FeedId and the rendering code share one database call. CreateChildControlsAsync
 * checks the feed and redirects for an inactive feed, a directory or a non-canonical path. It then
 * builds the property, hash, metadata, usage and preview sections with local functions.
 * DeleteUserMetadataEntry is the AJAX action behind each metadata row's delete button and checks
 * privileges itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.Extensibility.FileSystems;
using Privobex.Web.HttpArgs;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Controls._ToPrivobexLib;
using Privobex.ProGet.WebApplication.Pages.Packages;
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
    [CanonicalRegexUrl]
    [SecuredTaskRequired(ProGetSecuredTask.AssetBrowse)]
    internal sealed partial class ViewAssetPage : ProGetSimplePage, IScopedByFeed, IPageFreeRegexHandler
    {
        /// <summary>
        /// The lookup runs on the first read of Feed, and its result is reused afterwards,
        /// including a null for an unknown feed name.
        /// </summary>
        private readonly Lazy<Privobex.ProGet.Data.Tables.Feeds?> getFeed;
        /// <summary>
        /// The feed name and path as decoded from the URL. Path has its leading and trailing
        /// slashes removed.
        /// </summary>
        private readonly (string FeedName, string Path) urlData;

        /// <summary>
        /// Group 1 is the feed name segment and group 2 is everything after it. For
        /// /assets/files/docs%20a/b.txt the tuple becomes ("files", "docs a/b.txt").
        /// </summary>
        public ViewAssetPage(Match match)
        {
            this.urlData = (
                Uri.UnescapeDataString(match.Groups[1].Value),
                Uri.UnescapeDataString(match.Groups[2].Value ?? string.Empty).Trim('/')
            );

            // The lambda reads urlData, which is already assigned on the line above, so the
            // deferred call sees the decoded feed name.
            this.getFeed = new Lazy<Privobex.ProGet.Data.Tables.Feeds?>(() => DB.Feeds_GetFeed(null, urlData.FeedName));
        }

        private Privobex.ProGet.Data.Tables.Feeds? Feed => this.getFeed.Value;

        private string Path => this.urlData.Path;

        /// <summary>
        /// Null when the feed name is unknown. Reading this triggers the deferred feed lookup.
        /// </summary>
        int? IScopedByFeed.FeedId => this.Feed?.Feed_Id;

        /// <summary>
        /// Group 2 may be empty, as in /assets/files/, which gives an empty Path. The slash after
        /// the feed name is required, so /assets/files does not match.
        /// </summary>
        [GeneratedRegex("^/assets/(?<1>[^/]+)/(?<2>.*[^/]*)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.Compiled)]
        public static partial Regex UrlRegex();

        /// <summary>
        /// Reverses the constructor's parsing. The feed name is fully escaped, so a slash in it
        /// becomes %2F, while EscapeUriString keeps the path's slashes. For ("files", "/docs/a
        /// b.txt/") the result is /assets/files/docs/a%20b.txt.
        /// </summary>
        public static string BuildUrl(string feedName, string? path = null)
        {
            return "/assets/" + Uri.EscapeDataString(feedName) + "/" + Uri.EscapeUriString(path?.Trim('/') ?? string.Empty);
        }
        /// <summary>
        /// Entry point paired with UrlRegex through IPageFreeRegexHandler. It only wraps the match
        /// in a new page.
        /// </summary>
        public static IHttpAsyncHandler Create(Match match)
        {
            return new ViewAssetPage(match);
        }

        protected override async Task CreateChildControlsAsync()
        {
            // An unknown feed name and a feed of another type get the same not-found banner.
            // Because this branch returns, later code can treat Feed as non-null.
            if (this.Feed == null || this.Feed.FeedType_Name != "Asset")
            {
                this.MainContent.Add(
                    new Banner("Unknown Asset Directory"),
                    new ContentContainer(InfoBox.Error(new P("The asset directory specified in the URL was not found.")))
                );
                return;
            }

            // The local functions below capture assetFeed, so it stays alive until the method
            // ends, including the awaited preview read at the very end.
            using var assetFeed = new AssetFeed(this.Feed);

            // For a base URL B and Path docs/a b.txt, the download link is B +
            // "content/docs/a%20b.txt".
            var downloadUrl = assetFeed.ProGetBaseUrl + "content/" + Uri.EscapeUriString(this.Path.Trim('/'));

            // The page title is the last path segment, which is the file name.
            this.Title = PathEx.GetFileName(this.Path);
            // The tabs and action links are built before the item is loaded, so they still show
            // when the file turns out to be missing. Rename is gated on AssetDelete and Move on
            // AssetManage, and the Previous Versions tab is hidden unless the user has AssetAdmin.
            var content = new ContentContainer(
                new TabsAndButtonContainer(
                    new SolidTabs(
                        new Tab("Item Details", BuildUrl(this.Feed.Feed_Name, this.Path), true),
                        new Tab("Previous Versions", ViewAssetHistoryPage.BuildUrl(this.Feed.Feed_Name, this.Path), false)
                        {
                            Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.AssetAdmin, this.Feed.Feed_Id)
                        }
                    ),
                    new ActionButtonContainer(
                        new MultiButtonLink(
                            new A(downloadUrl, "Download File"),
                            new A(DeleteAssetPage.BuildUrl(this.Feed.Feed_Id, this.Path), "Delete File").ToSecuredLink(ProGetSecuredTask.AssetDelete, this.Feed.Feed_Id).ToModalLink(),
                            new ModalHyperLink(RenameAssetPage.BuildUrl(this.Feed.Feed_Id, this.Path), "Rename File").ToSecuredLink(ProGetSecuredTask.AssetDelete, this.Feed.Feed_Id),
                            new A(MoveAssetPage.BuildUrl(this.Feed.Feed_Id, this.Path), "Move File").ToModalLink().ToSecuredLink(ProGetSecuredTask.AssetManage, this.Feed.Feed_Id)
                        )
                    )
                )
            );

            // The banner and tab container go in first. Every later section is appended to
            // content, so the order in the code is the order on the page.
            this.MainContent.Add(
                new Banner(new BannerSection(GetBreadcrumb(), new H1(this.Title))),
                content
            );

            // An inactive feed sends the browser to the directory browse page instead of loading
            // the item.
            if (!assetFeed.IsActive)
            {
                this.Context.Response.Redirect(BrowseAssetsPage.BuildUrl(this.Feed.Feed_Name, null, false));
                return;
            }

            // These are declared separately so the tuple from GetAssetItemFromXml can be
            // deconstructed into them in one assignment. cacheConfiguration_Xml is the inherited
            // cache setting that ToDisplayCell falls back to.
            AssetItems_Extended? item;
            IList<AssetItemMetadata> metadata;
            string? actualPath;
            string? cacheConfiguration_Xml;

            (item, metadata, actualPath, cacheConfiguration_Xml) = (await DB.Assets_GetItemFromPathAsync(this.Feed.Feed_Id, this.Path, false, assetFeed.CaseInsensitiveMode)).GetAssetItemFromXml();

            // A path that matches no item keeps the tabs and buttons and appends only an error
            // box.
            if (item == null)
            {
                content.Controls.Add(InfoBox.Error(new P("The file specified in the URL was not found.")));
                return;
            }

            // The path named a directory, so the browser is sent to the browse page at the stored
            // path.
            if ((bool)item.Directory_Indicator)
            {
                this.Context.Response.Redirect(BrowseAssetsPage.BuildUrl(this.Feed.Feed_Name, actualPath, false));
                return;
            }

            // actualPath is the path as stored. When it differs from the requested one, for
            // example only by letter case when the feed runs in case-insensitive mode, the browser
            // is sent to the stored path's URL. The rest of the page is therefore only rendered
            // when Path matches the stored path exactly.
            if (actualPath != this.Path)
            {
                this.Context.Response.Redirect(BuildUrl(this.Feed.Feed_Name, actualPath));
                return;
            }

            // When no content type is stored, the type is guessed from the file name. The [set]
            // link shows only to users with AssetManage on this feed, and a null size displays as
            // 0 bytes.
            content.Controls.Add(
                new TwoColumnContainer(
                    new TitledContainer(
                        "File Properties",
                        new StyledTable(
                            new StyledTableRow("Name", item.AssetItem_Name),
                            new StyledTableRow("Type", new StyledTableCell(item.ContentType_Text ?? MimeMapping.GetMimeMapping(item.AssetItem_Name), " ", new ModalHyperLink(SetContentTypePage.BuildUrl(this.Feed.Feed_Id, item.AssetItem_Id), "[set]")
                            {
                                Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.AssetManage, this.Feed.Feed_Id)
                            })),
                            new StyledTableRow("Cache Header", ToDisplayCell()),
                            new StyledTableRow("Size", WUtil.FormatCount(item.AssetItem_Size.GetValueOrDefault()) + " bytes"),
                            new StyledTableRow("Created", WUtil.FormatUtcDateTime(item.Created_Date, DateTimeFormat.Full)),
                            new StyledTableRow("Modified", WUtil.FormatUtcDateTime(item.Modified_Date, DateTimeFormat.Full)),
                            new StyledTableRow("Download Count", WUtil.FormatCount(item.Download_Count))
                        )
                    ),
                    new TitledContainer(
                        "File Hashes",
                        new StyledTable(
                            new StyledTableRow("MD5", GetHashCell(item.MD5Hash_Bytes)),
                            new StyledTableRow("SHA1", GetHashCell(item.SHA1Hash_Bytes)),
                            new StyledTableRow("SHA256", GetHashCell(item.SHA256Hash_Bytes)),
                            new StyledTableRow("SHA512", GetHashCell(item.SHA512Hash_Bytes))
                        )
                    )
                )
            );

            // The heading's add link opens the metadata editor for this item and is secured with
            // AssetManage.
            content.Controls.Add(
                new TitledContainer(
                    new TitledContainerHeading(
                        "Additional Metadata",
                        new A(EditUserMetadataEntryPage.BuildUrl(this.Feed.Feed_Id, item.AssetItem_Id), "add").ToModalLink().ToSecuredLink(ProGetSecuredTask.AssetManage, this.Feed.Feed_Id, postBack: true)
                    ),
                    GetUserMetadata(item, metadata)
                )
            );

            // Instructions whose Id is in the feed's hidden list are dropped. When that list is
            // null, Contains yields null, which is not true, so every instruction is kept; a null
            // result from the provider skips the section.
            var installInstructions = FeedUrlProvider.GetAssetInstallInstructions(assetFeed, this.Path)
                ?.Where(i => assetFeed.FeedConfig.HiddenPackageInstallInstructionNames?.Contains(i.Id) != true)
                .ToList();

            if (installInstructions != null && installInstructions.Count > 0)
            {
                content.Controls.Add(
                    new TitledContainer(
                        "Usage Instructions",
                        new TabbedContainer(
                            installInstructions.Select(ii => new TabbedContent(ii.Name, new UsageInstruction(ii.Instruction)))
                        )
                    )
                );
            }

            // The preview is read last, after every other section is built.
            content.Controls.Add(
                new TitledContainer(
                    "File Contents",
                    new Div(await GetPreviewAsync())
                )
            );

            // This function is static, so it sees only its parameters. Each row links the key to
            // its edit dialog and adds a delete button that, after confirmation, calls
            // DeleteUserMetadataEntry with the item id and key name.
            static object GetUserMetadata(AssetItems_Extended item, IList<AssetItemMetadata> metadata)
            {
                if (metadata.Count == 0)
                {
                    return new P("This item has no additional metadata.");
                }

                return new StyledTable(
                    from m in metadata
                    select new StyledTableRow(
                        new StyledTableCell(new ModalHyperLink(EditUserMetadataEntryPage.BuildUrl(item.Feed_Id, item.AssetItem_Id, m.Key_Name), m.Key_Name)),
                        new StyledTableCell(m.Value_Text),
                        new ActionButtonContainer(new SmallDeleteActionButton(ActionHandlerDirective.Create<int, string>(DeleteUserMetadataEntry, m.AssetItem_Id, m.Key_Name), confirmationMessage: "Delete metadata entry?"))
                    )
                );
            }

            // The crumbs go Asset Directories, then the feed, then one per parent folder, leaving
            // out the last segment because it is the file shown in the title. For Path
            // docs/img/a.txt the folder crumbs are docs and docs/img, and backslashes split
            // segments too.
            Breadcrumb GetBreadcrumb()
            {
                var crumbs = new Breadcrumb();
                crumbs.Add("Asset Directories", AssetDirectoriesPage.BuildUrl());

                var crumbSegments = (this.Path ?? string.Empty).Trim('/').Split('\\', '/');
                crumbs.Add(this.Feed.Feed_Name, BrowseAssetsPage.BuildUrl(this.Feed.Feed_Name));

                for (int i = 0; i < crumbSegments.Length - 1; i++)
                {
                    crumbs.Add(crumbSegments[i], BrowseAssetsPage.BuildUrl(this.Feed.Feed_Name, string.Join("/", crumbSegments, 0, i + 1)));
                }

                return crumbs;
            }

            // The item's own cache configuration takes precedence. Otherwise the inherited
            // configuration returned with the item is shown with a prefix, and if neither
            // deserializes, a not-configured note is shown. The trailing [set] link refreshes the
            // page when its dialog closes.
            object? ToDisplayCell()
            {
                var cell = new StyledTableCell();

                if (Serialization.Persistence.TryDeserializeFromPersistedObjectXml<CacheConfiguration>(item.CacheConfiguration_XML, out var config, throwOnError: true))
                {
                    cell.Controls.Add(config.GetDisplayString());
                }
                else if (Serialization.Persistence.TryDeserializeFromPersistedObjectXml<CacheConfiguration>(cacheConfiguration_Xml, out var inheritedConfig, throwOnError: true))
                {
                    cell.Controls.Add("Using inherited cache settings: ");
                    cell.Controls.Add(inheritedConfig.GetDisplayString());
                }
                else
                {
                    cell.Controls.Add("Caching not configured.");
                }

                cell.Controls.Add(" ");
                cell.Controls.Add(new ModalHyperLink(SetCacheHeaderPage.BuildUrl(this.Feed!.Feed_Id, item.AssetItem_Id), "[set]")
                {
                    RefreshOnClose = true
                });

                return cell;
            }

            // Only content whose stored or guessed type passes IsTextContentType is read. Any
            // exception, including one raised while opening the file, becomes an error box instead
            // of failing the page.
            async Task<object?> GetPreviewAsync()
            {
                try
                {
                    if (IsTextContentType(item.ContentType_Text ?? MimeMapping.GetMimeMapping(item.AssetItem_Name)))
                    {
                        using var dataStream = await assetFeed.OpenFileAsync(this.Path, FileAccessHints.Default);
                        using var reader = new StreamReader(dataStream, PrivobexLib.UTF8Encoding);

                        // At most 32,768 characters are decoded as UTF-8, so a longer file shows
                        // only its beginning. A read that returns zero characters is reported as
                        // an empty file.
                        var buffer = new char[32_768];
                        var charsRead = await reader.ReadBlockAsync(buffer, 0, buffer.Length);
                        if (charsRead == 0)
                        {
                            return "File is empty.";
                        }

                        return new Pre(new string(buffer, 0, charsRead));
                    }
                    else
                    {
                        return "Preview unavailable for binary file.";
                    }
                }
                catch (Exception ex)
                {
                    return InfoBox.Error("There was an error accessing the file: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// The test ignores case. text/plain, TEXT/CSV and application/json qualify, while
        /// application/xml does not.
        /// </summary>
        private static bool IsTextContentType(string contentType) => contentType.StartsWith("text/", StringComparison.OrdinalIgnoreCase) || contentType.ToLowerInvariant() == "application/json";

        /// <summary>
        /// Runs from a metadata row's delete button. The item is looked up by id and the privilege
        /// check is made against that item's own feed. An id that matches no item does nothing.
        /// </summary>
        [AjaxMethod]
        [ForceManualTaskValidation]
        private static void DeleteUserMetadataEntry(int assetItemId, string keyName)
        {
            var item = DB.Assets_GetItem(assetItemId).GetAssetItemFromXml().Item1;
            if (item != null)
            {
                WebUserContext.ValidatePrivileges(ProGetSecuredTask.AssetManage, item.Feed_Id);
                DB.Assets_DeleteUserMetadataEntry(item.AssetItem_Id, keyName);
            }
        }

        /// <summary>
        /// A null hash shows as "(not computed)". Otherwise the hex text may break at any
        /// character, so long digests such as SHA512 wrap inside the table cell.
        /// </summary>
        internal static object GetHashCell(byte[]? hash)
        {
            if (hash == null)
                return "(not computed)";
            return new Div(AH.FormatHex(hash)) { Style = "word-break: break-all" };
        }
    }
}
