/*
 * Confirms and queues a pull of a Docker image tag, with its layers, into a feed. Clicking "Pull
 * Image" serializes a PullDockerImageExecution carrying the query-string feed, repository and tag
 * into XML. It stores that XML as a new execution scheduled for the current UTC time and signals
 * the "Execution Dispatcher" executer. It then closes the modal, redirecting to the execution
 * progress page, which links back to the tag overview.
 */
using System;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Executions;
using Privobex.ProGet.WebApplication.Controls.Login;
using Privobex.ProGet.WebApplication.Pages.Executions;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories.Tags
{
    [ModalPage(Height = 200), CanonicalUrl("/docker-pages/pull-tag"), SecuredTaskRequired(ProGetSecuredTask.PullToProGet)]
    internal sealed class PullTagPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument]
        public string Repository { get; set; }
        [QueryStringArgument]
        public string Tag { get; set; }

        /// <summary>
        /// The feed scope comes straight from the query string, so feed-level permission checks
        /// apply to the feed being pulled into.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId, string repository, string tag) => HttpArgumentProvider.BuildUrl<PullTagPage>(Arg(nameof(FeedId), feedId), Arg(nameof(Repository), repository), Arg(nameof(Tag), tag));

        protected override void CreateChildControls()
        {
            this.Title = $"Pull {this.Repository}:{this.Tag} to ProGet";

            this.MainContent.Add(
                InfoBox.Info(new P($"Pull {this.Repository}:{this.Tag} to ProGet and all of its layers?")),
                new ActionButtonContainer(
                    new PostBackButtonLink("Pull Image",
                        () =>
                        {
                            // Holds only the three query-string values; the execution record
                            // carries them to the executer.
                            var execution = new PullDockerImageExecution
                            {
                                FeedId = this.FeedId,
                                Repository = this.Repository,
                                Tag = this.Tag
                            };
                            // `.Value` assumes the call returns an id; if it returns none, the
                            // click throws here before the dispatcher is signalled.
                            var executionId = DB.Executions_CreateExecution(
                                 scheduled_Date: DateTime.UtcNow,
                                 executionType_Name: "O",
                                 executionName: "Pull Docker Image",
                                 configuration_Xml: execution.SerializeToPersistedObjectXml()
                             ).Value;
                            // Signalled only after the execution row has been written.
                            ProGetServiceMessenger.RunExecuter("Execution Dispatcher");

                            // The progress page receives the new execution id and a return URL to
                            // this feed's overview of the same repository and tag.
                            this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId, TagOverviewPage.BuildUrl(this.FeedId, this.Repository, this.Tag)));
                        }
                    ), 
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
