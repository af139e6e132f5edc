/*
 * Renders a modal that confirms and then deletes the Docker repository named by the RepositoryId
 * query argument. CreateChildControls loads the repository first. It stops early when the
 * repository is missing or the user lacks ManageFeed on its feed. Otherwise it builds a warning, a
 * Helm chart notice that is shown only when needed, and a delete button. The button's postback
 * handler deletes the repository through the Docker feed and sets the Helm chart metadata rebuild
 * flag. It then invalidates the configuration cache and closes the modal onto the repository list.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.AdminLte;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories
{
    [ModalPage]
    [PageTitle("Delete Repository")]
    [CanonicalUrl("/docker-pages/repositories/delete")]
    internal sealed class DeleteRepositoryPage : ProGetSimplePage, IPrivilegesValidator
    {
        [QueryStringArgument]
        public int RepositoryId { get; set; }

        /// <summary>
        /// The repository id goes into the query string; RepositoryHeader uses this for both its
        /// delete and delete-cached links.
        /// </summary>
        public static string BuildUrl(int repositoryId) => HttpArgumentProvider.BuildUrl<DeleteRepositoryPage>(Arg(nameof(RepositoryId), repositoryId));

        protected override void CreateChildControls()
        {
            // If the repository is missing, a notice and a close button are shown; if the user
            // lacks ManageFeed, the modal closes. Neither case shows a delete button.
            var repository = DB.DockerImages_GetRepository(this.RepositoryId);
            if (repository is null)
            {
                this.MainContent.Add(
                    InfoBox.Warning(new P("The repository was not found.")),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
                return;
            }
            if (!UserContext.Current.CanPerformTask(PrivilegeName.ManageFeed, repository.Feed_Id))
            {
                this.CloseModalWindow(ListRepositoriesPage.BuildUrl(repository.Feed_Id));
                return;
            }

            var btnDelete = new PostBackButtonLink
            {
                InnerText = "Delete Repository",
                ClickAsync = async () =>
                {
                    // The handler uses the repository captured above, and the feed is disposed
                    // when the handler returns.
                    using var feed = DockerFeed.GetDockerFeed(repository.Feed_Id);
                    await feed.DeleteRepositoryAsync(repository);
                    // The flag is stored as the string form of true, and it is written before the
                    // cache invalidation.
                    await DB.Configuration_SetValueAsync("Feeds.TriggerHelmChartMetadataRebuild", true.ToString());
                    ProGetConfig.InvalidateCache();

                    // The redirect uses the feed's id, which was obtained from repository.Feed_Id
                    // above.
                    this.CloseModalWindow(ListRepositoriesPage.BuildUrl(feed.FeedId));
                },
            };

            var warning = InfoBox.Warning(
                new H2("Confirm Repository Delete"),
                new P("Are you sure want to delete the " + repository.Repository_Name + " repository, and all of the tags and images it contains?"),
                new P("This cannot be undone")
            );

            var helmChartNotification = new InfoBox(InfoBoxType.Information,
                new H2("Repository Associated With Helm Charts"),
                new P("This repository has tags associated with helm charts.  Removing this repository will unlink it from the associated helm charts.")
            )
            { 
                Visible = (repository.HelmChartCount ?? 0) > 0 
            };

            // The delete button exists only on this path, after both early returns have been
            // passed.
            this.MainContent.Add(
                warning,
                helmChartNotification,
                new ActionButtonContainer(
                    btnDelete,
                    new CloseModalButtonLink()
                )
            );
        }
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
