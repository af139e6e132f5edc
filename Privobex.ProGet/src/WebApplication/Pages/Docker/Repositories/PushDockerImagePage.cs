/*
 * Shows a modal page, scoped to one feed, that explains how to push a container image into a
 * Docker feed with the Docker client. The feed id is bound from the query string. The feed is
 * opened only to read its base URL. The page then renders an info note linking to repository
 * creation, a sample push command built from that URL, and a close button.
 */
using System.Web;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.WebApplication.Pages.Docker.Repositories.Tags;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.HttpArgs;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories
{
    [CanonicalUrl("/docker-pages/push-image")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 275)]
    [SecuredTaskRequired(ProGetSecuredTask.BrowseFeeds)]
    [PageTitle("Push Image Using Docker Client")]
    internal sealed class PushDockerImagePage : ProGetSimplePage, IScopedByFeed
    {
        [IdQueryStringArgument]
        public FeedId FeedId { get; set; }
        /// <summary>
        /// Gives the feed scope to IScopedByFeed by converting the bound FeedId to a nullable int.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        /// <summary>
        /// Puts the feed id in the URL as the FeedId argument, so the IdQueryStringArgument-bound
        /// property can be filled when the page is requested.
        /// </summary>
        public static string BuildUrl(FeedId feedId)
        {
            return HttpArgumentProvider.BuildUrl<PushDockerImagePage>(
                Arg(nameof(PushDockerImagePage.FeedId), feedId)
            );
        }

        protected override void CreateChildControls()
        {
            // The using declaration disposes the feed when the method ends. Its base URL is read
            // before that, while the controls are built.
            using var feed = DockerFeed.GetDockerFeed(this.FeedId.Id);

            this.MainContent.AhControls(
                InfoBox.Info(
                    new P("To add a container image to this registry, you need to use the Docker client. Note that if the repository ",
                        "doesn't exist, it will be automatically created when the image is pushed. You can also ",
                        new A(EditRepositoryPage.BuildUrl(this.FeedId, null), "create an empty repository"),
                        " before you push."
                    )
                ), 
                new Element("code") { Class = "console", InnerText = "docker push " + feed.ProGetBaseUrl + "<repository-name>:<tag>" }, 
                new Layout.ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
