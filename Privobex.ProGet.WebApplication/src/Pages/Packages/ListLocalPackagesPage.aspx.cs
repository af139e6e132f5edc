/*
 * Renders the Local Packages page: a sortable, paged table of package versions from the user's
 * authorized non-Docker feeds. The feed, status and name filters map onto query-string properties,
 * and the table's GetRows callback passes them to DB.Packages_GetPackages. The
 * "/packages/unlicensed" path narrows results to packages without a detected license. Bulk edit
 * mode makes rows selectable, hides per-row delete links and shows bulk delete and promote
 * buttons. Each row's DataId is built by PackageId.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Security;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Helpers;
using Privobex.ProGet.WebApplication.Pages.Bower.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.Layout.Modal;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using static Privobex.ProGet.Pages.Feeds.LocalFeedSummaryPage;
using static Privobex.ProGet.WebApplication.Web;

namespace Privobex.ProGet.WebApplication.Pages.Packages;

[CanonicalUrl("/packages")]
[AlternateUrl("/packages/unlicensed")]
[PageTitle("Local Packages")]
internal sealed class ListLocalPackagesPage : ProGetSimplePage, IPrivilegesValidator
{
    [QueryStringArgument(IsOptional = true)]
    public bool BulkEdit { get; set; }
    /// <summary>
    /// Maps to the listed filter: "cached" gives true and "all" gives null. Any other value,
    /// including null or empty, gives false, meaning local packages only.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string? Cache { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public int? FeedId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? PackageSearch { get; set; }

    /// <summary>
    /// Builds the page URL from the FeedId and BulkEdit query arguments.
    /// </summary>
    public static string BuildUrl(int? feedId = null, bool? bulkEdit = null)
    {
        return HttpArgumentProvider.BuildUrl<ListLocalPackagesPage>(Arg(nameof(FeedId), feedId), Arg(nameof(BulkEdit), bulkEdit));
    }

    /// <summary>
    /// Targets the unlicensed alternate path and sets Cache=all, so both local and cached
    /// unlicensed packages are listed.
    /// </summary>
    public static string BuildUrlForUnlicensed() => "/packages/unlicensed?Cache=all";

    void IPrivilegesValidator.ValidatePrivileges()
    {
        // This only requires rights on some feed. The per-feed restriction comes from
        // GetAuthorizedFeeds in CreateChildControls.
        WebUserContext.ValidatePrivilegesForAtLeastOneFeed();
    }

    protected override void CreateChildControls()
    {
        // The list is materialized because it feeds both the ID list and the feed filter options.
        var feeds = FeedCache.GetAuthorizedFeeds(ProGetSecuredTask.Feeds_PackagesByFeed_Execute).Where(f => f.FeedType_Name != "Docker").ToList();

        // If FeedId names a feed the user is not authorized for, or a Docker feed, the sequence is
        // empty and the table shows no rows.
        IEnumerable<string>? feedIds;
        if (this.FeedId == null)
            feedIds = feeds.Select(f => f.Feed_Id.ToString());
        else
            feedIds = feeds.Where(f => f.Feed_Id == this.FeedId).Select(f => f.Feed_Id.ToString());

        // The unlicensed mode is decided by the request path, not by a query argument.
        bool nolic = Context.Request.Url.AbsolutePath == "/packages/unlicensed";
        if(nolic) Title = "Unlicensed Local Packages";

        var packages = new AhTable(
            new AhTableHeaderRow(
                new AhTableHeaderCell("Feed"),
                new AhTableHeaderCell("Package") { OrderByKey = "Package" },
                new AhTableHeaderCell("Published Date") { OrderByKey = "Date" },
                new AhTableHeaderCell("Downloads") { OrderByKey = "Downloads" },
                ""
            ))
        {
            ID = "packages",
            AllowOrdering = true,
            AllowPaging = true,
            AllowSelecting = this.BulkEdit,
            EmptyRowMessage = this.FeedId > 0 ? "There are no packages that match the specified criteria." : "There are no local packages in the system.",
            GetRows = input =>
            {
                // Task.FromResult wraps a lazy iterator, so the database query runs only when the
                // table enumerates the rows.
                return Task.FromResult(GetRows());
                IEnumerable<AhTableRow> GetRows()
                {
                    // Skips the query entirely when there are no feed IDs.
                    if (feedIds?.Any() != true)
                        yield break;

                    // The paging bounds are skip and skip+take. For example, skip 20 and take 10
                    // pass 20 and 30.
                    foreach (var p in Privobex.ProGet.Data.DB.Packages_GetPackages(
                        feedIds: string.Join(",", feedIds),
                        pkg_name: this.PackageSearch,
                        listed: Cache == "cached" ? true : Cache == "all" ? null : false,
                        nolic: nolic,
                        order_by: input.sortColumn,
                        order_dir: input.descending,
                        from_rnum: input.skip,
                        to_rnum: input.skip + input.take
                    ))
                    {
                        var n = new AhTableCell(new PackageLink(p));
                        // The icons are appended inside the package cell, after the package link.
                        if (p.Listed_Indicator == false)
                        {
                            n.Controls.Add(" ", new Img("/Resources/Images/Icons/package-unlisted.png", "Unlisted")
                            {
                                Style = "height: 12px; margin-left: 2px;",
                                Title = "Unlisted"
                            });
                        }

                        if (p.IsDeprecated)
                        {
                            n.Controls.Add(" ", new Img("/Resources/Images/Icons/package-deprecated.png", "Deprecated")
                            {
                                Style = "height: 12px; margin-left: 2px;",
                                Title = "Deprecated"
                            });
                        }

                        // The cells follow the header order. The delete link appears only with
                        // delete rights on that row's feed and outside bulk edit mode.
                        yield return new AhTableRow(
                            new FeedLink(p),
                            n,
                            new Span(p.Published_Date.ToLocalTime()),
                            new Span(p.Download_Count),
                            new ActionButtonContainer(
                                new ModalHyperLink(DeletePackageUrl(p), " ")
                                {
                                    Class = "icon delete",
                                    Visible = 
                                        WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Feeds_Packages_Delete, p.Feed_Id) 
                                        && !this.BulkEdit
                                }
                            )
                        )
                        {
                            // The row key is the colon-delimited ID that bulk selection refers to.
                            DataId = PackageId(p)
                        };
                    }
                }
            }
        };

        // The "any" option posts an empty value, which leaves FeedId null. The options are the
        // same authorized non-Docker feeds used for the query.
        var feedFilter = new Privobex.Web.Controls.SimpleHtml.Select(new Option("any", ""), feeds.Select(f => new Option(f.Feed_Name, f.Feed_Id.ToString())));
        var cacheFilter = new Privobex.Web.Controls.SimpleHtml.Select(new Option("Local", ""), new Option("Cached", "cached"), new Option("Local and Cached", "all"));
        var packageFilter = new AhTextInput() { Placeholder = "all names" };

        // The filter keys are the query property names, so each control's value round-trips into
        // FeedId, Cache or PackageSearch.
        HeadContent.Add(new SimpleFilter(packages)
        {
            { nameof(FeedId), feedFilter },
            { nameof(Cache), cacheFilter },
            { nameof(PackageSearch), packageFilter }
        });

        InfoBox? bulkEditInfo = null;
        // The bulk buttons open as modals. "Exit bulk edit" rebuilds the URL with the same feed
        // but without BulkEdit.
        if (this.BulkEdit)
        {
            bulkEditInfo = new InfoBox(InfoBoxType.Warning, new P("Bulk Edit Mode is currently enabled, which allows you to promote or delete multiple packages by selecting them and using one of the buttons below. "),
                new ActionButtonContainer(
                    new ButtonLink(BulkDeletePackagesPage.BuildUrl(), "Delete selected") { Color = ButtonColor.Error, Solid = true }
                        .ToModalLink(),

                    new ButtonLink(BulkPromotePackagesPage.BuildUrl(), "Promote selected") { Color = ButtonColor.Primary, Solid = true }
                        .ToModalLink(),

                    new ButtonLink(BuildUrl(this.FeedId), "Exit bulk edit") { Solid = false, Color = ButtonColor.Secondary }
                )
            );
        }

        // The same filter controls appear in the banner. The "bulk edit" link shows for signed-in
        // users, or for anonymous users with promote rights.
        this.MainContent.Add(
            new ProGetBanner(Title, new BannerSection("Feed:", feedFilter), new BannerSection("Status:", cacheFilter), new BannerSection("Package:", packageFilter)),

            new ContentContainer(
                bulkEditInfo,

                new InfoBox("This is displaying \"unlicensed\" packages; i.e. packages that ProGet couldn't detect a license. ")
                {
                    Visible = nolic,
                    BoxType = InfoBoxType.Information
                },

                new TitledContainer(
                    new TitledContainerHeading(
                        Title,
                        new A(BuildUrl(this.FeedId, true), "bulk edit")
                        {
                            Visible = !WebUserContext.IsAnonymous || WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Feeds_Packages_Promote)
                        }
                    ), packages)
            )
        );
    }

    /// <summary>
    /// Bower packages go to their own delete page, keyed by feed and name only. All other types
    /// pass group, name and version.
    /// </summary>
    internal static string DeletePackageUrl(FeedPackageVersions_Extended p)
    {
        if (p.FeedType_Name == "Bower")
        {
            return DeleteBowerPackagePage.BuildUrl(p.Feed_Id, p.Package_Name);
        }
        return DeletePackagePage.BuildUrl(p.Feed_Id, p.PackageGroup_Name, p.Package_Name, p.Package_Version, false);
    }

    internal static string PackageId(FeedPackageVersions_Extended p)
    {
        if (p.FeedType_Name == "npm" && p.Package_Name.StartsWith("@"))
        {
            var parts = p.Package_Name.Split('/');

            return $"{p.Feed_Id}:{XPath(parts[0].TrimStart('@'))}:{XPath(parts[1])}:{XPath(p.Package_Version)}";
        }

        return $"{p.Feed_Id}:{XPath(p.PackageGroup_Name)}:{XPath(p.Package_Name)}:{XPath(p.Package_Version)}";
    }

    /// <summary>
    /// Encode  string for use within ':' delimited strings for xpaths and javascript callbacks;
    ///
    /// since our ids use ":" as a delimiter, we need to encode any ":" in the components in case
    /// they part of the id  (@hello/world for example)
    /// </summary>
    internal static string XPath(string s) => s?.Replace("`", "``")?.Replace(":", "`:");
}
