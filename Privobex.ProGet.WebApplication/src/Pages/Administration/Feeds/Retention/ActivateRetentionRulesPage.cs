/*
 * Shows a modal that asks whether to turn on retention rules for one feed, picked by the FeedId
 * query string argument. The feed is loaded once while the controls are built, and both postback
 * handlers use that loaded object. One handler queues a dry-run execution of the feed's retention
 * rules and sends the modal to that execution's progress page. The other sets the feed's retention
 * flag, writes the whole serialized feed configuration back, and invalidates the feed cache.
 */
using System;
using Privobex.ProGet.Executions;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Executions;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Retention
{
    [ModalPage]
    [PageTitle("Activate Feed Retention Rules")]
    [CanonicalUrl("/administration/feeds/retention/activate")]
    [SecuredTaskRequired(ProGetSecuredTask.ConfigureFeeds)]
    internal sealed class ActivateRetentionRulesPage : ProGetSimplePage, IScopedByFeed
    {
        /// <summary>
        /// Bound from the query string under the property's own name, which BuildUrl also uses
        /// through nameof, so the URL and the binding stay matched.
        /// </summary>
        [QueryStringArgument]
        public int FeedId { get; set; }
        /// <summary>
        /// Explicit interface member that exposes the feed scope as a nullable id; on this page it
        /// always carries the bound value.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<ActivateRetentionRulesPage>(Arg(nameof(FeedId), feedId));

        protected override void CreateChildControls()
        {
            // An id with no matching feed stops page building with an ArgumentException, so the
            // handlers below never see a null feed.
            using var feed = Feed.GetFeed(this.FeedId) ?? throw new ArgumentException(nameof(this.FeedId));

            this.MainContent.Add(
                InfoBox.Warning(
                        new SimpleHtml.H2("Do you want to activate retention rules on this feed?"),
                        new SimpleHtml.P("Retention rules are currently inactive on this feed, so " + feed.PackageTypeName + "s will not be deleted, but the retention rules will still be executed in dry run mode."),
                        new SimpleHtml.P("Before activating retention rules, consider testing the rules by executing them now in dry run mode and inspecting the logs to make sure there are no unexpected deletes."),
                        new ActionButtonContainer(
                            new PostBackButtonLink("Execute Dry Run Now", () =>
                            {
                                // Creates an execution record whose payload is a serialized
                                // RunRetentionRulesExecution with DryRun set to true and which is
                                // tied to this feed. The other arguments are left null. The
                                // returned id is nullable, and the line below reads its Value.
                                var executionId = Data.DB.Executions_CreateExecution(
                                    DateTime.UtcNow,
                                    "O",
                                    null,
                                    feed.FeedName + " retention dry run",
                                    Serialization.Persistence.SerializeToPersistedObjectXml(
                                        new RunRetentionRulesExecution { FeedId = this.FeedId, DryRun = true }
                                    ),
                                    null,
                                    this.FeedId,
                                    null,
                                    null,
                                    null
                                );

                                // Replaces the modal's contents with the progress page of the
                                // execution just created.
                                this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId.Value));
                            })
                        )
                    )
                ,
                new ActionButtonContainer(
                    new PostBackButtonLink("Yes, Activate Retention Rules", () =>
                    {
                        // The in-memory config is changed first because the serialized config
                        // object is what gets written below.
                        feed.FeedConfig.RetentionRulesEnabled = true;

                        // Every argument except feedId and data is null, so this call is used only
                        // to write the feed's serialized configuration, which now includes the
                        // enabled flag.
                        Data.DB.Feeds_SetFeedProperty(
                            feedId: this.FeedId,
                            packageName: null,
                            version: null,
                            hidden: null,
                            prerelease: null,
                            indexingStatus: null,
                            description: null,
                            license: null,
                            tags: null,
                            downloadCounts: null,
                            metadata: null,
                            data: Serialization.Persistence.SerializeToPersistedObjectXml(feed.FeedConfig),
                            mapTargetGroupName: null,
                            hostedInLegacyStorage: null
                        );
                        // Clears cached feed data so later reads pick up the newly enabled flag
                        // rather than an earlier copy.
                        FeedCache.Invalidate();

                        this.CloseModalWindow();
                    }),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
