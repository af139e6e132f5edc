/*
 * Runs in a modal and moves one feed between the legacy type "Maven" and the type "Maven2", in
 * either direction. A missing feed or one of any other type gets an error. A "Maven2" feed that
 * still has legacy artifact records can be reverted right away in the postback: its connectors are
 * deleted and its type is set back. A "Maven" feed instead gets a queued migration execution, and
 * the page points the caller at the progress view.
 */
using Privobex.ProGet.Data;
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

namespace Privobex.ProGet.WebApplication.Pages.Feeds.Manage;

[ModalPage]
[PageTitle("Migrate Maven Artifacts")]
[CanonicalUrl("/feed/manage/migrate-maven-legacy")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeed)]
internal sealed class MigrateMavenLegacyFeedPage : ProGetSimplePage, IScopedByFeed
{
    [IdQueryStringArgument]
    public FeedId FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(FeedId feedId) => HttpArgumentProvider.BuildUrl<MigrateMavenLegacyFeedPage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        var feed = DB.Feeds_GetFeed(this.FeedId);
        // This property pattern also fails for a null feed. The message uses feed?.Feed_Name, so
        // an unknown ID shows an empty name next to the ID.
        if (feed is not ({ FeedType_Name: "Maven" } or { FeedType_Name: "Maven2" }))
        {
            this.MainContent.Add(
                InfoBox.Error(new P($"Feed {feed?.Feed_Name} (ID={this.FeedId}) is not a Maven feed.")),
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );

            return;
        }

        // Past the guard, feed is not null and its type is either "Maven" or "Maven2".
        if (feed.FeedType_Name == "Maven2")
        {
            // Reverting is offered only when legacy artifact records exist for this feed.
            // Otherwise only an error and a close button are shown.
            if (!DB.Context.Default.MavenArtifacts_GetArtifacts(feed.Feed_Id).Any())
            {
                this.MainContent.Add(
                    InfoBox.Error(new P("Feed " + feed.Feed_Name + " cannot be converted back to a legacy feed because there are no legacy artifacts.")),
                    new ActionButtonContainer(
                        new CloseModalButtonLink()
                    )
                );
            }
            else
            {
                // The connectors are loaded once while the page is built. The postback closure
                // reuses this same list, both for the warning line and for the deletes.
                var connectors = DB.Connectors_GetConnectors(feed.Feed_Id);

                this.MainContent.Add(
                    InfoBox.Warning(
                        new H2("Are you sure you want to revert to a Maven (Classic) Feed?"),
                        new P("Any artifacts you've uploaded to the feed since migrating will not appear."),
                        new P("You will also need to re-add connectors to this feed after conversion."){ Visible = connectors.Count > 0 }
                    ),
                    new ActionButtonContainer(
                        new CloseModalButtonLink(),
                        new PostBackButtonLink(
                            "Revert to Maven (Classic) Feed",
                            () =>
                            {
                                // Removes each connector loaded above, which matches the warning
                                // that they must be re-added after the conversion.
                                foreach (var c in connectors)
                                    DB.Feeds_DeleteFeedConnector(feed.Feed_Id, c.Connector_Id);

                                // The one non-null argument is "Maven", the legacy type name
                                // tested in the guard above.
                                DB.Feeds_SetFeedProperty(
                                    this.FeedId,
                                    null,
                                    null,
                                    null,
                                    null,
                                    "Maven",
                                    null,
                                    null,
                                    null,
                                    null,
                                    null,
                                    null,
                                    null
                                );

                                // The revert finishes inside this postback, so no execution or
                                // progress page is involved.
                                this.CloseModalWindow(true);
                            }
                        )
                    )
                );
            }
        }
        else
        {
            this.MainContent.Add(
                InfoBox.Info(
                    new H2("Migrate Maven Artifact Metadata"),
                    new P("This migration will automatically convert this Maven (Classic) feed to a Maven (New) feed by performing the following steps:"),
                    new Ol(
                        new Li("Disable the Feed and change type to the new Maven type"),
                        new Li("If applicable, replace connectors with new Maven connectors"),
                        new Li("Read all files in the package store and add to new Maven feed index"),
                        new Li("Reenable the Feed")
                    ),
                    new P("If there are any errors during migration, the feed will be changed back to Maven (Classic)")
                ),
                new ActionButtonContainer(
                    new PostBackButtonLink(
                        "Migrate to Maven (New) Feed",
                        () =>
                        {
                            // Only the feed ID is recorded. The page itself changes nothing on the
                            // feed, and the listed steps are left to the queued execution.
                            var executionInfo = new MigrateLegacyMavenFeedExecution()
                            {
                                FeedId = this.FeedId
                            };

                            // Creates the execution record with the current UTC time and the
                            // serialized info, and takes the returned ID from Value.
                            var executionId = DB.Executions_CreateExecution(DateTime.UtcNow, "O", null, "Feed Migration", Persistence.SerializeToPersistedObjectXml(executionInfo)).Value;
                            
                            // The dispatcher is started after the insert, so the new execution
                            // exists when it runs.
                            ProGetServiceMessenger.RunExecuter("Execution Dispatcher");
                            
                            // Unlike the Debian migration, this also passes the feed's properties
                            // page URL when building the progress page link.
                            this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId, ManageFeedPropertiesPage.BuildUrl(this.FeedId)));
                        }
                    ),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
