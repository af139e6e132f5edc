/*
 * Lists the asset directories the current user may connect to, as a table with name, file count,
 * total size, last-modified date and an edit link. The data comes from two database calls: the
 * asset directory rows, and the replication configurations, whose non-draft feed ids mark which
 * directories get a visible replication icon. Opening the page requires privileges on at least one
 * feed, and each row is then filtered per feed. When no directories exist, an introductory info
 * box takes the place of the table. When some exist but none are visible, the table shows a single
 * permission message row.
 */
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Pages.Feeds.Manage;
using Privobex.ProGet.WebApplication.Pages.Replication;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Assets
{
    [PageTitle("Asset Directories")]
    [CanonicalUrl("/assets")]
    internal sealed class AssetDirectoriesPage : ProGetSimplePage, IPrivilegesValidator
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<AssetDirectoriesPage>();

        /// <summary>
        /// Checks privileges for at least one feed only; which directories actually appear is
        /// decided per feed in CreateChildControls.
        /// </summary>
        public void ValidatePrivileges()
        {
            WebUserContext.ValidatePrivilegesForAtLeastOneFeed();
        }

        protected override void CreateChildControls()
        {
            var allConfiguredFeeds = DB.Assets_GetAssetDirectories();

            // Rows are grouped by feed type name first, and the active/inactive ordering applies
            // only within each type group.
            var feeds = allConfiguredFeeds
                .Where(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ConnectToFeed, f.Feed_Id))
                .OrderBy(f => f.FeedType_Name)
                .ThenBy(f => (bool)f.Active_Indicator ? 0 : 1) // to put inactive last
                .ToList();

            // Collects into a set every feed id named by any non-draft replication, so each row
            // can test membership directly; an id listed in several replications is stored once.
            var replicatingIds = DB.FeedReplications_GetReplications()
                .Where(r => (bool)!r.Draft_Indicator) // ignores drafts
                .SelectMany(r => r.Configuration.FeedIds)
                .ToHashSet();

            var feedsTable = new AhTable(
                new AhTableHeaderRow("Directory", "Files", "Total Size", "Last Modified", ""),
                []
            );

            foreach (var feed in feeds)
            {
                // Links to browsing the directory root without recursion; inactive directories are
                // struck through, and a non-empty description becomes the hover title.
                Element feedElem = new SimpleHtml.A(BrowseAssetsPage.BuildUrl(feed.Feed_Name, path: null, recursive: false), feed.Feed_Name);
                if ((bool)!feed.Active_Indicator)
                    feedElem.Style = "text-decoration: line-through";
                if (!string.IsNullOrEmpty(feed.Feed_Description))
                    feedElem.Title = feed.Feed_Description;

                // Only directories with replication XML get wrapped in a cell with the icon, and
                // the icon stays hidden unless a non-draft replication lists this feed, so a
                // directory covered only by draft replications shows no icon.
                if (feed.ReplicationConfiguration_Xml != null)
                {
                    feedElem = new AhTableCell(
                        feedElem,
                        new SimpleHtml.A(ReplicationOverviewPage.BuildUrl(), " ")
                        {
                            Class = "icon replication",
                            Title = "This asset directory is configured for replication, click here to view the replication dashboard",
                            Visible = replicatingIds.Contains(feed.Feed_Id)
                        }
                    );
                }

                // Null counts and sizes are shown as zero; the edit icon is visible only to users
                // who can manage this particular feed.
                feedsTable.AddRow(new AhTableRow(
                    feedElem,
                    WUtil.FormatCount(feed.Total_AssetItem_Count ?? 0),
                    WUtil.FormatSize(feed.Total_AssetItem_Size ?? 0),
                    feed.Last_Modified_Date,
                    new ActionButtonContainer(
                        new SimpleHtml.A(ManageFeedPropertiesPage.BuildUrl(feed.Feed_Id), " ")
                        {
                            Classes = { "icon", "edit" },
                            Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageFeeds, feed.Feed_Id)
                        }
                    )
                ));
            }

            // Tells "nothing configured" apart from "nothing visible": if directories exist but
            // the user may see none, one row spanning all five columns explains this instead of
            // leaving the table empty.
            if (allConfiguredFeeds.Count > 0 && feeds.Count == 0)
            {
                feedsTable.AddRow(new AhTableRow(
                    new AhTableCell("You do not have permission to view any of the configured asset directories.") { ColumnSpan = feedsTable.ColumnCount }
                ));
            }

            // Exactly one of the info box and the table is visible, chosen by whether any
            // directory is configured regardless of the user's permissions; both contain the same
            // create button, passed through ToSecuredLink for ManageFeeds.
            this.MainContent.Add(
                new Banner(
                    new BannerSection(new SimpleHtml.H1("Asset Directories"))
                ),
                new ContentContainer(
                    new InfoBox(InfoBoxType.Normal,
                            new SimpleHtml.H2("Asset Directories in ProGet"),
                            new SimpleHtml.P("An asset directory is a like a feed, except for regular files instead of packages or container images. You can upload any type of file to an asset feed, access those files from a web browser or the RESTful API, and use features like versioning, custom cache headers, cloud storage, replication, and retention rules to help manage those files. See the ", PrivobexDocsLink.Assets("Assets Directory"), " documentation to learn more."),
                            new ActionButtonContainer(AhControls.ToModalLink(new ButtonLink(CreateNewFeedModalPage.BuildUrl(FeedType.Asset), "Create New Asset Directory")).ToSecuredLink(ProGetSecuredTask.ManageFeeds))
                        )
                    { Visible = allConfiguredFeeds.Count == 0 },
                    new SimplePageControl(
                        feedsTable,
                        new ActionButtonContainer(AhControls.ToModalLink(new ButtonLink(CreateNewFeedModalPage.BuildUrl(FeedType.Asset), "Create New Asset Directory")).ToSecuredLink(ProGetSecuredTask.ManageFeeds))
                    ) { Visible = allConfiguredFeeds.Count > 0 }
                )
            );
        }
    }
}
