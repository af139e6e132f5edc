/*
 * Renders the feed list. It loads every feed, drops Asset feeds and any feed the user cannot
 * access, and sorts active feeds first, then by name. It shows each feed's counts from the
 * dashboard data in a table. If any visible feed belongs to a group, the page builds one titled
 * table per group instead of a single table. GetTableRows builds the rows, and it receives feeds
 * already narrowed by FilterFeeds using the query arguments. GetFeedLinkCell can add an issues
 * badge to a feed's name. The two select controls appear in the banner and are also bound to the
 * table through a SimpleFilter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Security;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Docker;
using Privobex.ProGet.WebApplication.Pages.Feeds.Manage;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Pages.Replication;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Feeds;

[PageTitle("Feeds")]
[CanonicalUrl("/feeds")]
internal sealed class ListFeedsPage : ProGetSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// Feed type name filter. When it is unset, FilterFeeds coalesces it to each feed's own type,
    /// so no feed is excluded by type.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string FeedType {get;set;}

    /// <summary>
    /// When this is set, only feeds whose FeedGroup_Id equals it pass FilterFeeds, so ungrouped
    /// feeds with a null group are hidden.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int? FeedGroupId {get;set;}

    /// <summary>
    /// Called with no arguments, this gives the unfiltered page, which the Feeds tab links to.
    /// </summary>
    public static string BuildUrl(string feedType = null, int? feedGroupId = null)
    {
        return HttpArgumentProvider.BuildUrl<ListFeedsPage>(
            Arg("FeedType", feedType),
            Arg("FeedGroupId", feedGroupId)
        );
    }

    /// <summary>
    /// Only page-level access is checked here. Per-feed access is enforced later by the AccessFeed
    /// filter on the loaded feeds.
    /// </summary>
    public void ValidatePrivileges() => WebUserContext.ValidatePrivilegesForAtLeastOneFeed();

    protected override async Task CreateChildControlsAsync()
    {
        FeedCache.Invalidate();

        // Active_Indicator descending puts active feeds (true) ahead of inactive ones, and names
        // order each part. Asset feeds are excluded here and from the type select below.
        var rawFeeds = (await DB.Feeds_GetFeedsAsync(true))
            .Where(f => f.FeedType_Name != "Asset")
            .Where(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.AccessFeed, f.Feed_Id))
            .OrderByDescending(f => f.Active_Indicator)
            .ThenBy(f => f.Feed_Name)
            .ToList();

        // Dashboard rows are keyed by Feed_Id so GetTableRows can look them up. A feed with no
        // entry shows zero counts.
        var dashboardFeeds = (await DB.Dashboards_GetDashboardInfoAsync(0, true))
            .DashboardFeeds
            .ToSortedList(f => f.Feed_Id);

        var feedGroups = await DB.FeedGroups_GetGroupsAsync();
        // This is decided on the access-filtered feeds before the query filters apply, so the
        // grouped layout stays even when the selected filters leave only ungrouped feeds.
        bool feedGroupsExist = rawFeeds.Any(f => f.FeedGroup_Id.HasValue);

        var feedTypeSelect = new Select(
            new Option("any", ""),
            (from v in Privobex.ProGet.Data.Domains.FeedTypes.GetValues()
             where v != "Asset"
             orderby v
             select v
             ).Select(v => new Option(FeedTypes.GetName(v), v))
            );

        var feedGroupSelect = new Select(
            new Option("any", ""),
            from g in feedGroups select new Option(g.FeedGroup_Name, g.FeedGroup_Id.ToString())
            );

        Element feedTable;
        if (!feedGroupsExist)
        {
            feedTable = new Div(
                new AhTable(
                    new AhTableHeaderRow("Name", "Packages", "Total Versions", "Downloads", "Feed Type", ""),
                    GetTableRows(FilterFeeds(rawFeeds), dashboardFeeds)
                )
            )
            {
                Class = "border-box"
            };
        }
        else
        {
            // Group names keyed by id. Key 0 is set to "Ungrouped" because GetValueOrDefault below
            // turns a null FeedGroup_Id into 0.
            var feedGroupNames = feedGroups.ToSortedList(fg => fg.FeedGroup_Id, fg => fg.FeedGroup_Name);
            feedGroupNames[0] = "Ungrouped";
            var container = new Div();
            // GroupBy keeps the order in which keys first appear. Groups are therefore listed in
            // the order of their first feed in the sorted list, not by group name or id.
            var groups = rawFeeds.GroupBy(f => f.FeedGroup_Id.GetValueOrDefault());
            foreach (var group in groups)
            {
                // Every group gets a container even if FilterFeeds removes all its feeds. In that
                // case GetTableRows fills the table with its "no feeds" row.
                container.Controls.Add(
                    new TitledContainer(
                        feedGroupNames[group.Key],
                        new AhTable(
                            new AhTableHeaderRow("Name", "Packages", "Total Versions", "Downloads", "Feed Type", ""),
                            GetTableRows(FilterFeeds(group), dashboardFeeds)
                        )
                    )
                );
            }

            feedTable = container;
        }

        // The keys match the query argument names FeedType and FeedGroupId, so the selects drive
        // those arguments.
        base.HeadContent.Add(new SimpleFilter(feedTable) { { "FeedType", feedTypeSelect }, { "FeedGroupId", feedGroupSelect } } );

        AhControls.Add(base.MainContent,
            new Banner(
                new BannerSection(new H1("Feeds")),
                new BannerSection("Feed type:", feedTypeSelect),
                new BannerSection("Feed group:", feedGroupSelect)
                ),
            new ContentContainer(
                new TabsAndButtonContainer(
                    new HollowTabs(
                        new Tab("Feeds", BuildUrl(), selected: true),
                        new Tab("Connectors", Pages.Connectors.ListConnectorsPage.BuildUrl()),
                        new Tab("Replication", ReplicationOverviewPage.BuildUrl()) { Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageReplication) }
                        ),
                    new MultiButtonLink(
                        new A(CreateNewFeedPage.BuildUrl(), "Create New Feed") { Visible = WebUserContext.CanCreateFeedInAtLeastOneFeedGroup() }
                    )
                ),
                feedTable
            )
            {
                Classes = { "feeds" }
            }
        );
    }

    /// <summary>
    /// Builds one six-column row per feed. Replication data is reloaded on every call, so in the
    /// grouped layout it is fetched once per group.
    /// </summary>
    private static AhTableRow[] GetTableRows(IEnumerable<Privobex.ProGet.Data.Tables.Feeds> rawFeeds, SortedList<int, DashboardFeeds> dashboardFeeds)
    {
        // Ids of feeds used by non-draft replications, which show the replication icon. A
        // replication with a null configuration adds no ids.
        var feedReplications = DB.FeedReplications_GetReplications()
            .Where(r => r.Draft_Indicator == false)
            .SelectMany(r => r.Configuration?.FeedIds ?? [])
            .ToHashSet();

        var rows = new List<AhTableRow>();
        foreach (var feed in rawFeeds)
        {
            try
            {
                dashboardFeeds.TryGetValue(feed.Feed_Id, out var dashboardFeed);
                var feedType = FeedTypes.GetName(feed.FeedType_Name);

                // Typed as object so it can be replaced by a link when the feed is active and its
                // type name resolves. Otherwise it stays plain text.
                var packageCount = (object)WUtil.FormatCount(dashboardFeed?.Package_Count ?? 0);
                if (feed.Active_Indicator && feedType != null)
                {
                    // Docker feeds link to their repository list, and all other types link to the
                    // local package list.
                    var feedUrl = feed.FeedType_Name == "Docker" ? ListRepositoriesPage.BuildUrl((FeedId)feed.Feed_Id) : ListLocalPackagesPage.BuildUrl(feed.Feed_Id);
                    packageCount = new A(feedUrl, packageCount.ToString());
                }

                rows.Add(
                    new AhTableRow(
                        GetFeedLinkCell(feed, dashboardFeed),
                        packageCount,
                        WUtil.FormatCount(dashboardFeed?.Version_Count ?? 0),
                        WUtil.FormatCount(dashboardFeed?.Package_Download_Count ?? 0),
                        new AhTableCell(feedType ?? "unknown", new A(ReplicationOverviewPage.BuildUrl()," ") { Class = "icon replication", Title = "This feed is configured for replication, click here to view the replication dashboard", Visible = feedReplications.Contains(feed.Feed_Id)}),
                        new ActionButtonContainer (
                            new A(ManageFeedPropertiesPage.BuildUrl((FeedId)feed.Feed_Id)," ") { Classes = { "icon", "edit" }, Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageFeed, feed.Feed_Id)}
                        )
                    )
                    {
                        DataId = feed.Feed_Id.ToString()
                    }
                );
            }
            catch (Exception ex)
            {
                // A failure on one feed is logged and replaced with an error row. This lets the
                // remaining feeds still render.
                Logger.Log(MessageLevel.Error, ex.Message, "Web", ex.ToString(), ex);
                // The error cell spans four columns, and with the type and empty action cells the
                // row keeps the table's six columns.
                rows.Add(
                    new AhTableRow(
                        new AhTableCell(new InfoBlock(InfoBlockType.Error, "Error loading feed " + feed.Feed_Name) { Solid = false}) { ColumnSpan = 4 },
                        feed.FeedType_Name ?? "unknown",
                        ""
                    )
                );
            }
        }

        // An empty input, or one where every feed was filtered out, gets a single row spanning all
        // six columns.
        if (rows.Count <= 0)
        {
            rows.Add(
                new AhTableRow(
                    new AhTableCell("There are no feeds available.") { ColumnSpan = 6 }
                )
            );
        }

        return [.. rows];
    }

    /// <summary>
    /// Lazily yields the feeds that match both query filters, so it is evaluated when GetTableRows
    /// enumerates it.
    /// </summary>
    private IEnumerable<Privobex.ProGet.Data.Tables.Feeds> FilterFeeds(IEnumerable<Privobex.ProGet.Data.Tables.Feeds> feeds)
    {
        foreach (var feed in feeds)
        {
            if (feed.FeedType_Name != AH.CoalesceString(this.FeedType, feed.FeedType_Name))
                continue;

            if (this.FeedGroupId != null && (feed.FeedGroup_Id != this.FeedGroupId))
                continue;

            yield return feed;
        }
    }

    /// <summary>
    /// Returns the plain feed link unless all of these hold: dashboard data exists, warnings or
    /// errors were detected, integrity checking is not None, and the user may manage the feed.
    /// </summary>
    internal static object GetFeedLinkCell(Privobex.ProGet.Data.Tables.Feeds feed, DashboardFeeds dashboardFeed)
    {
        var feedLink = new FeedLink(feed);
        if (dashboardFeed == null)
            return feedLink;
        if (!dashboardFeed.WarningsDetected_Indicator && !dashboardFeed.ErrorsDetected_Indicator)
            return feedLink;
        if (feed.FeedConfiguration.IntegrityCheck == Privobex.ProGet.Feeds.FeedIntegrityCheckOptions.None)
            return feedLink;

        if (!WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageFeed, feed.Feed_Id))
            return feedLink;

        return new AhTableCell(
            feedLink,
            " ",
            new InfoBlock(dashboardFeed.ErrorsDetected_Indicator ? InfoBlockType.Error : InfoBlockType.Warning, new A(FeedHealthReportPage.BuildUrl((FeedId)feed.Feed_Id), "Issues Detected"))
        );
    }
}
