/*
 * Shows a modal that asks the user to confirm pulling a Docker image and its layers into a feed.
 * On confirmation, it stores an execution record holding a serialized PullDockerImageExecution
 * built from the FeedId, Repository and Tag query values. It then signals the service to dispatch
 * executions and sends the modal to a progress page, which returns to the tag overview when done.
 * The feed scope comes straight from the FeedId query argument.
 */
using Privobex.ProGet.Executions;
using Privobex.ProGet.WebApplication.Pages.Executions;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories.Tags
{
    [ModalPage(Height = 200)]
    [CanonicalUrl("/docker-pages/pull-tag")]
    [SecuredTaskRequired(ProGetSecuredTask.AddPackages)]
    internal sealed class PullTagPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument]
        public string? Repository { get; set; }
        [QueryStringArgument]
        public string? Tag { get; set; }


        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId, string? repository, string? tag) => HttpArgumentProvider.BuildUrl<PullTagPage>(
            Arg(nameof(FeedId), feedId),
            Arg(nameof(Repository), repository),
            Arg(nameof(Tag), tag)
        );

        protected override void CreateChildControls()
        {
            this.Title = $"Pull {this.Repository}:{this.Tag} to ProGet";
            this.MainContent.AddRange(
                InfoBox.Info(
                    new P($"Pull {this.Repository}:{this.Tag} to ProGet and all of its layers?")
                ),
                new ActionButtonContainer(
                    new PostBackButtonLink("Pull Image", () =>
                    {
                        // The call returns a nullable id; the ! and .Value throw if no id is
                        // returned.
                        var executionId = Data.DB.Executions_CreateExecution(
                            started: DateTime.UtcNow,
                            ExecutionMode: "O",
                            null,
                            ExecutionName: "Pull Docker Image",
                            Execution_Xml: Persistence.SerializeToPersistedObjectXml(new PullDockerImageExecution()
                            {
                                FeedId = this.FeedId,
                                Repository = this.Repository,
                                Tag = this.Tag
                            })
                        )!.Value;

                        // The record is stored before this signal, so the dispatcher can find the
                        // new execution when it runs.
                        ProGetServiceMessenger.RunExecuter("Execution Dispatch");

                        // Repository and Tag are forced non-null here with !, although the query
                        // string may leave them null.
                        this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId, redirectUrl: TagOverviewPage.BuildUrl(feedId: this.FeedId, this.Repository!, this.Tag!)));
                    }),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
