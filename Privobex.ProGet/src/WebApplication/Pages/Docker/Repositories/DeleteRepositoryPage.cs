/*
 * Shows a modal confirmation page for deleting one Docker repository, identified by an id in the
 * query string. If the repository is missing, or the user may not delete images on its feed, the
 * modal closes back to the repository list and nothing is rendered. Otherwise the page shows
 * warning boxes and a postback button. The button deletes the repository through its Docker feed,
 * sets a configuration flag to rebuild Helm chart metadata, clears the configuration cache, and
 * closes the modal onto that feed's repository list.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories;

[ModalPage]
[PageTitle("Delete Repository")]
[CanonicalUrl("/docker-pages/repositories/delete")]
internal sealed class DeleteRepositoryPage : ProGetSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// Filled from the query-string argument that BuildUrl writes under this same name, so the URL
    /// from BuildUrl(42) yields 42 here.
    /// </summary>
    [QueryStringArgument]
    public int RepositoryId { get; set; }

    public static string BuildUrl(int repositoryId)
    {
        return HttpArgumentProvider.BuildUrl<DeleteRepositoryPage>(Arg("RepositoryId", repositoryId));
    }

    protected override void CreateChildControls()
    {
        var repository = DB.DockerImages_GetRepository(this.RepositoryId);

        // A missing repository and a missing delete right on the repository's own feed get the
        // same result: the modal closes and no controls are added.
        if (repository is null || !UserContext.Current.CanPerformTask(ProGetSecuredTask.CreateDeleteDockerImage, repository.Feed_Id))
        {
            this.CloseModalWindow(ListRepositoriesPage.BuildUrl((FeedId)repository?.Feed_Id));
            return;
        }

        var postback = new PostBackButtonLink
        {
            InnerText = "Delete Repository",
            ClickAsync = async () =>
            {
                // Runs only on postback; the using declaration keeps the feed open until the
                // handler ends, after its FeedId has been read for the redirect.
                using var feed = ProGet.Feeds.Docker.DockerFeed.GetDockerFeed(repository.Feed_Id);
                await feed.DeleteRepositoryAsync(repository);
                // The flag is stored as the string form of true, and the cache is cleared next so
                // later configuration reads see the new value.
                await DB.Configuration_SetValueAsync("Feeds.TriggerHelmChartMetadataRebuild", true.ToString());
                ProGetConfig.InvalidateCache();

                this.CloseModalWindow(ListRepositoriesPage.BuildUrl(feed.FeedId));
            }
        };

        this.MainContent.Add(
            InfoBox.Warning(
                new H2("Confirm Repository Delete"),
                new P("Are you sure want to delete the " + repository.Repository_Name + " repository, and all of the tags and images it contains?"),
                new P("This cannot be undone")
            ),
            new InfoBox(InfoBoxType.Warning, new H2("Repository Associated With Helm Charts"), new P("This repository has tags associated with helm charts.  Removing this repository will unlink it from the associated helm charts.")) { Visible = repository.HelmChartCount > 0 },
            new ActionButtonContainer(postback, new CloseModalButtonLink())
        );
    }

    /// <summary>
    /// Left empty because the feed-scoped check is made in CreateChildControls, once the repository
    /// and so its feed are known.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges() { }
}
