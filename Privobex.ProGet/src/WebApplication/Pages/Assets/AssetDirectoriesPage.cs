/*
 * Shows the asset directories the current user may view in a table, with active directories first
 * and each group sorted by name. One database call supplies the row data. A second call collects
 * the feed ids used by non-draft replications, so the replication icon appears only for
 * directories that are really part of one. If no directories exist, an info box with a create
 * button replaces the table. If some exist but the user may see none of them, the table holds a
 * single explanatory row.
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
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Assets;

[CanonicalUrl("/assets")]
[PageTitle("Asset Directories")]
internal sealed class AssetDirectoriesPage : ProGetSimplePage, IPrivilegesValidator
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<AssetDirectoriesPage>();

    /// <summary>
    /// Entry to the page only requires privileges on at least one feed. The view check for each
    /// directory happens later, while the list is built.
    /// </summary>
    public void ValidatePrivileges()
    {
        WebUserContext.ValidatePrivilegesForAtLeastOneFeed();
    }

    protected override void CreateChildControls()
    {
        var feedList = DB.Assets_GetAssetDirectories();

        // Feeds are filtered by ViewPackages permission and then ordered active (key 0) before
        // inactive (key 1), by name within each group. For example, active B and active Z come
        // before inactive A.
        var feedsToDisplay = feedList
            .Where(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ViewPackages, f.Feed_Id, null))
            .OrderBy(f => (bool)f.Active_Indicator ? 0 : 1)
            .ThenBy(f => f.Feed_Name)
            .ToList();

        // Draft replications are skipped. The ids go into a HashSet because every table row checks
        // membership.
        var replicatedFeedIds = DB.FeedReplications_GetReplications()
            .Where(r => r.Draft_Indicator == false)
            .SelectMany(r => r.Configuration.FeedIds)
            .ToHashSet();
        var feedTable = new AhTable(
            new AhTableHeaderRow("Directory", "Files", "Total Size", "Last Modified", ""),
            []
        );
        foreach (var feed in feedsToDisplay)
        {
            Element nameLink = new A(BrowseAssetsPage.BuildUrl(feed.Feed_Name, null, false), feed.Feed_Name);
            // Inactive directories stay in the list but are shown struck through.
            if (!(bool)feed.Active_Indicator)
                nameLink.Style = "text-decoration: line-through";
            if (!string.IsNullOrEmpty(feed.Feed_Description))
                nameLink.Title = feed.Feed_Description;
            // A directory with replication XML gets a cell that wraps the link and an icon. The
            // icon is visible only if a non-draft replication actually includes this feed id.
            if (feed.ReplicationConfiguration_Xml is not null)
            {
                nameLink = new AhTableCell(
                    nameLink,
                    new A(ReplicationOverviewPage.BuildUrl(), " ")
                    {
                        Class = "icon replication",
                        Title = "This asset directory is configured for replication, click here to view the replication dashboard",
                        Visible = replicatedFeedIds.Contains(feed.Feed_Id),
                    }
                );
            }

            // Null counts and sizes are shown as zero. The edit button appears only for users
            // allowed to manage this particular feed.
            feedTable.AddRow(
                new AhTableRow(
                    nameLink,
                    WUtil.FormatCount(feed.Total_AssetItem_Count ?? 0),
                    WUtil.FormatSize(feed.Total_AssetItem_Size ?? 0),
                    feed.Last_Modified_Date,
                    new ActionButtonContainer(
                        new A(ManageFeedPropertiesPage.BuildUrl(feed.Feed_Id), " ") { Classes = { "icon", "edit" }, Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageFeed, feed.Feed_Id, null) }
                    )
                )
            );
        }

        // Comparing the unfiltered count with the filtered count separates "no directories exist"
        // from "none you may see". The message cell spans every column of the table.
        if (feedList.Count > 0 && feedsToDisplay.Count == 0)
        {
            feedTable.AddRow(
                new AhTableRow(
                    new AhTableCell("You do not have permission to view any of the configured asset directories.")
                    {
                        ColumnSpan = feedTable.ColumnCount
                    }
                )
            );
        }

        this.MainContent.Add(
            new Banner(new BannerSection(new H1("Asset Directories"))),
            new ContentContainer(
                new InfoBox(
                    default(InfoBoxType),
                    new H2("Asset Directories in ProGet"),
                    new P("An asset directory is a like a feed, except for regular files instead of packages or container images. You can upload any type of file to an asset feed, access those files from a web browser or the RESTful API, and use features like versioning, custom cache headers, cloud storage, replication, and retention rules to help manage those files. See the ", PrivobexDocsLink.Assets("Assets Directory"), " documentation to learn more."),
                    new ActionButtonContainer(new ButtonLink(CreateNewFeedModalPage.BuildUrl(FeedType.Asset), "Create New Asset Directory").ToModalLink().ToSecuredLink(ProGetSecuredTask.ManageFeed))
                )
                {
                    // The info box and the table container switch on whether any directory exists
                    // at all, not on how many are visible. So a user who can see none of them
                    // still gets the table with its message row.
                    Visible = feedList.Count == 0
                },
                new Div(
                    feedTable,
                    new ActionButtonContainer(new ButtonLink(CreateNewFeedModalPage.BuildUrl(FeedType.Asset), "Create New Asset Directory").ToModalLink().ToSecuredLink(ProGetSecuredTask.ManageFeed))
                )
                {
                    Visible = feedList.Count > 0,
                    Class = "border-box"
                }
            )
        );
    }
}
