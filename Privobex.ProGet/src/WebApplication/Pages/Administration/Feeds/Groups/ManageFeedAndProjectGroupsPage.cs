/*
 * Lists every feed & project group with counts of its feeds and projects. Each row links to the
 * edit modal, to the feed and project lists filtered by the group, and to the delete modal. A
 * button opens the create modal. Rows come lazily from GetTableRows and are materialised by
 * ToArray when the table is built.
 */
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Pages.Projects;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Microsoft.AspNetCore.Http;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Groups;

[PageTitle("Manage Feed & Project Groups")]
[CanonicalUrl("/administrations/feeds/feed-groups")]
[SecuredTaskRequired(ProGetSecuredTask.AdminFeeds)]
internal sealed class ManageFeedAndProjectGroupsPage : ProGetSimplePage
{
    public static string BuildUrl()
    {
        return HttpArgumentProvider.BuildUrl<ManageFeedAndProjectGroupsPage>();
    }

    protected override void CreateChildControls()
    {
        // DefaultIfEmpty puts in a single row spanning all four columns when no groups exist, so
        // the table is never empty.
        this.MainContent.Add(
            new SimpleAdministrationBanner(this.Title),
            new ContentContainer(
                InfoBox.Info("Feed & Project Groups are used to visually group related items in UI as well as define permissions that are shared across all feeds in the group."),
                new AhTable(
                    new AhTableHeaderRow("Name", "Feeds", "Projects", string.Empty),
                    GetTableRows()
                        .DefaultIfEmpty(new AhTableRow(new AhTableCell("No groups have been created.") { ColumnSpan = 4 }))
                        .ToArray()
                ),
                new ActionButtonContainer(
                    new ButtonLink(CreateOrEditFeedGroupPage.BuildUrl(), "Create Feed & Project Group").ToModalLink()
                )
            )
        );
    }

    /// <summary>
    /// An iterator, so its three queries run only when the caller starts enumerating, here at
    /// ToArray.
    /// </summary>
    private static IEnumerable<AhTableRow> GetTableRows()
    {
        var groups = DB.FeedGroups_GetGroups();
        // Feeds with no group are filtered out first, so the ?? 0 fallback is never reached. A
        // lookup returns an empty sequence for a missing key, so a group without members counts 0
        // instead of throwing.
        var feeds = DB.Feeds_GetFeeds().Where(f => f.FeedGroup_Id != null).ToLookup(f => f.FeedGroup_Id ?? 0);
        var projects = DB.Projects_GetProjects().Where(f => f.FeedGroup_Id != null).ToLookup(p => p.FeedGroup_Id ?? 0);

        foreach (var group in groups)
        {
            // For example, a group with two feeds and no projects shows "2 feeds" and "0
            // projects".
            var feedCount = feeds[group.FeedGroup_Id].Count();
            var projectCount = projects[group.FeedGroup_Id].Count();

            yield return new AhTableRow(
                new SimpleHtml.A(CreateOrEditFeedGroupPage.BuildUrl(group.FeedGroup_Id), group.FeedGroup_Name).ToModalLink(),
                new SimpleHtml.A(ListFeedsPage.BuildUrl(feedGroupId: group.FeedGroup_Id), $"{feedCount} feeds"),
                new SimpleHtml.A(ListProjectsPage.BuildUrl(feedGroupId: group.FeedGroup_Id), $"{projectCount} projects"),
                new ActionButtonContainer(
                    new SmallDeleteButton(DeleteFeedGroupPage.BuildUrl(group.FeedGroup_Id))
                )
            );
        }
    }
}
