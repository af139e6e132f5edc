/*
 * Renders a modal that tells a user with the ManageContainers task how to push a container image
 * to a Docker feed with the Docker client. BuildUrl puts the feed id in the query string, and the
 * page binds it back into FeedId when it loads. CreateChildControls then loads that feed to show
 * its base URL in a sample push command, next to a link for creating an empty repository and a
 * button that closes the modal.
 */
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories;

[CanonicalUrl("/docker-pages/push-image")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 275)]
[SecuredTaskRequired(ProGetSecuredTask.ManageContainers)]
[PageTitle("Push Image Using Docker Client")]
internal sealed class PushDockerImagePage : ProGetSimplePage, IScopedByFeed
{
    [IdQueryStringArgument]
    public FeedId FeedId { get; set; }
    /// <summary>
    /// Gives IScopedByFeed the bound feed id as a nullable int, so feed-scoped handling sees the
    /// same id as the page.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(FeedId feedId)
    {
        return HttpArgumentProvider.BuildUrl<PushDockerImagePage>(Arg("FeedId", feedId));
    }

    protected override void CreateChildControls()
    {
        // The feed is disposed when the method ends because of the using declaration; it is read
        // only for ProGetBaseUrl in the command text.
        using var feed = DockerFeed.GetDockerFeed(this.FeedId.Id);

        this.MainContent.Add(
            InfoBox.Info(
                new P(
                    "To add a container image to this registry, you need to use the Docker client. Note that if the repository ",
                    "doesn't exist, it will be automatically created when the image is pushed. You can also ",
                    new A(EditRepositoryPage.BuildUrl(this.FeedId, null), "create an empty repository"),
                    " before you push."
                )
            ),
            new Element("code")
            {
                Class = "console",
                InnerText = "docker push " + feed.ProGetBaseUrl + "<repository-name>:<tag>"
            },
            new ActionButtonContainer(
                new CloseModalButtonLink()
            )
        );
    }
}
