/*
 * Builds the feed list page by loading feeds, dropping Asset feeds and any feed the user lacks
 * ManageFeed_Reports on, and pairing each remaining feed with its dashboard counts. When no
 * visible feed belongs to a group the feeds render as one table; otherwise each group gets a
 * titled table of its own. The FeedType and FeedGroupId query arguments narrow the rows through
 * GetFilteredFeeds. GetTableRows turns each feed into a six-column row and uses GetHealthElements
 * for the name cell. The banner's type and group selects feed a SimpleFilter over the rendered
 * view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Migrations;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Controls.Security;
using Privobex.ProGet.WebApplication.Pages.Connectors;
using Privobex.ProGet.WebApplication.Pages.Docker;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Pages.Replication;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.Security;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Xvfs;

#nullable restore
namespace Privobex.ProGet.WebApplication.Pages.Feeds
{
    using Feeds = global::Privobex.ProGet.Data.Tables.Feeds;

    /// <summary>
    /// Entry needs only privileges on at least one feed, through ValidatePrivileges; which feeds
    /// appear is decided per feed inside CreateChildControlsAsync.
    /// </summary>
    [PageTitle("Feeds")]
    [CanonicalUrl("/feeds")]
    internal sealed class ListFeedsPage : ProGetSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Optional; GetFilteredFeeds compares it with each feed's FeedType_Name, and the banner's
        /// "any" option carries an empty string.
        /// </summary>
        [QueryStringArgument (IsOptional = true)]
        public string FeedType { get; set; }

    
        /// <summary>
        /// Optional; when set, only feeds in exactly this group pass, so ungrouped feeds drop out.
        /// </summary>
        [QueryStringArgument (IsOptional = true)]
        public int? FeedGroupId { get; set; }

    
        /// <summary>
        /// Both arguments default to null, so BuildUrl() gives the unfiltered list used by the
        /// Feeds tab.
        /// </summary>
        public static string BuildUrl(string feedType = null, int? feedGroupId = default) => HttpArgumentProvider.BuildUrl<ListFeedsPage>(new SimplePageBase.Arg("FeedType", feedType),new SimplePageBase.Arg("FeedGroupId", feedGroupId));
        public void ValidatePrivileges() => WebUserContext.ValidatePrivilegesForAtLeastOneFeed();
    
        protected override async Task CreateChildControlsAsync()
        {
            FeedCache.Invalidate();
    
            // Ordering by the boolean Active_Indicator descending puts active feeds before
            // inactive ones, with names sorted within each half.
            var rawFeeds = (await DB.Feeds_GetFeedsAsync(YNIndicator.Yes))
                .Where(f => f.FeedType_Name != "Asset")
                .Where(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageFeed_Reports, f.Feed_Id))
                .OrderByDescending(f => f.Active_Indicator)
                .ThenBy(f => f.Feed_Name)
                .ToList();
    
            // Keyed by Feed_Id so each row can look up its counts; a feed with no entry shows zero
            // counts.
            var dashboardFeeds = (await DB.Dashboards_GetDashboardInfoAsync(0, YNIndicator.Yes)).DashboardFeeds.ToSortedList(f => f.Feed_Id);
    
            var feedGroups = await DB.FeedGroups_GetGroupsAsync();
            // Decided on the feeds before the query filters apply, so the grouped layout stays
            // even when a filter leaves only ungrouped feeds.
            var showGroupColumn = rawFeeds.Any(f => f.FeedGroup_Id != null);
    
            // Asset is left out here as well, matching its removal from the list above.
            var feedTypeSelect = new Select(new Option("any", string.Empty), FeedTypes.GetValues().Where(v => v != "Asset").OrderBy(v => v).Select(v => new Option(FeedTypes.GetName(v), v)));
            var feedGroupSelect = new Select(new Option("any", string.Empty), feedGroups.Select(g => new Option(g.FeedGroup_Name, g.FeedGroup_Id.ToString())));
            Element mainView = null;
            if (!showGroupColumn)
            {
                mainView = new AhTable(
                    new AhTableHeaderRow("Name", "Packages", "Total Versions", "Downloads", "Feed Type", ""),
                    GetTableRows(GetFilteredFeeds(rawFeeds), dashboardFeeds)
                );
            }
            else
            {
                // Ungrouped feeds are collected under key 0 below, and that key is given the
                // "Ungrouped" title here.
                var groupNames = feedGroups.ToSortedList(g => g.FeedGroup_Id, g => g.FeedGroup_Name);
                groupNames[0] = "Ungrouped";
                var dir = new Div();
                // GroupBy keeps the order in which keys first appear, so groups follow the
                // active-then-name order of their first feed.
                foreach (var grouping in rawFeeds.GroupBy(static f => f.FeedGroup_Id ?? 0))
                {
                    // A group whose feeds are all removed by the filters still gets its title, and
                    // its table shows the "no feeds" row.
                    dir.Controls.Add(
                        new TitledContainer(groupNames[grouping.Key]),
                        new AhTable(
                            new AhTableHeaderRow("Name", "Packages", "Total Versions", "Downloads", "Feed Type", ""),
                            GetTableRows(GetFilteredFeeds(grouping), dashboardFeeds)
                        )
                    );
                }
                mainView = dir;
            }
    
            // The keys given to the filter are the same names as the FeedType and FeedGroupId
            // query properties.
            var filterUI = new SimpleFilter(mainView);
            filterUI.Add("FeedType", feedTypeSelect);
            filterUI.Add("FeedGroupId", feedGroupSelect);
            this.HeadContent.Add(filterUI);
            this.MainContent.Add(
                new Banner(
                    new BannerSection(
                        new H1("Feeds")
                    ),
                    new BannerSection("Feed type:", feedTypeSelect),
                    new BannerSection("Feed group:", feedGroupSelect)
                ),
                new ContentContainer(
                    new HollowTabs (
                        new Tab("Feeds", BuildUrl(), selected: true),
                        new Tab("Connectors", ListConnectorsPage.BuildUrl()) ,
                        new Tab("Replication", ReplicationOverviewPage.BuildUrl()) {
                            Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Admin_Replication)
                        }
                    ),
                    mainView,
                    new Br(),
                    new ActionButtonContainer(
                        new ButtonLink(CreateNewFeedPage.BuildUrl(), "Create New Feed")
                    ) {
                        // Shown only when the user may create a feed in at least one feed group.
                        Visible = WebUserContext.CanCreateFeedInAtLeastOneFeedGroup()
                    }
                ){Classes = { "feeds" }}
            );
        }
    
        private IEnumerable<Feeds> GetFilteredFeeds(IEnumerable<Feeds> feeds)
        {
            foreach (var fd in feeds)
            {
                if (fd.FeedType_Name != AH.CoalesceString(this.FeedType, fd.FeedType_Name)) continue;
                if (this.FeedGroupId != null && fd.FeedGroup_Id != this.FeedGroupId) continue;
                yield return fd;
            }
        }
        private static AhTableRow[] GetTableRows(IEnumerable<Feeds> rawFeeds, SortedList<int, DashboardFeeds> dashboardFeeds)
        {
            // This runs once per call, so the grouped view reads replications once for each group;
            // draft replications and those with no configuration add no ids.
            var feedReplicationFeedIdLookup = DB.FeedReplications_GetReplications()
                .Where(r => !r.Draft_Indicator)
                .SelectMany(r => r.Configuration?.FeedIds ?? Array.Empty<int>())
                .ToHashSet();
    
    
            var rows = new List<AhTableRow>();
            foreach (var feed in rawFeeds)
            {
                // A failure on one feed is logged and replaced by an error row, so the remaining
                // feeds still render.
                try
                {
                    // When the feed has no dashboard entry, dashboardFeed stays null and the
                    // counts below fall back to 0.
                    dashboardFeeds.TryGetValue(feed.Feed_Id, out var dashboardFeed);
    #pragma warning disable CS0618
                    // A null type name means the feed's type is not recognised: its count stays
                    // plain text and its type cell reads "unknown".
                    var feedType = FeedTypes.GetName(feed.FeedType_Name);
    #pragma warning restore CS0618
                    object packageCountElement = (dashboardFeed?.Package_Count ?? 0).FormatCount();
                    if (feed.Active_Indicator && feedType != null)
                    {
                        // Docker feeds link to their repository list, and every other type links
                        // to its local package list.
                        var url = feed.FeedType_Name == "Docker"
                            ? ListRepositoriesPage.BuildUrl((FeedId)feed.Feed_Id)
                            : ListLocalPackagesPage.BuildUrl(feed.Feed_Id);
    
                        packageCountElement = new A(url, packageCountElement.ToString() ?? string.Empty);
                    }
    
                    rows.Add(
                        new AhTableRow(
                            GetHealthElements(feed, dashboardFeed),
                            packageCountElement,
                            (dashboardFeed?.Version_Count ?? 0).FormatCount(),
                            (dashboardFeed?.Package_Download_Count ?? 0L).FormatCount(),
                           new AhTableCell(
                                feedType ?? "unknown",
                                new A(ReplicationOverviewPage.BuildUrl(), " ")
                                {
                                    Class = "icon replication",
                                    Title = "This feed is configured for replication, click here to view the replication dashboard",
                                    Visible = feedReplicationFeedIdLookup.Contains(feed.Feed_Id)
                                }
                            ),
                           new ActionButtonContainer(
                                new A(Manage.ManageFeedPropertiesPage.BuildUrl((FeedId)feed.Feed_Id), " ")
                                    .AddClasses("icon", "edit")
                                    .ToPageElement(e => e.Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageFeed_Properties, feed.Feed_Id))
                            )
                        ) { DataId = feed.Feed_Id.ToString() }
                    );
                }
                catch (Exception ex)
                {
                    Logger.Log(MessageLevel.Error, ex.Message, "Web", ex.ToString(), ex);
                    rows.Add(
                        new AhTableRow(
                            new AhTableCell(
                                new InfoBlock(
                                    InfoBlockType.Error,
                                    "Error loading feed " + feed.Feed_Name
                                ){Solid = false}
                            ) {
                                // Four spanned cells plus the type and blank cells make the six
                                // columns of the header.
                                ColumnSpan = 4
                            },
                            feed.FeedType_Name ?? "unknown",
                            ""
                        )
                    );
                }
            }
    
            // Covers both an empty input and every feed filtered away, with one cell spanning all
            // six columns.
            if (rows.Count == 0)
            {
                rows.Add(
                    new AhTableRow(
                        new AhTableCell("There are no feeds available.")
                        {
                            ColumnSpan = 6
                        }
                    )
                );
            }
    
            return rows.ToArray();
        }
    
        /// <summary>
        /// The name link is returned alone unless dashboard data flags warnings or errors. Errors
        /// take precedence over warnings for the block style, and the "Issues Detected" link is
        /// hidden unless health checks are enabled in configuration.
        /// </summary>
        internal static object GetHealthElements(Feeds feed, DashboardFeeds dashboardFeed)
        {
            var nameLink = new FeedLink(feed);
            if ((dashboardFeed == null) || (!dashboardFeed.WarningsDetected_Indicator && !dashboardFeed.ErrorsDetected_Indicator))
                return nameLink;
    
            return new AhTableCell(
                nameLink,
                " ",
                new InfoBlock(
                    dashboardFeed.ErrorsDetected_Indicator ? InfoBlockType.Error : InfoBlockType.Warning,
                    new A(FeedHealthReportPage.BuildUrl((FeedId)feed.Feed_Id), "Issues Detected")
                ){Visible = ProGetConfig.Feeds.RunHealthChecks}
            );
        }
        #pragma warning restore CS8618
    }
}
