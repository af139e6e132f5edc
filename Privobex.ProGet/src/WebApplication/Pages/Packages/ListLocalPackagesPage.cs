/*
 * Shows a sortable, paged table of package versions from the feeds the current user may see, with
 * query-string filters, an optional bulk-edit mode and an unlicensed-only view.
 * CreateChildControls works out the feed id list once. The table's row callback then queries the
 * database with that list, the filters and the table's order, skip and take. The same select and
 * text controls feed both the query-string filter and the banner. Each row gets a data id of feed,
 * group or scope, name and version, with backticks and colons escaped so the colon separators stay
 * unambiguous.
 */
using System.Data;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Packages;

[CanonicalUrl("/packages")]
[AlternateUrl("/packages/unlicensed")]
[PageTitle("Local Packages")]
internal sealed class ListLocalPackagesPage : ProGetSimplePage, IPrivilegesValidator
{
    [QueryStringArgument(IsOptional = true)]
    public bool BulkEdit { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? Cache { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public int? FeedId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? PackageSearch { get; set; }

    public static string BuildUrl(int? feedId = null, bool? bulkEdit = null) => HttpArgumentProvider.BuildUrl<ListLocalPackagesPage>(Arg("FeedId", feedId), Arg("BulkEdit", bulkEdit));
    /// <summary>
    /// Cache=all clears the cached/local filter, so the unlicensed view covers both local and
    /// cached packages.
    /// </summary>
    public static string BuildUrlForUnlicensed() => "/packages/unlicensed?Cache=all";

    protected override void CreateChildControls()
    {
        var authorizedFeeds = FeedCache.GetAuthorizedFeeds().ToList();
        // Docker feeds are left out of the default list and the feed select. A requested FeedId is
        // checked against all authorized feeds, so a Docker feed id still passes. With feeds 1 and
        // 3 listed and no FeedId, feedIdCsv is "1,3". An unauthorized FeedId gives null.
        var feeds = authorizedFeeds.Where(f => f.FeedType_Name != "Docker").ToList();
        string? feedIdCsv = this.FeedId != null
            ? (authorizedFeeds.Any(f => f.Feed_Id == this.FeedId) ? this.FeedId.ToString() : null)
            : string.Join(",", feeds.Select(f => f.Feed_Id));
        // Only the alternate /packages/unlicensed route turns this on, and it switches the query's
        // license argument from null to Yes.
        var nolic = this.Context.Request.Url.AbsolutePath == "/packages/unlicensed";
        if (nolic) this.Title = "Unlicensed Local Packages";

        // The fifth, untitled header is the delete column. The OrderByKey values reach the query
        // as input.OrderBy.
        var packages = new AhTable(new AhTableHeaderRow(new AhTableHeaderCell("Feed"), new AhTableHeaderCell("Package") { OrderByKey = "Package" }, new AhTableHeaderCell("Published Date") { OrderByKey = "Date" }, new AhTableHeaderCell("Downloads") { OrderByKey = "Downloads" }, ""), Array.Empty<AhTableRow>())
        {
            ID = "packages",
            AllowOrdering = true,
            AllowPaging = true,
            AllowSelecting = this.BulkEdit,
            EmptyRowMessage = this.FeedId > 0 ? "There are no packages that match the specified criteria." : "There are no local packages in the system.",
            GetRowsAsync = (input, cancellationToken) =>
            {
                // The query runs lazily, each time the table enumerates rows for a page or sort.
                return GetRows().ToAsyncEnumerable();

                IEnumerable<AhTableRow> GetRows()
                {
                    // An unauthorized FeedId yields an empty table without querying.
                    if (feedIdCsv == null)
                        yield break;

                    // For Cache, "cached" maps to Yes and "all" to null (no filter). Any other
                    // value, including null or empty, maps to No, meaning local only.
                    foreach (FeedPackageVersions_Extended p in DB.Packages_GetPackages(
                        feedIdCsv,
                        this.PackageSearch,
                        this.Cache switch { "cached" => YNIndicator.Yes, "all" => null, _ => YNIndicator.No },
                        nolic ? YNIndicator.Yes : null,
                        input.OrderBy, input.Descending,
                        input.Skip, input.Take
                    ))
                    {
                        // The unlisted and deprecated icons are appended after the package link in
                        // the same cell.
                        var promoteButton = new AhTableCell(new PackageLink(p));
                        if (p.Listed_Indicator == YNIndicator.No)
                            promoteButton.Controls.Add(" ", new Img("/Resources/Images/Icons/package-unlisted.png", "Unlisted") { Style = "height: 12px; margin-left: 2px;", Title = "Unlisted" });

                        if (p.IsDeprecated)
                            promoteButton.Controls.Add(" ", new Img("/Resources/Images/Icons/package-deprecated.png", "Deprecated") { Style = "height: 12px; margin-left: 2px;", Title = "Deprecated" });

                        // Cells follow the header order: feed, package, date, downloads, actions.
                        yield return new AhTableRow(
                            new FeedLink(p),
                            promoteButton,
                            new Span(p.Published_Date.ToLocalTime()),
                            new Span(p.Download_Count),
                            new ActionButtonContainer(
                                new ModalHyperLink(DeletePackagePage.BuildUrl(p.Feed_Id, PackageVersionId.FromTable(p).Name, p.Package_Version), " ")
                                {
                                    // The delete icon is hidden in bulk edit mode and from users
                                    // without ManageFeed on this row's feed.
                                    Class = "icon delete",
                                    Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageFeed, p.Feed_Id) && !BulkEdit
                                }
                            )
                        )
                        {
                            // Identifies the row when it is selected in bulk edit mode.
                            DataId = GetPackageDataId(p)
                        };
                    }
                }
            }
        };

        // Option values match the strings handled by the Cache switch in the row query.
        var cacheSelect = new Select(new Option("Local", ""), new Option("Cached", "cached"), new Option("Local and Cached", "all"));
        // The empty "any" value leaves FeedId unset, so all non-Docker feeds are listed.
        var feedSelect = new Select(new Option("any", ""), feeds.Select(f => new Option(f.Feed_Name, f.Feed_Id.ToString())));
        var packageSearchInput = new AhTextInput() { Placeholder = "all names" };

        // Keys match the query-string property names, so changing a control reloads with that
        // argument.
        var filter = new SimpleFilter(packages)
        {
            { "FeedId", feedSelect },
            { "Cache", cacheSelect },
            { "PackageSearch", packageSearchInput }
        };

        this.HeadContent.Add(filter);

        InfoBox? bulkeditInfo = null;
        if (this.BulkEdit)
        {
            // Exit bulk edit rebuilds the URL with only the current FeedId. This drops BulkEdit
            // along with the Cache and PackageSearch filters.
            bulkeditInfo = new InfoBox(InfoBoxType.Warning,
            [
                new P("Bulk Edit Mode is currently enabled, which allows you to promote or delete multiple packages by selecting them and using one of the buttons below. "),
                new ActionButtonContainer(
                    new ButtonLink(BulkDeletePackagesPage.BuildUrl(), "Delete selected") { Color = ButtonColor.Red, Solid = true }.ToModalLink(),
                    new ButtonLink(BulkPromotePackagesPage.BuildUrl(), "Promote selected") { Color = ButtonColor.Blue, Solid = true }.ToModalLink(),
                    new ButtonLink(BuildUrl(feedId: this.FeedId), "Exit bulk edit") { Solid = false, Color = ButtonColor.Yellow }
                ),
            ]);
        }

        // The unlicensed note shows only on the unlicensed route. The bulk edit link shows to
        // signed-in users, or to anonymous users holding PromotePackage.
        this.MainContent.Add(
            new ProGetBanner(
                this.Title,
                new BannerSection("Feed:", feedSelect),
                new BannerSection("Status:", cacheSelect),
                new BannerSection("Package:", packageSearchInput)
            ),
            new ContentContainer(
                bulkeditInfo,
                new InfoBox("This is displaying \"unlicensed\" packages; i.e. packages that ProGet couldn't detect a license. ") { Visible = nolic, BoxType = InfoBoxType.Information },
                new TitledContainer(
                    new TitledContainerHeading(
                        this.Title,
                        new A(BuildUrl(feedId: this.FeedId, bulkEdit: true), "bulk edit") { Visible = !WebUserContext.IsAnonymous || WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.PromotePackage) }
                    ),
                    packages
                )
            )
        );
    }

    /// <summary>
    /// Access needs privileges on at least one feed, whichever feed is requested.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges() => WebUserContext.ValidatePrivilegesForAtLeastOneFeed();

    /// <summary>
    /// Backticks are doubled before colons are prefixed, so "a:b`c" becomes "a`:b``c". Reversing
    /// the order would double the backticks added for colons. Null input returns null.
    /// </summary>
    internal static string EscapeDataIdPart(string s) => s?.Replace("`", "``")?.Replace(":", "`:");
    internal static string GetPackageDataId(FeedPackageVersions_Extended p)
    {
        // Scoped npm names put the scope in the group slot without the at sign. In feed 5,
        // "@scope/pkg" at 1.0.0 gives "5:scope:pkg:1.0.0".
        if (p.FeedType_Name == "npm" && p.Package_Name!.StartsWith('@'))
        {
            var bits = p.Package_Name.Split('/');
            return $"{p.Feed_Id}:{EscapeDataIdPart(bits[0].TrimStart('@'))}:{EscapeDataIdPart(bits[1])}:{EscapeDataIdPart(p.Package_Version)}";
        }
        else
        {
            // A null group interpolates as empty, giving for example "5::pkg:1.0.0".
            return $"{p.Feed_Id}:{EscapeDataIdPart(p.PackageGroup_Name)}:{EscapeDataIdPart(p.Package_Name)}:{EscapeDataIdPart(p.Package_Version)}";
        }
    }
}
