/*
 * Lists the Docker feeds the current user may consume, with a link to browse each one and, for
 * users allowed to manage it, an edit icon. Entry requires access to at least one feed. The table
 * is built first, then placed under the banner next to a button that opens the creation modal.
 * Inactive feeds stay in the list, but they are struck through and sorted after the active ones.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.Security;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.WebApplication.Pages.Feeds;

namespace Privobex.ProGet.WebApplication.Pages.Docker
{
    [CanonicalUrl("/containers")]
    [PageTitle("Containers")]
    internal sealed class DockerRepositoriesPage : ProGetSimpleAsyncPageBase, IPrivilegesValidator
    {
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<DockerRepositoriesPage>();
        }

        public void ValidatePrivileges()
        {
            WebUserContext.ValidatePrivilegesForAtLeastOneFeed();
        }

        protected override async Task CreateChildControlsAsync()
        {
            var tab = await this.BuildTableAsync();

            this.MainContent.Add(
                new Banner(new BannerSection(new H1("Containers"))),
                new ContentContainer(
                    tab,
                    new ActionButtonContainer(new OpenModalButtonLink(CreateDockerRepositoryPage.BuildUrl(), "Create New Docker Repository"))
                    {
                        // The create button appears for anonymous users or anyone holding the
                        // global ManageFeeds task; the creation page itself also demands
                        // ManageFeeds.
                        Visible = WebUserContext.IsAnonymous ||  WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageFeeds)
                    }
                )
            );
        }

        private async Task<StyledTable> BuildTableAsync()
        {
            var tblFeeds = new StyledTable(
                new StyledTableHeaderRow("Name", new StyledTableHeaderCell())
            );

            // Loads every feed including inactive ones and keeps only Docker feeds the user has
            // ConsumerAccess to on that specific feed id. All kept rows share the Docker type, so
            // the ordering puts active feeds (key 0) before inactive ones (key 1).
            var dockerfeeds = (from f in await new DB.Context(false).Feeds_GetFeedsAsync(includeInactive: true)
                               where WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ConsumerAccess, f.Feed_Id)
                               where f.FeedType_Name == FeedTypes.Docker
                               orderby f.FeedType_Name, f.Active_Indicator ? 0 : 1
                               select f).ToList();

            foreach (var feed in dockerfeeds)
            {
                var nameLink = new A(BrowseFeedPage.BuildUrl(feed.Feed_Name), feed.Feed_Name);
                // Inactive feeds are still listed and linked, but drawn with a strike-through.
                if (!feed.Active_Indicator)
                    nameLink.Style = "text-decoration: line-through";

                // The edit icon links to the feed's management page and is hidden unless the user
                // can manage that particular feed.
                tblFeeds.Rows.Add(
                    new StyledTableRow(
                        nameLink,
                        new ActionButtonContainer(
                            new A(ManageFeedPage.BuildUrl(feed.Feed_Id), " ")
                            {
                                Classes = { "icon", "edit" },
                                Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageFeeds, feed.Feed_Id)
                            }
                        )
                    )
                );
            }

            // With no visible feeds, one message row spanning both header columns stands in for
            // the empty table body.
            if (dockerfeeds.Count == 0)
            {
                tblFeeds.Rows.Add(
                    new StyledTableRow(
                        new StyledTableCell("There are no Docker repositories.")
                        {
                            ColumnSpan = 2
                        }
                    )
                );
            }

            return tblFeeds;
        }
    }
}
