/*
 * Renders a page listing the Docker-type feeds the current user may view, each as a link to its
 * browse page with an edit icon, plus a button that opens the create-registry modal.
 * CreateChildControlsAsync first awaits BuildTableAsync and then places the finished table under a
 * banner in the main content. Entry requires privileges on at least one feed, and BuildTableAsync
 * then narrows the list to feeds the user can view.
 */
using System.Linq;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Docker
{
    [CanonicalUrl("/containers")]
    [PageTitle("Container Registries")]
    internal sealed class DockerRegistriesPage : ProGetSimpleAsyncPageBase, IPrivilegesValidator
    {
        public static string BuildUrl() => BuildUrl<DockerRegistriesPage>();

        /// <summary>
        /// Admits the user when they hold privileges on any single feed; per-feed view checks
        /// happen later while the table rows are built.
        /// </summary>
        public void ValidatePrivileges() => WebUserContext.ValidatePrivilegesForAtLeastOneFeed();

        protected override async Task CreateChildControlsAsync()
        {
            var tableFeeds = await this.BuildTableAsync();

            // The create button shows for anonymous users or for users granted Feeds_ManageFeeds
            // without a feed scope; everyone else gets the table only.
            this.MainContent.Add(
                new Banner(
                    new BannerSection(new H1("Container Registries"))
                ),
                new ContentContainer(
                    tableFeeds,
                    new ActionButtonContainer(new OpenModalButtonLink(CreateDockerRegistryPage.BuildUrl(), "Create New Docker Registry")) { Visible = (WebUserContext.IsAnonymous || WebUserContext.IsAuthorizedForTask(SecuredTasks.Feeds_ManageFeeds)) }
                )
            );
        }

        private async Task<StyledTable> BuildTableAsync()
        {
            var tblFeeds = new StyledTable(new StyledTableHeaderRow("Name", new StyledTableHeaderCell()));

            var allFeeds = await new DB.Context(false).Feeds_GetFeedsAsync(true);
            // Keeps feeds the user may view that are of the Docker type. Every remaining feed has
            // the same type, so the first sort key ties and the active flag decides the order. For
            // example, fetched order [A inactive, B active, C active] becomes [B, C, A], because
            // LINQ ordering is stable.
            var feeds = allFeeds
                .Where(f => WebUserContext.IsAuthorizedForTask(SecuredTasks.Feeds_ViewFeeds, f.Feed_Id))
                .Where(f => f.FeedType_Name == FeedTypes.Docker)
                .OrderBy(f => f.FeedType_Name)
                .ThenBy(f => f.Active_Indicator ? 0 : 1)
                .ToList();

            foreach (var feed in feeds)
            {
                var lblFeedName = new A(BrowseFeedPage.BuildUrl(feed.Feed_Name), feed.Feed_Name);

                if (feed.Active_Indicator)
                {
                    FeedTypes.GetName(feed.FeedType_Name);
                }
                else
                {
                    // Inactive registries stay listed but are struck through.
                    lblFeedName.Style = "text-decoration: line-through";
                }

                // Each row holds the name link and an edit icon that is visible only when the user
                // can manage that particular feed.
                tblFeeds.Rows.Add(
                    new StyledTableRow(
                        lblFeedName,
                        new ActionButtonContainer( new A(ManageFeedPage.BuildUrl(feed.Feed_Id), " ")
                        {
                            Classes = { "icon", "edit" },
                            Visible = WebUserContext.IsAuthorizedForTask(SecuredTasks.Feeds_ManageFeeds, feed.Feed_Id)
                        })
                    )
                );
            }

            // With no visible Docker feeds, a single message row spans both columns.
            if (feeds.Count == 0)
                tblFeeds.Rows.Add(new StyledTableRow(new StyledTableCell("There are no Docker registries.") { ColumnSpan = 2 }));

            return tblFeeds;
        }
    }
}
