/*
 * Lists every feed the user may view, with package, version and download counts, a type label and
 * a replication icon. The list can be filtered by the optional FeedType query argument through a
 * select wired to SimpleFilter. BuildTable joins two queries. One is the full feed records keyed
 * by id, used for NuGet configuration and replication XML. The other is dashboard statistics,
 * filtered by permission and type. Feeds that are inactive, or whose type is not recognised, are
 * struck through, and their package count is not linked.
 */
using System;
using System.Linq;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Replication;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Feeds
{
    [CanonicalUrl("/feeds")]
    [PageTitle("Feeds")]
    internal sealed class FeedsOverviewPage : ProGetSimplePageBase, IPrivilegesValidator
    {
        [QueryStringArgument(IsOptional = true)]
        public string FeedType { get; set; }

        public static string BuildUrl(string feedType = null)
        {
            return BuildUrl<FeedsOverviewPage>(Arg("FeedType", feedType));
        }

        public void ValidatePrivileges()
        {
            WebUserContext.ValidatePrivilegesForAtLeastOneFeed();
        }

        protected override void CreateChildControls()
        {
            var tblLicenses = this.BuildTable();

            // The options are "any" with an empty value, then every feed type except Asset, Docker
            // and Deployment, ordered by display name. Each option's value is the type code, which
            // is then compared against FeedType_Name.
            var selFeedTypes = new Select(
                new Option("any", string.Empty),
                from value in 
                from val in FeedTypes.GetValues()
                where val != FeedTypes.Asset && val != FeedTypes.Docker && val != FeedTypes.Deployment
                select new { value = val, name = FeedTypes.GetName(val) }
                orderby value.name
                select new Option(value.name, value.value)
            );

            // The filter key "FeedType" matches the query-string property name, which connects the
            // select to the FeedType argument that BuildTable reads.
            this.HeadContent.Add(
                new SimpleFilter(tblLicenses)
                {
                    { "FeedType", selFeedTypes }
                }
            );

            this.MainContent.Add(
                new Banner(
                    new BannerSection(new H1("Feeds")),
                    new BannerSection("Feed type:", selFeedTypes)
                ),
                new ContentContainer(
                    new HollowTabs(
                        new Tab("Feeds", BuildUrl(), true),
                        new Tab("Connectors", Connectors.ConnectorsOverviewPage.BuildUrl())
                    ),
                    tblLicenses,
                    new ActionButtonContainer(new OpenModalButtonLink(CreateFeedPage.BuildUrl(), "Create New Feed"))
                    {
                        Visible = (WebUserContext.IsAnonymous || WebUserContext.IsAuthorizedForTask(SecuredTasks.Feeds_ManageFeeds))
                    }
                )
            );
        }

        private StyledTable BuildTable()
        {
            var table = new StyledTable(new StyledTableHeaderRow("Name", "Packages", "Total Versions", "Downloads", "Feed Type", new StyledTableHeaderCell()));
            // Keyed by Feed_Id so each dashboard row can find its full feed record. Every
            // dashboard feed is expected to appear here, because the indexer is used without a
            // check.
            var dbFeeds = DB.Feeds_GetFeeds(true).ToSortedList(f => f.Feed_Id, f => f);
            // A null or empty FeedType means no type filter. Otherwise only feeds whose type name
            // equals it exactly are kept, after the per-feed view check.
            var dbFeedTypes = DB.Dashboards_GetDashboardInfo(0, true).DashboardFeeds.Where(f => WebUserContext.IsAuthorizedForTask(SecuredTasks.Feeds_ViewFeeds, f.Feed_Id)).Where(f => string.IsNullOrEmpty(this.FeedType) || f.FeedType_Name == this.FeedType).ToList();

            foreach (var feed in dbFeedTypes)
            {
                // Holds either a plain string type name or an italic element, depending on the
                // branch taken below.
                object lblFeedType;

                var lbnFeedLink = new FeedLink(feed.FeedType_Name, feed.Feed_Name);
                bool isFeedActive = feed.Active_Indicator;

                if(feed.Active_Indicator)
                {
                    try
                    {
                        // GetName throws ArgumentOutOfRangeException for a type it does not know.
                        // The catch then shows the raw type name in italics, strikes the link
                        // through and treats the feed as inactive, so its package count is not
                        // linked.
                        lblFeedType = FeedTypes.GetName(feed.FeedType_Name);
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        lblFeedType = new I(feed.FeedType_Name);
                        lbnFeedLink.Style = "text-decoration: line-through";
                        isFeedActive = false;
                    }

                    // For a NuGet feed that uses legacy versioning, " (Quirks)" is appended. If
                    // GetName returned "X", the cell reads "X (Quirks)".
                    if(FeedTypes.IsNuGetType(feed.FeedType_Name))
                    {
                        var config = NuGetFeedConfig.FromTable(dbFeeds[feed.Feed_Id]);
                        if (config.UseLegacyVersioning)
                        {
                            lblFeedType = lblFeedType + " (Quirks)";
                        }
                    }
                }
                else
                {
                    lblFeedType = new I("inactive feed");
                    lbnFeedLink.Style = "text-decoration: line-through";
                }

                
                // The package count links to the packages overview only for feeds still considered
                // active. Inactive feeds, or feeds of unknown type, show the count as plain text.
                // Missing counts display as zero.
                table.Rows.Add(
                    new StyledTableRow(
                        lbnFeedLink,
                        isFeedActive ? new A(PackagesOverviewPage.BuildUrl(feed.Feed_Id), WUtil.FormatCount(feed.Package_Count ?? 0)) : (ISimpleControl)new Span(WUtil.FormatCount(feed.Package_Count ?? 0)),
                        WUtil.FormatCount(feed.Version_Count ?? 0),
                        WUtil.FormatCount(feed.Package_Download_Count ?? 0),
                        new StyledTableCell(lblFeedType, this.GetReplicationIcon(dbFeeds[feed.Feed_Id].ReplicationConfiguration_Xml)),
                        new ActionButtonContainer( new A(ManageFeedPage.BuildUrl(feed.Feed_Id), " ")
                        {
                            Classes = { "icon", "edit" },
                            Visible = WebUserContext.IsAuthorizedForTask(SecuredTasks.Feeds_ManageFeeds, feed.Feed_Id)
                        })
                    )
                );
            }

            if (dbFeedTypes.Count == 0)
                table.Rows.Add(new StyledTableRow(new StyledTableCell("There are no feeds available.") { ColumnSpan = 5 }));

            return table;
        }

        /// <summary>
        /// Returns an empty string for a null XML value, and also when the XML does not deserialize
        /// to an active FeedReplicationConfiguration. Otherwise it returns a link to the
        /// replication dashboard.
        /// </summary>
        private object GetReplicationIcon(string xml)
        {
            if(xml == null)
            {
                return string.Empty;
            }
            // Any failure while deserializing is caught and ignored. A malformed configuration
            // therefore yields no icon instead of breaking the whole table.
            try
            {
                if (Persistence.DeserializeFromPersistedObjectXml(xml) is Privobex.ProGet.Feeds.FeedReplicationConfiguration config && config.Active)
                {
                    return new A(ReplicationOverviewPage.BuildUrl(), " ")
                    {
                        Class = "icon replication",
                        Attributes =
                        {
                            { "title", "This feed is configured for feed replication, click here to view the replication dashboard" }
                        }
                    };
                }
            }
            catch
            {
            }
            return string.Empty;
        }
    }
}
