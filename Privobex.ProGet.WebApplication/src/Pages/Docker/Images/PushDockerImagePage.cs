/*
 * Shows a modal page, limited to users allowed to manage settings, that explains how to push a
 * container image to one Docker feed with the Docker client. The feed ID comes from the query
 * string. The page loads that feed to build a sample push command from its base URL, links to the
 * page for creating an empty repository, and adds a close button.
 */
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.WebApplication.Pages.Docker.Repositories;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Images
{
    [CanonicalUrl("/docker-images/push")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 275)]
    [SecuredTaskRequired(ProGetSecuredTask.ManageSettings)]
    [PageTitle("Push Image Using Docker Client")]
    internal sealed class PushDockerImagePage : ProGetSimplePageBase, IScopedByFeed
    {
        [IdQueryStringArgument]
        public FeedId FeedId { get; set; }
        /// <summary>
        /// Exposes the query-string feed ID through IScopedByFeed as a nullable int.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(FeedId feedId)
        {
            // The argument name matches the FeedId property, so the query-string binding reads the
            // same value back.
            return HttpArgumentProvider.BuildUrl<PushDockerImagePage>(SimplePageBase.Arg(nameof(FeedId), feedId));
        }

        protected override void CreateChildControls()
        {
            // The feed is disposed as soon as the controls are built.
            using (var feed = DockerFeed.GetDockerFeed(this.FeedId.Id, null))
            {
                MainContent.Add(
                    InfoBox.Info(
                        new P("To add a container image to this registry, you need to use the Docker client. Note that if the repository ",
                            "doesn't exist, it will be automatically created when the image is pushed. You can also ",
                            new A(EditRepositoryPage.BuildUrl(this.FeedId, null), "create an empty repository"),
                            " before you push."
                        )
                    ),
                    new Element("code") { Class = "console", InnerText = "docker push " + feed.ProGetBaseUrl + "<repository-name>:<tag>" },
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
            }
        }
    }
}
