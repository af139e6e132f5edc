/*
 * Lists Docker container images from the feeds the user may view, in a sortable, pageable table
 * filtered by feed, local or cached status, and repository name. Query-string arguments bound to
 * the properties drive the filter controls, and the table's row callback passes them with the
 * table's ordering and paging to the image query. Each row carries an encoded id of feed, image
 * and tag. In bulk edit mode the rows become selectable, and the bulk delete modal acts on the
 * selected ids. Per-row delete links show only outside bulk edit and only for users allowed to
 * delete in that feed.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Web.WebApplication;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Docker.Repositories.Tags;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Docker;

[CanonicalUrl("/containers")]
[PageTitle("Local Containers")]
internal sealed class ListLocalRepositoriesPage : ProGetSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// The requested feed; it is ignored when it is not one of the viewable Docker feeds.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int? FeedId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public DateTime? BeforeDate { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? ContainerSearch { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public bool BulkEdit { get; set; }
    /// <summary>
    /// Status filter: "cached", "all", or any other value for local images only.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string? Cache { get; set; }

    public static string BuildUrl(int? feedId = null, bool? bulkEdit = null) => HttpArgumentProvider.BuildUrl<ListLocalRepositoriesPage>(
        Arg("FeedId", feedId),
        Arg("BulkEdit", bulkEdit)
    );

    protected override void CreateChildControls()
    {
        this.IncludeClientResource(PrivobexLibWebCR.inedojq_actionhyperlink);

        var feeds = FeedCache.GetAuthorizedFeeds(ProGetSecuredTask.ViewFeed)
            .Where(f => f.FeedType_Name == "Docker")
            .ToList();

        string? feedIdCsv = null;
        // Falls back to every authorized Docker feed when no feed is requested or the user cannot
        // see it. For example, FeedId 7 with feeds 3 and 5 gives "3,5", and no Docker feeds at all
        // gives an empty string.
        if (this.FeedId == null || !feeds.Any(f => f.Feed_Id == this.FeedId))
        {
            feedIdCsv = string.Join(",", feeds.Select(f => f.Feed_Id));
        }
        else
        {
            feedIdCsv = this.FeedId?.ToString();
        }

        // Values match the Cache switch in the row callback; the empty value means local images
        // only.
        var cblFeeds = new Select([
            new Option("Local", ""),
            new Option("Cached", "cached"),
            new Option("Local and Cached", "all")
        ]);

        var ddlFeedId = new Select([
            new Option("any", ""),
            feeds.Select(f => new Option(f.Feed_Name, f.Feed_Id.ToString()))
        ]);

        // BulkDeleteImagesPage's script reads the selection from this table in the parent window
        // through the "containers" ID.
        var tblPackages = new AhTable(
            new AhTableHeaderRow(
                new AhTableHeaderCell("Feed"),
                new AhTableHeaderCell("Repository") { OrderByKey = "Repository" },
                new AhTableHeaderCell("Image Size") { OrderByKey = "ImageSize" },
                new AhTableHeaderCell("Published Date") { OrderByKey = "Date" },
                new AhTableHeaderCell("Downloads") { OrderByKey = "Downloads" },
                ""
            )
        ) { ID = "containers", AllowOrdering = true, AllowPaging = true, AllowSelecting = this.BulkEdit };
        // A null FeedId compares as false, so the system-wide message shows.
        tblPackages.EmptyRowMessage = this.FeedId > 0
            ? "There are no container images that match the specified criteria."
            : "There are no local container images in the system.";

        var txtPackageSearch = new AhTextInput() { Placeholder = "all names" };

        // Called with the table's ordering and paging; the filters come from the bound properties,
        // not from input.
        tblPackages.GetRowsAsync = (input, cancellationToken) =>
        {
            // Cache maps to the cached flag: "cached" gives true, "all" gives null, and any other
            // value, including none, gives false.
            var images = DB.DockerImages_GetLocalImages(
                feedIdCsv,
                this.ContainerSearch,
                isCachedIndicator: this.Cache switch
                {
                    "cached" => true,
                    "all" => null,
                    _ => false
                },
                input.OrderBy,
                input.Descending,
                input.Skip,
                input.Take
            );

            // Each row has two delete links, and at most one is visible. Local images get the
            // modal tag delete. Cached images get the confirmed cached-image delete, which
            // refreshes the table when it closes. Both links need DeletePackage on the row's feed
            // and are hidden in bulk edit. DataId is the value a bulk selection returns.
            var rows = images.Select(p => new AhTableRow(
                new FeedLink(p),
                new A(TagOverviewPage.BuildUrl(p.Feed_Id, p.Repository_Name, p.Tag_Name), $"{p.Repository_Name}:{p.Tag_Name}"),
                new Span(WUtil.FormatSize(p.DockerImage_Size ?? 0)),
                new Span(p.Published_Date.ToLocalTime()),
                new Span(p.Download_Count),
                new ActionButtonContainer(
                    new ModalHyperLink(DeleteTagsPage.BuildUrl(p.DockerRepository_Id, [p.Tag_Name]), " ") { Class = "icon delete", Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.DeletePackage, feedId: p.Feed_Id) && !this.BulkEdit && !p.Cached_Indicator },
                    new ActionHyperLink
                    {
                        ActionHandler = ActionHandlerDirective.CreateAsync<int, string, string>(RepositoryHeader.DeleteCachedImage, p.Feed_Id, p.Repository_Name, p.Image_Digest),
                        ConfirmationMessage = "Are you sure you want to delete this cached image?",
                        Class = "icon delete",
                        Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.DeletePackage, feedId: p.Feed_Id) && !this.BulkEdit && p.Cached_Indicator,
                        UpdateOnClose = tblPackages
                    }
                )
            ) { DataId = EncodeDataId(p) }).ToList();

            return rows.ToAsyncEnumerable();
        };

        // Each key names the query-string argument that its control sets, matching the properties
        // above.
        this.HeadContent.Add(
            new SimpleFilter(tblPackages)
            {
                { "FeedId", ddlFeedId },
                { "Cache", cblFeeds },
                { "ContainerSearch", txtPackageSearch }
            }
        );

        // The warning with the bulk buttons renders only when BulkEdit is set; the bulk edit link
        // itself is secured by ManageAssets.
        this.MainContent.Add(
            new ProGetBanner(
                this.Title,
                new BannerSection("Feed:", ddlFeedId),
                new BannerSection("Status:", cblFeeds),
                new BannerSection("Repository:", txtPackageSearch)
            ),
            new ContentContainer(
                this.BulkEdit ? new InfoBox(InfoBoxType.Warning, [
                    new P("Bulk Edit Mode is currently enabled, which allows you to promote or delete multiple images by selecting them and using one of the buttons below. "),
                    new ActionButtonContainer(
                        new ButtonLink(BulkDeleteImagesPage.BuildUrl(), "Delete selected") { Color = ButtonColor.Red, Solid = true }.ToModalLink(),
                        new ButtonLink(BulkPromoteImagesPage.BuildUrl(), "Promote selected") { Color = ButtonColor.Green, Solid = true }.ToModalLink(),
                        new ButtonLink(BuildUrl(this.FeedId), "Exit bulk edit") { Solid = false, Color = ButtonColor.Gray }
                    )
                ]) : null,
                new TitledContainer(
                    new TitledContainerHeading(
                        "Local Containers",
                        new A(BuildUrl(this.FeedId, bulkEdit: true), "bulk edit").ToSecuredLink(ProGetSecuredTask.ManageAssets)
                    ),
                    tblPackages
                )
            )
        );
    }

    /// <summary>
    /// The page opens for a user with privileges on at least one feed; per-feed rights then apply
    /// to the feed list and the row links.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges() 
        => WebUserContext.ValidatePrivilegesForAtLeastOneFeed();

    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("~/pages/docker/listlocalrepositoriespage.cs.css"));
    }

    /// <summary>
    /// Produces "feedId:imageId:tag", the form BulkDeleteImagesPage.parseDataId reads. For example,
    /// feed 3, image 12 and tag "v1" give "3:12:v1".
    /// </summary>
    internal static string EncodeDataId(DockerRepositoryTags_Extended p) => $"{p.Feed_Id}:{p.DockerImage_Id}:{Escape(p.Tag_Name)}";
    /// <summary>
    /// Backticks are doubled before colons become "`:", so the added backticks are not doubled
    /// again. For example, "a:b`c" becomes "a`:b``c".
    /// </summary>
    internal static string? Escape(string? s) => s?.Replace("`", "``")?.Replace(":", "`:");
}
